/*
 * Runs FileUploader against a real FTP server on the loopback interface and records everything the
 * uploader reports. FtpServer is a class fixture, so one server process and one served folder last
 * for the whole test class. xUnit builds a new FileUploaderTests for each test, so each test gets
 * its own local folder, event list and _done signal. Start wires the uploader callbacks into
 * _events, and Upload blocks until a completion or failure callback sets _done. The tests then
 * compare the event sequence with the files that landed on the server, each test in its own cases
 * subfolder so results in the shared folder do not mix.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using DentalConfig.FTP;
using SeasideResearch.LibCurlNet;
using Xunit;

namespace WpfFTP.Tests
{
    /// <summary>
    /// Debian's pyftpdlib on a free port of 127.0.0.1, serving a temporary folder.
    /// </summary>
    public sealed class FtpServer : IDisposable
    {
        public const string User = "dentist";
        public const string Password = "secret";
        /// <summary>
        /// Random name under the temp folder, created in the constructor and deleted with its
        /// contents on Dispose.
        /// </summary>
        public readonly string Folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        public readonly string Host;
        readonly Process _server;

        public FtpServer()
        {
            Directory.CreateDirectory(Folder);
            // The port is picked before the server starts, so Host can be built right away and
            // handed to the uploader in host:port form.
            int port = FreePort();
            Host = "127.0.0.1:" + port;
            _server = Process.Start(new ProcessStartInfo("/usr/bin/python3",
                "-m pyftpdlib -i 127.0.0.1 -p " + port + " -w -d " + Folder + " -u " + User + " -P " + Password)
            {
                UseShellExecute = false
            });
            // Polls until the server accepts a TCP connection. Each refused attempt sleeps 100 ms,
            // and once i reaches 100 the filter stops matching, so the 101st failure escapes the
            // constructor after about ten seconds.
            for (int i = 0; ; i++)
            {
                try
                {
                    new TcpClient("127.0.0.1", port).Close();
                    break;
                }
                catch (SocketException) when (i < 100)
                {
                    Thread.Sleep(100);
                }
            }
        }

        public static int FreePort()
        {
            // Port 0 lets the operating system choose an unused port. The listener is stopped at
            // once so the port can go to the FTP server, or stay without a listener in the
            // no-server test.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public void Dispose()
        {
            // Kill and wait before deleting, so the server process has ended before its folder is
            // removed.
            _server.Kill();
            _server.WaitForExit();
            Directory.Delete(Folder, true);
        }
    }

    public class FileUploaderTests : IClassFixture<FtpServer>
    {
        /// <summary>
        /// Fixed credential source for the uploader. Host and the user fields come from Start, and
        /// FTPRootDir puts every upload under a root folder, which is why OnServer looks in
        /// Folder/root.
        /// </summary>
        class Reader : IFTPCrendentialsReader
        {
            public string Host;
            public string UserName { get; set; }
            public string UserPass { get; set; }
            public string FTPHost() { return Host; }
            public string FTPRootDir() { return "root"; }
            public int RepeatitionNumber() { return 1; }
            public int WaitTime() { return 0; }
            public bool ShowFTPMessages { get; set; }
            public bool ShowNetworkMessages { get; set; }
            public bool IsCredentialsValid { get { return true; } }
            public bool EnforceUTF8Encoding { get { return true; } }
            public string UserNameValidationExpr { get; set; }
            public FTPEncryptionOptions FTPEncryptionType { get; set; }
            public string SignupLink { get { return null; } }
        }

        readonly FtpServer _server;
        /// <summary>
        /// Local folder holding the files Start writes; a fresh one per test instance.
        /// </summary>
        readonly string _files = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        /// <summary>
        /// Filled from uploader callbacks under a lock. Tests read it only after _done is set or
        /// the working thread has been joined.
        /// </summary>
        readonly List<string> _events = new List<string>();
        /// <summary>
        /// Outgoing header lines seen by the debug callback, used to check that a PASS command was
        /// sent.
        /// </summary>
        readonly List<string> _commands = new List<string>();
        /// <summary>
        /// Set by the completion callback or by either failure callback, whichever ends the upload.
        /// </summary>
        readonly ManualResetEventSlim _done = new ManualResetEventSlim();

        public FileUploaderTests(FtpServer server)
        {
            _server = server;
            Directory.CreateDirectory(_files);
        }

        /// <summary>
        /// Writes content to name inside _files, overwriting any earlier file, and returns the full
        /// path.
        /// </summary>
        string File(string name, string content)
        {
            string path = Path.Combine(_files, name);
            System.IO.File.WriteAllText(path, content);
            return path;
        }

        void Add(string e)
        {
            lock (_events)
            {
                _events.Add(e);
            }
        }

        /// <summary>
        /// Starts an upload as the window does, joining WorkingThread in the failure callbacks.
        /// </summary>
        FileUploader Start(string host, string password, string baseDir, List<string> alreadyUploaded)
        {
            Reader reader = new Reader { Host = host, UserName = FtpServer.User, UserPass = password };
            // Two data files plus local.crc as the checksum file. Their contents are 10, 8 and 3
            // bytes long, which gives the 21 in the total event.
            UploadList list = new UploadList(
                new[] { File("scan ä.stl", "first scan"), File("order.xml", "<order/>") },
                File("local.crc", "crc"), 0);
            // check.crc is the name the checksum file gets on the server, and baseDir is the
            // subfolder under root.
            FileUploader uploader = new FileUploader(reader, "check.crc", baseDir);
            uploader.setTotalUpload(size => Add("total " + size));
            uploader.setNotifyBeginFileTransfer((file, size) => Add("begin " + Path.GetFileName(file) + " " + size));
            uploader.FileUploaded += file => Add("uploaded " + Path.GetFileName(file));
            uploader.setNotifyFileUploaded(() => Add("notified"));
            uploader.setDelegateTransferCompleted(() => { Add("completed"); _done.Set(); });
            uploader.setNotifyTemporaryFailure((dest, code) =>
            {
                // Joining before recording means _done is set only after the working thread has
                // ended, so no event can arrive once the test starts reading _events.
                uploader.WorkingThread.Join();
                Add("temporary " + dest + " " + code);
                _done.Set();
            });
            uploader.setNotifyPersistentFailure(message =>
            {
                uploader.WorkingThread.Join();
                Add("persistent " + message);
                _done.Set();
            });
            uploader.setOnDebugFunction((type, message, extraData) =>
            {
                // Only outgoing header data is kept, which for FTP is the command lines the client
                // sends.
                if (type == CURLINFOTYPE.CURLINFO_HEADER_OUT)
                {
                    lock (_commands)
                    {
                        _commands.Add(message);
                    }
                }
            });
            // DoWork returns while the transfer runs on WorkingThread, which lets callers wait on
            // _done or stop the transfer.
            uploader.DoWork(list, alreadyUploaded);
            return uploader;
        }

        FileUploader Upload(string host, string password, string baseDir, List<string> alreadyUploaded)
        {
            FileUploader uploader = Start(host, password, baseDir, alreadyUploaded);
            // Thirty seconds bounds each upload; a timeout fails with this message instead of
            // hanging.
            Assert.True(_done.Wait(30000), "the upload did not end");
            return uploader;
        }

        string OnServer(string baseDir, string name)
        {
            // Path is Folder, then Reader's root directory, then baseDir and the file name. Null
            // means the file is not there.
            string path = Path.Combine(_server.Folder, "root", baseDir, name);
            return System.IO.File.Exists(path) ? System.IO.File.ReadAllText(path) : null;
        }

        [Fact]
        public void UploadsFilesThenChecksumFile()
        {
            FileUploader uploader = Upload(_server.Host, FtpServer.Password, "cases/first", new List<string>());

            // One total event, then begin, uploaded and notified for each file in list order, with
            // the checksum file last. Completed comes once at the end, and the begin sizes are 10,
            // 8 and 3 bytes.
            Assert.Equal(new[]
            {
                "total 21",
                "begin scan ä.stl 10", "uploaded scan ä.stl", "notified",
                "begin order.xml 8", "uploaded order.xml", "notified",
                "begin local.crc 3", "uploaded local.crc", "notified",
                "completed"
            }, _events);
            Assert.Equal("first scan", OnServer("cases/first", "scan ä.stl"));
            Assert.Equal("<order/>", OnServer("cases/first", "order.xml"));
            // The local checksum file local.crc is stored on the server as check.crc.
            Assert.Equal("crc", OnServer("cases/first", "check.crc"));
            Assert.Equal(3, uploader.SuccessfullyUploadedFiles.Count);
            Assert.Contains(_commands, command => command.StartsWith("PASS "));

            double speed = 0, uploaded = 0, totallyUploaded = 0;
            int fileCount = 0;
            // collectInformation fills the ref arguments. After this run it reports 21 bytes in
            // total over 3 files.
            uploader.collectInformation(ref speed, ref uploaded, ref totallyUploaded, ref fileCount);
            Assert.Equal(21, totallyUploaded);
            Assert.Equal(3, fileCount);
        }

        [Fact]
        public void AlreadyUploadedFilesAreNotSentAgain()
        {
            // Same path that File writes in Start, so this entry matches the first data file in
            // the list.
            string first = Path.Combine(_files, "scan ä.stl");
            FileUploader uploader = Upload(_server.Host, FtpServer.Password, "cases/second", new List<string> { first });

            // The total drops to 11, the 8 bytes of order.xml plus the 3 of the checksum file,
            // because the listed file is skipped.
            Assert.Equal("total 11", _events.First());
            Assert.Equal("completed", _events.Last());
            Assert.Null(OnServer("cases/second", "scan ä.stl"));
            Assert.Equal("<order/>", OnServer("cases/second", "order.xml"));
            Assert.Equal("crc", OnServer("cases/second", "check.crc"));
            // Three successes are still expected, so the skipped file is counted along with the
            // two that were sent.
            Assert.Equal(3, uploader.SuccessfullyUploadedFiles.Count);
        }

        [Fact]
        public void WrongPasswordIsPersistentFailure()
        {
            Upload(_server.Host, "wrong", "cases/third", new List<string>());

            Assert.Equal("total 21", _events[0]);
            Assert.Equal("begin scan ä.stl 10", _events[1]);
            // The server rejects the login with a 530 reply. Events stop after the first begin,
            // and no completed event follows.
            Assert.StartsWith("persistent 530 ", _events[2]);
            Assert.Equal(3, _events.Count);
        }

        [Fact]
        public void NoServerIsTemporaryNativeFailure()
        {
            // FreePort returns a port with nothing listening, so the connection is refused. The
            // failure is reported as temporary with a Native prefix and a nonzero code.
            Upload("127.0.0.1:" + FtpServer.FreePort(), FtpServer.Password, "cases/fourth", new List<string>());

            Assert.StartsWith("temporary Native ", _events.Last());
            Assert.NotEqual("temporary Native 0", _events.Last());
        }

        [Fact]
        public void RequestStopAbortsWithoutCallback()
        {
            // A server that accepts the connection and never answers keeps libcurl waiting.
            TcpListener silent = new TcpListener(IPAddress.Loopback, 0);
            silent.Start();
            FileUploader uploader = Start(silent.LocalEndpoint.ToString(), FtpServer.Password, "cases/fifth", new List<string>());
            // Half a second gives the worker time to begin the first file before the stop request.
            Thread.Sleep(500);
            uploader.RequestStop("stopped by the test");

            // No callback sets _done here, so the test joins the working thread itself. The events
            // show that neither completion nor failure was reported after the stop.
            Assert.True(uploader.WorkingThread.Join(10000), "the transfer was not aborted");
            silent.Stop();
            Assert.Equal(new[] { "total 21", "begin scan ä.stl 10" }, _events);
        }
    }
}
