/*
 * Fetches a gzip-compressed system file from an HTTP URL, an FTP server or a local path, checks
 * its platform and version header against the registry, decompresses it and puts it in place of
 * the current system file, keeping the old one as a backup. Each subclass only opens the shared
 * stream and sets fileSize in CheckConnection. The base DoDownload then consumes that stream,
 * usually on the worker thread that Download starts, and reports every stage through
 * OnProgressChangedEvent. CheckConnection must therefore succeed before Download is called, and
 * DoDownload closes the stream whatever the outcome.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Threading;
using Microsoft.Win32;


namespace SystemUpdate
{

    public abstract class DownloadFrom
    {
        /// <summary>
        /// Must be assigned before SetupProxy, GetProxy or CheckConnection run, since each of them
        /// dereferences it.
        /// </summary>
        protected UpdateSettings settings;
        /// <summary>
        /// Opened by a subclass's CheckConnection, then read and closed by DoDownload.
        /// </summary>
        protected Stream stream;
        /// <summary>
        /// Can be -1 when HTTP gives no Content-Length; DoDownload then divides by a fixed estimate
        /// instead.
        /// </summary>
        protected long fileSize;

        public abstract void CheckConnection();

        public UpdateSettings Settings
        {
            get { return settings; }
            set { settings = value; }
        }

        /// <summary>
        /// Key under HKEY_LOCAL_MACHINE whose Name and Version values describe the installed
        /// system.
        /// </summary>
        protected const string REGISTRY_KEY_NAME = "Platform";
        /// <summary>
        /// The decompressed data is written here first and renamed to systemFileName only after the
        /// whole run succeeds, so an aborted run leaves the current system file in place.
        /// </summary>
        protected const string distFileName = "\\Жесткий диск\\nk.bin.new";
        protected const string systemFileName = "\\Жесткий диск\\nk.bin";
        protected const string backupFileName = "\\Жесткий диск\\nk.bin.org";

        /// <summary>
        /// These defaults stay in effect when the registry key is missing, so with version 0.0.0
        /// any header version above it passes the check.
        /// </summary>
        protected string CurrentPlatform = "VIA";
        protected Version CurrentVersion = new Version("0.0.0");


        /// <summary>
        /// Assigned by Download and aborted by CancelDownloading.
        /// </summary>
        protected Thread thread;

        public event EventHandler<ProgressEventArgs> OnProgressChangedEvent;
        /// <summary>
        /// The local copy keeps an unsubscribe between the null check and the call from causing a
        /// NullReferenceException. Handlers run on the download thread when the run is started
        /// through Download.
        /// </summary>
        protected virtual void RaiseOnProgressChangedEvent(ProgressEventArgs e) 
        {
            EventHandler<ProgressEventArgs> handler = OnProgressChangedEvent;
            if (handler != null)
                handler(this, e);
        }

        /// <summary>
        /// Prefills the dialog from settings and copies the values back only on OK, so Cancel
        /// leaves settings untouched; nothing is saved to the registry here.
        /// </summary>
        public void SetupProxy() 
        {
            UseProxyForm proxyform = new UseProxyForm();
            proxyform.UseProxy = settings.UseProxy;
            proxyform.ProxyAddress = settings.ProxyAddress;
            proxyform.ProxyAuthenticationIsRequried = settings.ProxyAuthenticationIsRequried;
            proxyform.ProxyUser = settings.ProxyUser;
            proxyform.ProxyPassword = settings.ProxyPassword;

            if (proxyform.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                settings.UseProxy = proxyform.UseProxy;
                settings.ProxyAddress = proxyform.ProxyAddress;
                settings.ProxyAuthenticationIsRequried = proxyform.ProxyAuthenticationIsRequried;
                settings.ProxyUser = proxyform.ProxyUser;
                settings.ProxyPassword = proxyform.ProxyPassword;
            }
        }

        /// <summary>
        /// Returns null when no proxy is configured, and callers treat null as a direct connection.
        /// new Uri throws if ProxyAddress is null or not a valid URI.
        /// </summary>
        public WebProxy GetProxy()
        {
            if (settings.UseProxy)
            {
                WebProxy proxy = new WebProxy();
           

                proxy.Address = new Uri(settings.ProxyAddress);

                if (settings.ProxyAuthenticationIsRequried)
                {
                    proxy.Credentials = new NetworkCredential(settings.ProxyUser, settings.ProxyPassword);
                }

                return proxy;
            }

            return null;
        }

        public void DoDownload()
        {
            Thread.Sleep(200);

            try
            {

                // A missing key keeps the defaults, but a missing Name or Version value makes
                // ToString throw and aborts the run through the catch.
                using (RegistryKey rk = Registry.LocalMachine.OpenSubKey(REGISTRY_KEY_NAME))
                {
                    if (rk != null)
                    {
                        CurrentPlatform = rk.GetValue("Name").ToString();
                        CurrentVersion = new Version(rk.GetValue("Version").ToString());
                    }
                }

                using (FileStream efs = new FileStream(distFileName, FileMode.Create))
                {
                    // The whole compressed body is buffered in memory first, then the GZipStream
                    // reads it back from the rewound MemoryStream.
                    using (MemoryStream ms = new MemoryStream())
                    {
                        using (GZipStream decompressionStream = new GZipStream(ms, CompressionMode.Decompress))
                        {

                            // Длина потока
                            long lenght = fileSize;

                            // количество полученных байт
                            long readed = 0;
                            // количество прочитанных байт
                            int read;
                            // буфер  
                            int bufferSize = 2048;
                            // The stream starts with a 10-byte platform field and a 20-byte
                            // version field in ASCII, followed by the gzip data; control
                            // characters such as zero padding are dropped when building the
                            // strings.
                            byte[] Platform = new byte[10];
                            byte[] Version = new byte[20];
                            byte[] buffer = new byte[bufferSize];

                            string strPlatform = "";
                            string strVersion = "";

                            int progressBarValue;


                            // чтение платформы и версии 
                            ReadHeader(Platform);
                            foreach (char c in System.Text.Encoding.ASCII.GetString(Platform, 0, Platform.Length))
                            {
                                if (!char.IsControl(c))
                                    strPlatform += c;
                            }

                            // A platform mismatch stops the run before any body data is read.
                            if (string.Compare(strPlatform, CurrentPlatform) == 0)
                            {
                                strPlatform = strPlatform + " - OK";
                                RaiseOnProgressChangedEvent(new ProgressEventArgs(StepNum.Step1, 0, strPlatform));
                            }
                            else
                            {
                                strPlatform = strPlatform + " - Wrong platform - " + CurrentPlatform;
                                RaiseOnProgressChangedEvent(new ProgressEventArgs(StepNum.Step1, 0, strPlatform));
                                RaiseOnProgressChangedEvent(new ProgressEventArgs(StepNum.Finish, 0, "Process aborted\n" + strPlatform));
                                return;
                            }

                            ReadHeader(Version);
                            foreach (char c in System.Text.Encoding.ASCII.GetString(Version, 0, Version.Length))
                            {
                                if (!char.IsControl(c))
                                    strVersion += c;
                            }


                            // Throws on a malformed string, which the outer catch reports as an
                            // aborted run; only a strictly newer version passes, so an equal
                            // version is rejected.
                            Version NewVersion = new Version(strVersion);

                            if (CurrentVersion < NewVersion)
                            {
                                strVersion = strVersion + " - OK";
                                RaiseOnProgressChangedEvent(new ProgressEventArgs(StepNum.Step2, 0, strVersion));
                            }
                            else
                            {
                                strVersion = strVersion + " - Wrong version";
                                RaiseOnProgressChangedEvent(new ProgressEventArgs(StepNum.Step2, 0, strVersion));
                                RaiseOnProgressChangedEvent(new ProgressEventArgs(StepNum.Finish, 0, "Process aborted\n" + strVersion));
                                return;
                            }

                            RaiseOnProgressChangedEvent(new ProgressEventArgs(StepNum.Step3, 0, "0"));

                            // With an unknown length, a fixed estimate keeps the divisor positive
                            // for the progress calculation.
                            if (lenght < 0)
                            {
                                lenght = 30720000;
                            }

                            read = stream.Read(buffer, 0, bufferSize);
                            readed = read;

                            // Download progress spans 0 to 50; e.g. 1,000,000 of 2,000,000 bytes
                            // gives 50*1,000,000/2,000,000 = 25. It is capped at 46 inside the
                            // loop, and 50 is sent once the stream ends.
                            while (read > 0)
                            {

                                ms.Write(buffer, 0, read);
                                read = stream.Read(buffer, 0, bufferSize);
                                readed += read;
                                progressBarValue = (int)((50 * readed) / lenght);

                                if (progressBarValue > 45) { progressBarValue = 46; }
                                RaiseOnProgressChangedEvent(new ProgressEventArgs(StepNum.Step3, progressBarValue, readed.ToString()));
                            }

                            RaiseOnProgressChangedEvent(new ProgressEventArgs(StepNum.Step3, 50, readed.ToString() + " - OK"));

                            // The rewind lets the GZipStream read from the start, and the
                            // compressed byte count becomes the divisor for the second half.
                            ms.Position = 0;
                            lenght = readed;


                            read = decompressionStream.Read(buffer, 0, bufferSize);
                            readed = read;

                            // Decompression progress spans 50 to 100 relative to the compressed
                            // size, so it can overshoot: 10 MB compressed that inflates to 15 MB
                            // gives 50+50*15/10 = 125, which the cap turns into 96.
                            while (read > 0)
                            {

                                efs.Write(buffer, 0, read);
                                read = decompressionStream.Read(buffer, 0, bufferSize);
                                readed += read;
                                progressBarValue = 50 + (int)((readed*50) / lenght);

                                if (progressBarValue > 95) { progressBarValue = 96; }
                                RaiseOnProgressChangedEvent(new ProgressEventArgs(StepNum.Step4, progressBarValue, readed.ToString()));
                            }

                            RaiseOnProgressChangedEvent(new ProgressEventArgs(StepNum.Step4, 100, readed.ToString() + " - OK"));

                            efs.Close();

                        }
                    }
                }

                // File.Move throws if the target already exists, so the old backup is deleted
                // before the current file is renamed to it and the new file moved into place.
                if (File.Exists(systemFileName))
                {
                    if (File.Exists(backupFileName))
                    {
                        File.Delete(backupFileName);
                    }
                    File.Move(systemFileName, backupFileName);
                }
                File.Move(distFileName, systemFileName);


                RaiseOnProgressChangedEvent(new ProgressEventArgs(StepNum.Finish, 100, "Update completed successfully, please reboot system."));

            }
            catch (Exception ex)
            {
                // Any failure, including network, header, parsing and IO errors, ends with a
                // Finish report at 0. A ThreadAbortException from CancelDownloading is also
                // reported here and is then re-raised at the end of the catch by the runtime.
                RaiseOnProgressChangedEvent(new ProgressEventArgs(StepNum.Finish, 0, "Process aborted\n" + ex.Message));
            }
            finally
            {
                // Closes the HTTP response, the FTP transfer or the USB file, whatever the outcome.
                if (stream != null)
                {
                    stream.Close();
                }
            }
        }

        // The platform and version may come over the network in several pieces.
        private void ReadHeader(byte[] header)
        {
            int offset = 0, read = 1;
            while (offset < header.Length && read > 0)
            {
                read = stream.Read(header, offset, header.Length - offset);
                offset += read;
            }
        }

        /// <summary>
        /// Does nothing if Download was never called; otherwise the abort unwinds through
        /// DoDownload's catch and finally, so the stream is still closed.
        /// </summary>
        public void CancelDownloading()
        {
            if (thread != null)
            {
                thread.Abort();
            }
        }

        /// <summary>
        /// Creates a new thread on each call, replacing the earlier reference.
        /// </summary>
        public void Download()
        {
            thread = new Thread(this.DoDownload);
            thread.Start();
        }

    }

    /// <summary>
    /// HTTP source: SourceFile is the URL. GetResponse throws to the caller of CheckConnection on
    /// failure, and the response stream stays open for DoDownload.
    /// </summary>
    public class DownloadFromHTTP: DownloadFrom
    {
        public override void CheckConnection()
        {
            WebRequest request = HttpWebRequest.Create(settings.SourceFile);
            WebProxy proxy = GetProxy();

            if (proxy != null)
            {
                request.Proxy = proxy;
            }
            
            WebResponse response = request.GetResponse();
            fileSize = response.ContentLength;

            stream = response.GetResponseStream();
        }
        
    }

    /// <summary>
    /// FTP source: connects to SourceServer on port 21, with credentials only when authentication
    /// is required. Binary mode keeps the gzip bytes unchanged, and .Value throws
    /// InvalidOperationException if the server reports no size.
    /// </summary>
    public class DownloadFromFTP : DownloadFrom
    {

        public override void CheckConnection()
        {
            FTP.Client.FTPSClient client = new FTP.Client.FTPSClient();

            if (settings.SourceAuthenticationIsRequried)
            {
                NetworkCredential manageUser = new NetworkCredential(settings.SourceUser, settings.SourcePassword);
                client.Connect(settings.SourceServer, 21, manageUser);
            }
            else
            {
                client.Connect(settings.SourceServer, 21, null);
            }

            client.SetTransferMode(FTP.Client.Common.ETransferMode.Binary);
            fileSize = (long)client.GetFileTransferSize(settings.SourceFile).Value;

            stream = client.GetFile(settings.SourceFile);

        }
    }

    /// <summary>
    /// USB source: SourceFile is a local path opened read-only, so fileSize is the exact file
    /// length.
    /// </summary>
    public class DownloadFromUSB: DownloadFrom
    {

        public override void CheckConnection()
        {
            stream = new FileStream(settings.SourceFile, FileMode.Open, FileAccess.Read);
            fileSize = stream.Length;
        }

    }


}
