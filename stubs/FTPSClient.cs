// Stand-in for FTP.Client.FTPSClient of the FTPS client library that SystemUpdate was built with, which
// no package registry serves: only the members that SystemUpdate calls, handing the work on to FluentFTP.
using System.IO;
using System.Net;
using FluentFTP;

namespace FTP.Client
{
    public class FTPSClient
    {
        private readonly FtpClient client = new FtpClient();
        private FtpDataType dataType = FtpDataType.Binary;

        /// <summary>
        /// A null credential logs in as anonymous.
        /// </summary>
        public void Connect(string host, int port, NetworkCredential credential)
        {
            client.Host = host;
            client.Port = port;
            if (credential != null)
            {
                client.Credentials = credential;
            }
            client.Connect();
        }

        public void SetTransferMode(Common.ETransferMode transferMode)
        {
            dataType = transferMode == Common.ETransferMode.ASCII ? FtpDataType.ASCII : FtpDataType.Binary;
        }

        public ulong? GetFileTransferSize(string fileName)
        {
            long size = client.GetFileSize(fileName);
            return size < 0 ? (ulong?)null : (ulong)size;
        }

        public Stream GetFile(string fileName)
        {
            return client.OpenRead(fileName, dataType);
        }
    }
}
