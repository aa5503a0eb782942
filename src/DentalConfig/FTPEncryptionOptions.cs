namespace DentalConfig.FTP
{
    public enum FTPEncryptionOptions
    {
        /// <summary>
        /// Plain FTP.
        /// </summary>
        None = 0,
        /// <summary>
        /// FTP over TLS, for the control and the data connection.
        /// </summary>
        TLS = 1,
    }
}
