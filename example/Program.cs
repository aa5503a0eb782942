/*
 * Reads the command-line arguments, loads the upload settings and asks for a user name and
 * password in a login dialog. It then wraps the settings and the typed credentials in a reader,
 * builds the upload list with the combined size of all files, and hands both to a progress window
 * that runs the upload while the WPF message loop runs. The exit code is 2 for too few arguments,
 * 1 when the login is cancelled, and otherwise whatever Application.Run returns.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using DentalConfig;
using DentalConfig.FTP;
using WpfFTP.Views;

namespace WpfFTP.Example
{
    /// <summary>
    /// A caller of the library: WpfFTP.Example settings.xml baseUploadDirectory checksumFile file...
    /// Logs in, uploads the files and then the checksum file, and prints how the upload ended.
    /// </summary>
    static class Program
    {
        /// <summary>
        /// Serves the settings and the login to the uploader: RepeatitionNumber and WaitTime come
        /// from the Tries settings, and the host comes from FTPAccess.
        /// </summary>
        class CredentialsReader : IFTPCrendentialsReader
        {
            readonly FTPUploadSettings _settings;

            public CredentialsReader(FTPUploadSettings settings)
            {
                _settings = settings;
            }

            public string UserName { get; set; }
            public string UserPass { get; set; }
            public string FTPHost() { return _settings.AccessSettings.Host; }
            /// <summary>
            /// An empty root is dropped when FileUploader.GetUrl splits the path, so server paths
            /// start at the base upload directory.
            /// </summary>
            public string FTPRootDir() { return ""; }
            public int RepeatitionNumber() { return _settings.FileSettings.Count; }
            public int WaitTime() { return _settings.FileSettings.WaitTime; }
            public bool ShowFTPMessages { get; set; } = true;
            public bool ShowNetworkMessages { get; set; }
            /// <summary>
            /// Only the user name is checked; an empty password still counts as valid.
            /// </summary>
            public bool IsCredentialsValid { get { return !string.IsNullOrEmpty(UserName); } }
            public bool EnforceUTF8Encoding { get { return true; } }
            public string UserNameValidationExpr { get; set; }
            public FTPEncryptionOptions FTPEncryptionType { get; set; }
            public string SignupLink { get { return _settings.SignupLink; } }
        }

        [STAThread]
        static int Main(string[] args)
        {
            if (args.Length < 3)
            {
                Console.WriteLine("usage: WpfFTP.Example settings.xml baseUploadDirectory checksumFile file...");
                return 2;
            }
            FTPUploadSettings settings = FTPUploadSettings.Load(args[0]);
            // With OnExplicitShutdown, closing the login dialog does not end the application; only
            // the Shutdown call in the window's Closed handler does.
            Application application = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };

            UsernamePasswordWindow login = new UsernamePasswordWindow(CredentialProvider.Default, settings.SignupLink, null);
            // ShowDialog returns null or false when the dialog is closed or cancelled, and both
            // give exit code 1.
            if (login.ShowDialog() != true)
            {
                return 1;
            }
            CredentialsReader reader = new CredentialsReader(settings) { UserName = login.UserName, UserPass = login.Password };

            string checkFile = args[2];
            string[] files = args.Skip(3).ToArray();
            // The checksum file is counted too: files of 100 and 200 bytes plus a 50-byte checksum
            // file give 350.
            long totalSize = files.Concat(new[] { checkFile }).Sum(file => new FileInfo(file).Length);
            UploadList uploadList = new UploadList(files, checkFile, totalSize);

            // The checksum file is uploaded under its bare file name, below the base upload
            // directory given in args[1].
            FTPStateVisualizerWindow window = new FTPStateVisualizerWindow(uploadList, reader, Path.GetFileName(checkFile), args[1]);
            window.UploadFinished += (state, message) => Console.WriteLine(state + ": " + message);
            window.Closed += (sender, e) => application.Shutdown();
            window.Upload();
            return application.Run();
        }
    }
}
