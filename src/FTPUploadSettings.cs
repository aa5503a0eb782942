/*
 * Reads upload settings from an XML file whose root element is Config, and falls back to defaults
 * when the file is missing or cannot be deserialized. After a successful read, Load checks the
 * signup link and sanitizes or defaults the access and file sections, so both always come back
 * non-null. When host enforcement is on, the enforced signup and FTP hosts replace the configured
 * ones only where the credential provider has no cached value.
 */
using DentalConfig;
using DentalConfig.FileFilters;
using DentalConfig.Utils;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Xml.Serialization;

namespace WpfFTP {
    public class FTPUploadSettings {
        /// <summary>
        /// When true, Load sets SignupLink and AccessSettings.Host from the two enforced values
        /// below, each only if the credential provider has no cached counterpart.
        /// </summary>
        static bool EnforceHost;
        static string EnforcedSignUpHost;
        static string EnforcedFTPHost;

        public string SignupLink { get; set; }
        [XmlElement("FTPAccess")]
        public FTPAccessSettings AccessSettings { get; set; }
        [XmlElement("Tries")]
        public FTPFileSettings FileSettings { get; set; }
        [XmlArray("StartUploadFiles")]
        public List<FilterGroup> UploadFilters { get; set; }

        /// <summary>
        /// Resets the link and both sections; UploadFilters is not touched.
        /// </summary>
        void InitDefault() {
            SignupLink = null;
            AccessSettings = FTPAccessSettings.GetDefault();
            FileSettings = FTPFileSettings.GetDefault();
        }

        public static FTPUploadSettings Load(string fileName) {
            FTPUploadSettings ftpSettings = new FTPUploadSettings();
            if (!File.Exists(fileName)) {
                ftpSettings.InitDefault();
            } else {
                // Set only after deserialization finishes, so the checks below run on data read
                // from the file and not on defaults filled in by the catch block.
                bool readSettings = false;
                XmlSerializer serializer = new XmlSerializer(typeof(FTPUploadSettings), new XmlRootAttribute("Config"));
                try {
                    using (FileStream fileStream = new FileStream(fileName, FileMode.Open, FileAccess.Read)) {
                        ftpSettings = (FTPUploadSettings)serializer.Deserialize(fileStream);
                    }
                    readSettings = true;
                } catch (Exception ex) {
                    Trace.WriteLine(string.Format("Error loading ftp config settings from file '{0}'. Error details: {1}", fileName, ExceptionHelper.GetExceptionMessageIncludingInnerExceptions(ex)));
                    Trace.WriteLine("Using default one instead.");
                    ftpSettings.InitDefault();
                }
                if (readSettings) {
                    if (string.IsNullOrEmpty(ftpSettings.SignupLink) || !System.Text.RegularExpressions.Regex.IsMatch(ftpSettings.SignupLink, @"^(https?\:\/\/)?[a-zA-Z0-9\-\.]+\.[a-zA-Z]{2,3}(\/\S*)?$")) {
                        ftpSettings.SignupLink = null;
                    }

                    // An FTPAccess or Tries element missing from the XML leaves its property null,
                    // so defaults are put in its place.
                    if (ftpSettings.AccessSettings != null) {
                        ftpSettings.AccessSettings.Sanitize();
                    } else {
                        ftpSettings.AccessSettings = FTPAccessSettings.GetDefault();
                    }

                    if (ftpSettings.FileSettings != null) {
                        ftpSettings.FileSettings.Sanitize();
                    } else {
                        ftpSettings.FileSettings = FTPFileSettings.GetDefault();
                    }
                }
            }
            if (EnforceHost) {
                string cachedSignUpLink = CredentialProvider.Default.GetSignupLink();
                if (string.IsNullOrEmpty(cachedSignUpLink)) {
                    ftpSettings.SignupLink = EnforcedSignUpHost;
                }

                string cachedServer = CredentialProvider.Default.GetServer();
                if (string.IsNullOrEmpty(cachedServer)) {
                    ftpSettings.AccessSettings.Host = EnforcedFTPHost;
                }
            }
            return ftpSettings;
        }
    }
}
