namespace WpfFTP {
    /// <summary>
    /// The FTPAccess element of the upload settings.
    /// </summary>
    public class FTPAccessSettings {
        public string Host { get; set; }

        /// <summary>
        /// No host: the caller's settings file names the server.
        /// </summary>
        public static FTPAccessSettings GetDefault() {
            return new FTPAccessSettings { Host = "" };
        }

        public void Sanitize() {
            Host = (Host ?? "").Trim();
        }
    }
}
