/*
 * Holds the updater's source and proxy options as a bindable object and stores them as one XML
 * string in the registry. Each setter compares with the stored value and raises PropertyChanged
 * only on an actual change, so writing the same value again notifies nobody. ReadSetting and
 * SaveSettings round-trip the object through XmlSerializer, which relies on the public read/write
 * properties and the parameterless constructor. Both methods swallow every exception.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Xml.Serialization;
using Microsoft.Win32;

namespace SystemUpdate
{
    public class UpdateSettings : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Key under HKEY_LOCAL_MACHINE whose value "settings" holds the serialized XML; both
        /// methods use that same value name.
        /// </summary>
        private const string REGISTRY_SETTINGS_KEY = @"SOFTWARE\SystemUpdate";

        /// <summary>
        /// Three independent flags; nothing in this class keeps exactly one of them true.
        /// </summary>
        private bool downloadFromHTTP;
        private bool downloadFromFTP;
        private bool downloadFromUSB;

        /// <summary>
        /// DownloadFrom uses sourceServer only for FTP. sourceFile is a URL for HTTP, a remote path
        /// for FTP and a local path for USB.
        /// </summary>
        private string sourceServer;
        private string sourceFile;

        /// <summary>
        /// The source credentials are read only by the FTP download, and only when this flag is
        /// set.
        /// </summary>
        private bool sourceAuthenticationIsRequried;
        private string sourceUser;
        private string sourcePassword;

        

        /// <summary>
        /// GetProxy reads these proxy fields and SetupProxy edits them; only the HTTP download
        /// applies the resulting proxy.
        /// </summary>
        private bool useProxy;
        private string proxyAddress;

        private bool proxyAuthenticationIsRequried;
        private string proxyUser;
        private string proxyPassword;

        /// <summary>
        /// The name passed must match the property name exactly, or bound controls will not
        /// refresh.
        /// </summary>
        private void NotifyPropertyChanged (String info)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(info));
            }
        }

        /// <summary>
        /// String and bool comparisons with != compare values, so in this setter and the ones
        /// below, assigning an equal value raises no event.
        /// </summary>
        public bool DownloadFromHTTP
        {
            set 
            {
                if (value != downloadFromHTTP)
                {
                    downloadFromHTTP = value;
                    NotifyPropertyChanged("DownloadFromHTTP");
                }
            }
            get { return downloadFromHTTP; }
        }

        public bool DownloadFromFTP
        {
            set
            {
                if (value != downloadFromFTP)
                {
                    downloadFromFTP = value;
                    NotifyPropertyChanged("DownloadFromFTP");
                }
            }
            get { return downloadFromFTP; }
        }

        public bool DownloadFromUSB
        {
            set
            {
                if (value != downloadFromUSB)
                {
                    downloadFromUSB = value;
                    NotifyPropertyChanged("DownloadFromUSB");
                }
            }
            get { return downloadFromUSB; }
        }


        public string SourceServer
        {
            set
            {
                if (value != sourceServer)
                {
                    sourceServer = value;
                    NotifyPropertyChanged("SourceServer");
                }
            }
            get { return sourceServer; }
        }

        public string SourceFile
        {
            set
            {
                if (value != sourceFile)
                {
                    sourceFile = value;
                    NotifyPropertyChanged("SourceFile");
                }
            }
            get { return sourceFile; }
        }

 
        public bool SourceAuthenticationIsRequried
        {
            set
            {
                if (value != sourceAuthenticationIsRequried)
                {
                    sourceAuthenticationIsRequried = value;
                    NotifyPropertyChanged("SourceAuthenticationIsRequried");
                }
            }
            get { return sourceAuthenticationIsRequried; }
        }

        public string SourceUser
        {
            set
            {
                if (value != sourceUser)
                {
                    sourceUser = value;
                    NotifyPropertyChanged("SourceUser");
                }
            }
            get { return sourceUser; }
        }

        public string SourcePassword
        {
            set
            {
                if (value != sourcePassword)
                {
                    sourcePassword = value;
                    NotifyPropertyChanged("SourcePassword");
                }
            }
            get { return sourcePassword; }
        }

        public bool UseProxy
        {
            set
            {
                if (value != useProxy)
                {
                    useProxy = value;
                    NotifyPropertyChanged("UseProxy");
                }
            }
            get { return useProxy; }
        }

        public string ProxyAddress
        {

            set
            {
                if (value != proxyAddress)
                {
                    proxyAddress = value;
                    NotifyPropertyChanged("ProxyAddress");
                }
            }
            get { return proxyAddress; }
        }

        public bool ProxyAuthenticationIsRequried
        {
            set
            {
                if (value != proxyAuthenticationIsRequried)
                {
                    proxyAuthenticationIsRequried = value;
                    NotifyPropertyChanged("ProxyAuthenticationIsRequried");
                }
            }
            get { return proxyAuthenticationIsRequried; }
        }

        public string ProxyUser
        {
            set
            {
                if (value != proxyUser)
                {
                    proxyUser = value;
                    NotifyPropertyChanged("ProxyUser");
                }
            }
            get { return proxyUser; }
        }

        public string ProxyPassword
        {
            set
            {
                if (value != proxyPassword)
                {
                    proxyPassword = value;
                    NotifyPropertyChanged("ProxyPassword");
                }
            }
            get { return proxyPassword; }
        }

        /// <summary>
        /// A missing key gives a null rk, and a missing value or malformed XML throws; every such
        /// failure is caught and yields a default instance. Deserialization assigns through the
        /// setters of a new object that has no subscribers yet.
        /// </summary>
        public static UpdateSettings ReadSetting()
        {
            
            try
            {
                using (RegistryKey rk = Registry.LocalMachine.OpenSubKey(REGISTRY_SETTINGS_KEY, true))
                {
                    XmlSerializer serializer = new XmlSerializer(typeof(UpdateSettings));
                    using (TextReader reader = new StringReader(rk.GetValue("settings").ToString()))
                    {
                        return (UpdateSettings)serializer.Deserialize(reader);
                    }
                }
            }
            catch
            { }

            // Defaults: every flag is false and every string is null.
            return new UpdateSettings();
        }

        /// <summary>
        /// CreateSubKey opens the key or creates it, and the whole XML string replaces the previous
        /// value. Writing under HKEY_LOCAL_MACHINE needs sufficient rights, and any failure is
        /// silently ignored, leaving the stored settings as they were.
        /// </summary>
        public void SaveSettings()
        {

            try
            {
                using (RegistryKey rk = Registry.LocalMachine.CreateSubKey(REGISTRY_SETTINGS_KEY))
                {
                    XmlSerializer serializer = new XmlSerializer(typeof(UpdateSettings));
                    TextWriter writer = new StringWriter();
                    // Serializes every public read/write property, including both user names and
                    // passwords.
                    serializer.Serialize(writer, this);
                    rk.SetValue("settings", writer.ToString());
                }
            }
            catch
            { }
        }
    }
}
