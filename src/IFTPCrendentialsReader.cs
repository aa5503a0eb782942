using System.Windows;
using DentalConfig;
using DentalConfig.FTP;

namespace WpfFTP
{
    /// <summary>
    /// Interface for storing and retrieving, showing user logging messages and validating username
    /// </summary>
    public interface IFTPCrendentialsReader
    {
        /// <summary>
        /// Username, provided by the user via the GUI
        /// </summary>
        string UserName { get; set; }

        /// <summary>
        /// Password, provided by the user via the GUI
        /// </summary>
        string UserPass { get; set; }

        /// <summary>
        /// Returns hostname of the FTP side
        /// </summary>
        /// <returns>Hostname of the FTP</returns>
        string FTPHost();

        /// <summary>
        /// Returns root directory of the FTP side
        /// </summary>
        /// <returns>Root directory of the FTP</returns>
        string FTPRootDir();

        /// <summary>
        /// Returns number of repetitions of the FTP upload
        /// </summary>
        /// <returns></returns>
        int RepeatitionNumber();

        /// <summary>
        /// Returns amont of time to wait befor the next try of FTP upload
        /// </summary>
        /// <returns></returns>
        int WaitTime();

        /// <summary>
        /// Controls whether FTP-level messages are shown to the user.
        /// </summary>
        bool ShowFTPMessages
        {
            get;
            set;
        }

        /// <summary>
        /// Controls whether network-level messages are shown to the user.
        /// </summary>
        bool ShowNetworkMessages
        {
            get;
            set;
        }

        /// <summary>
        /// Check the username of the FTP
        /// </summary>
        /// <returns>
        /// TRUE if username is valid
        /// FALSE if username is not valid
        /// </returns>
        bool IsCredentialsValid { get; }

        /// <summary>
        /// If TRUE, file names are encoded in UTF8.
        /// </summary>
        bool EnforceUTF8Encoding { get; }

        /// <summary>
        /// A regular expression that validates a username, i.e. to support email usernames
        /// </summary>
        string UserNameValidationExpr { get; set; }

        /// <summary>
        /// Sets/gets ftp encyption type
        /// </summary>
        FTPEncryptionOptions FTPEncryptionType { get; set; }

        /// <summary>
        /// A null or empty link keeps the sign-up row hidden in the login dialog.
        /// </summary>
        string SignupLink { get; }
    }
}
