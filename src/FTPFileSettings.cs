namespace WpfFTP {
    /// <summary>
    /// The Tries element of the upload settings: how often an upload is tried and how long to wait
    /// between tries.
    /// </summary>
    public class FTPFileSettings {
        internal const int DefaultCount = 5;
        internal const int DefaultWaitTime = 10000;

        public int Count { get; set; }
        /// <summary>
        /// In milliseconds.
        /// </summary>
        public int WaitTime { get; set; }

        public static FTPFileSettings GetDefault() {
            return new FTPFileSettings { Count = DefaultCount, WaitTime = DefaultWaitTime };
        }

        public void Sanitize() {
            if (Count < 1) {
                Count = DefaultCount;
            }
            if (WaitTime < 0) {
                WaitTime = DefaultWaitTime;
            }
        }
    }
}
