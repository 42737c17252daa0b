/*
 * Declares the shared enums and delegate types of the FTP client: file pattern styles, SSL support
 * levels as bit flags, transfer actions reported to a callback, text encodings and transfer modes.
 */
using System;

namespace FTP.Client
{
    public enum EPatternStyle
    {
        Verbatim = 0,
        Wildcard = 1,
        Regex = 2
    }

    /// <summary>
    /// The values combine bits, and each Required value contains the bits of its Requested value,
    /// e.g. ControlChannelRequested 5 | 2 = ControlChannelRequired 7; All equals
    /// ControlAndDataChannelsRequired (31), and Implicit adds bit 32.
    /// </summary>
    [Flags]
    public enum ESSLSupportMode
    {
        ClearText = 0,
        CredentialsRequested = 1,
        CredentialsRequired = 3,
        ControlChannelRequested = 5,
        ControlChannelRequired = 7,
        DataChannelRequested = 9,
        DataChannelRequired = 27,
        ControlAndDataChannelsRequested = 13,
        ControlAndDataChannelsRequired = 31,
        All = 31,
        Implicit = 63
    }

    public enum ETransferActions
    {
        LocalDirectoryCreated = 0,
        RemoteDirectoryCreated = 1,
        FileUploaded = 2,
        FileUploadingStatus = 3,
        FileDownloaded = 4,
        FileDownloadingStatus = 5
    }

    /// <summary>
    /// The ref cancel parameter lets a handler pass a value back to the client, and
    /// fileTransferSize is nullable, so the size may be absent.
    /// </summary>
    public delegate void FileTransferCallback(FTPSClient sender, ETransferActions action, string localObjectName, string remoteObjectName, ulong fileTransmittedBytes, ulong? fileTransferSize, ref bool cancel);
}

namespace FTP.Client.Common
{
    public enum ETextEncoding
    {
        ASCII = 0,
        UTF8 = 1
    }

    public enum ETransferMode
    {
        ASCII = 0,
        Binary = 1
    }

    internal delegate void FTPStreamCallback();
}
