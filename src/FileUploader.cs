/*
 * Uploads the listed files and then the checksum file over FTP, using one libcurl easy handle on a
 * background thread. The caller sets callbacks through the set methods and then calls DoWork,
 * which starts Upload. Upload skips files already sent, reports the bytes still to send, and
 * uploads each file in turn, recording progress under _progressLock, which collectInformation
 * reads from other threads. RequestStop raises a flag that is checked between files and in
 * libcurl's progress callback. ReportFailure classifies the first failed file by server reply and
 * libcurl result. The callbacks are invoked without null checks, so every one that a run reaches
 * must be set before DoWork.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using DentalConfig.FTP;
using SeasideResearch.LibCurlNet;

namespace WpfFTP
{
    /// <summary>
    /// Uploads an UploadList over FTP through libcurl on a thread of its own and reports through
    /// the callbacks that are set before DoWork.
    /// </summary>
    public class FileUploader
    {
        /// <summary>
        /// Where a temporary failure comes from: the operating system's socket layer (code is the
        /// OS error number, 0 when nothing answered), libcurl (code is the CURLcode) or the FTP
        /// server (code is its 4xx reply).
        /// </summary>
        public enum FailureDest { Native, Easy, FTP }

        /// <summary>
        /// Raised on WorkingThread after each successful file and before _notifyFileUploaded;
        /// unlike the set callbacks, it may be left unset.
        /// </summary>
        public event FileUploadedHandler FileUploaded;

        /// <summary>
        /// Replaced by every DoWork call.
        /// </summary>
        public Thread WorkingThread { get; private set; }

        /// <summary>
        /// Every file of the list that is on the server, the checksum file included.
        /// </summary>
        public List<string> SuccessfullyUploadedFiles { get; } = new List<string>();

        readonly IFTPCrendentialsReader _config;
        readonly string _checkFileName;
        readonly string _baseUploadDirectory;

        Action _notifyFileUploaded;
        Action<long> _totalUpload;
        Action _transferCompleted;
        Action<CURLINFOTYPE, string, object> _onDebug;
        Action<FailureDest, int> _notifyTemporaryFailure;
        Action<string> _notifyPersistentFailure;
        Action<string, long> _notifyBeginFileTransfer;

        /// <summary>
        /// Written by the caller's thread and read by WorkingThread and inside libcurl's progress
        /// callback.
        /// </summary>
        volatile bool _stopRequested;
        /// <summary>
        /// Holds the last server reply line, so that a 5xx failure can report its text.
        /// </summary>
        string _lastReply;

        // Progress, written by the working thread and read by collectInformation.
        readonly object _progressLock = new object();
        double _speed;
        /// <summary>
        /// Bytes sent of the file in transfer; set back to 0 after each success.
        /// </summary>
        long _currentFileUploaded;
        /// <summary>
        /// Sum of the files completed in this run, excluding those passed in as already uploaded.
        /// </summary>
        long _previousFilesUploaded;

        public FileUploader(IFTPCrendentialsReader config, string checkFileName, string baseUploadDirectory)
        {
            _config = config;
            _checkFileName = checkFileName;
            _baseUploadDirectory = baseUploadDirectory;
        }

        /// <summary>
        /// The set methods store their callbacks without locking, so they belong before DoWork.
        /// </summary>
        public void setNotifyFileUploaded(Action notifyFileUploaded)
        {
            _notifyFileUploaded = notifyFileUploaded;
        }

        public void setTotalUpload(Action<long> totalUpload)
        {
            _totalUpload = totalUpload;
        }

        public void setDelegateTransferCompleted(Action transferCompleted)
        {
            _transferCompleted = transferCompleted;
        }

        public void setOnDebugFunction(Action<CURLINFOTYPE, string, object> onDebug)
        {
            _onDebug = onDebug;
        }

        public void setNotifyTemporaryFailure(Action<FailureDest, int> notifyTemporaryFailure)
        {
            _notifyTemporaryFailure = notifyTemporaryFailure;
        }

        public void setNotifyPersistentFailure(Action<string> notifyPersistentFailure)
        {
            _notifyPersistentFailure = notifyPersistentFailure;
        }

        public void setNotifyBeginFileTransfer(Action<string, long> notifyBeginFileTransfer)
        {
            _notifyBeginFileTransfer = notifyBeginFileTransfer;
        }

        public void DoWork(UploadList uploadList)
        {
            DoWork(uploadList, new List<string>());
        }

        /// <summary>
        /// Starts WorkingThread and returns. Files in alreadyUploaded are not sent again.
        /// </summary>
        public void DoWork(UploadList uploadList, List<string> alreadyUploaded)
        {
            WorkingThread = new Thread(() => Upload(uploadList, alreadyUploaded));
            // A background thread does not keep the process alive once the application shuts down.
            WorkingThread.IsBackground = true;
            WorkingThread.Start();
        }

        /// <summary>
        /// Aborts the running transfer and ends WorkingThread with no further callback.
        /// </summary>
        public void RequestStop(string message)
        {
            Trace.WriteLine(message);
            // The flag is checked before each file and after each Perform, and it makes OnProgress
            // abort a running transfer; Upload then returns without completion or failure
            // callbacks.
            _stopRequested = true;
        }

        public void collectInformation(ref double speed, ref double uploaded, ref double totallyUploaded, ref int fileCount)
        {
            lock (_progressLock)
            {
                speed = _speed;
                uploaded = _currentFileUploaded;
                // Example: finished files of 100 and 200 bytes plus 40 bytes of the current file
                // give 340.
                totallyUploaded = _previousFilesUploaded + _currentFileUploaded;
                fileCount = SuccessfullyUploadedFiles.Count;
            }
        }

        void Upload(UploadList uploadList, List<string> alreadyUploaded)
        {
            // Local file and the name that it gets on the server; the checksum file goes last.
            List<KeyValuePair<string, string>> files = uploadList.Files2Upload
                .Select(file => new KeyValuePair<string, string>(file, Path.GetFileName(file)))
                .ToList();
            // The checksum file goes last, so it reaches the server only after every other file.
            files.Add(new KeyValuePair<string, string>(uploadList.crcFileLocation, _checkFileName));

            lock (_progressLock)
            {
                // Already-uploaded files count as successful from the start, so fileCount includes
                // them; the lock is needed because collectInformation reads this list.
                SuccessfullyUploadedFiles.AddRange(files.Select(file => file.Key).Where(alreadyUploaded.Contains));
            }
            files.RemoveAll(file => alreadyUploaded.Contains(file.Key));
            // Only the remaining bytes are reported: for files of 100, 200 and 50 bytes with the
            // first already uploaded, this is 250.
            _totalUpload(files.Sum(file => new FileInfo(file.Key).Length));

            using (Easy easy = new Easy())
            {
                easy.SetOpt(CURLoption.CURLOPT_USERNAME, _config.UserName);
                easy.SetOpt(CURLoption.CURLOPT_PASSWORD, _config.UserPass);
                easy.SetOpt(CURLoption.CURLOPT_UPLOAD, true);
                easy.SetOpt(CURLoption.CURLOPT_FTP_CREATE_MISSING_DIRS, true);
                // libcurl calls the debug function only when verbose is on, and the progress
                // function only when NOPROGRESS is 0.
                easy.SetOpt(CURLoption.CURLOPT_VERBOSE, true);
                easy.SetOpt(CURLoption.CURLOPT_DEBUGFUNCTION, new Easy.DebugFunction(OnDebug));
                easy.SetOpt(CURLoption.CURLOPT_NOPROGRESS, false);
                easy.SetOpt(CURLoption.CURLOPT_XFERINFOFUNCTION, new Easy.ProgressFunction(
                    (dlTotal, dlNow, ulTotal, ulNow) => OnProgress(easy, ulNow)));
                if (_config.FTPEncryptionType != FTPEncryptionOptions.None)
                {
                    // Every type other than None requires TLS on both the control and the data
                    // connection; the transfer fails if the server refuses it.
                    easy.SetOpt(CURLoption.CURLOPT_USE_SSL, CURLusessl.CURLUSESSL_ALL);
                }

                foreach (KeyValuePair<string, string> file in files)
                {
                    if (_stopRequested)
                    {
                        return;
                    }
                    long size = new FileInfo(file.Key).Length;
                    _notifyBeginFileTransfer(file.Key, size);
                    CURLcode result;
                    // The read function reads from this stream and is replaced for each file, so
                    // the stream only needs to stay open during Perform.
                    using (FileStream stream = File.OpenRead(file.Key))
                    {
                        easy.SetOpt(CURLoption.CURLOPT_URL, GetUrl(file.Value));
                        easy.SetOpt(CURLoption.CURLOPT_INFILESIZE_LARGE, size);
                        easy.SetOpt(CURLoption.CURLOPT_READFUNCTION, new Easy.ReadFunction(
                            (buffer, count) => stream.Read(buffer, 0, count)));
                        result = easy.Perform();
                    }
                    if (result == CURLcode.CURLE_OK)
                    {
                        // Success is recorded before the stop check, so a file that finished while
                        // a stop was pending still counts as uploaded.
                        lock (_progressLock)
                        {
                            _previousFilesUploaded += size;
                            _currentFileUploaded = 0;
                            SuccessfullyUploadedFiles.Add(file.Key);
                        }
                    }
                    if (_stopRequested)
                    {
                        return;
                    }
                    if (result != CURLcode.CURLE_OK)
                    {
                        ReportFailure(easy, result);
                        // The first failure ends the run; later files are not tried.
                        return;
                    }
                    if (FileUploaded != null)
                    {
                        FileUploaded(file.Key);
                    }
                    _notifyFileUploaded();
                }
            }
            // Reached only when every file succeeded without a stop request.
            _transferCompleted();
        }

        /// <summary>
        /// Reports on a thread of its own, since the callbacks join WorkingThread.
        /// </summary>
        void ReportFailure(Easy easy, CURLcode result)
        {
            long reply = 0;
            // Stays 0 when no server reply was received.
            easy.GetInfo(CURLINFO.CURLINFO_RESPONSE_CODE, ref reply);
            Action report;
            if (reply >= 500)
            {
                string replyLine = _lastReply;
                // The reply text is copied now, so the report thread gets this failure's line even
                // if _lastReply changes later.
                report = () => _notifyPersistentFailure(replyLine);
            }
            else if (reply >= 400)
            {
                report = () => _notifyTemporaryFailure(FailureDest.FTP, (int)reply);
            }
            else if (result == CURLcode.CURLE_COULDNT_CONNECT || result == CURLcode.CURLE_COULDNT_RESOLVE_HOST)
            {
                long osError = 0;
                easy.GetInfo(CURLINFO.CURLINFO_OS_ERRNO, ref osError);
                // This covers failed connects and failed name lookups; the OS error number is 0
                // when the socket layer gave none.
                report = () => _notifyTemporaryFailure(FailureDest.Native, (int)osError);
            }
            else
            {
                report = () => _notifyTemporaryFailure(FailureDest.Easy, (int)result);
            }
            // A non-background thread, so the report still runs while WorkingThread ends.
            new Thread(() => report()).Start();
        }

        void OnDebug(CURLINFOTYPE infoType, string message)
        {
            if (infoType == CURLINFOTYPE.CURLINFO_HEADER_IN)
            {
                // Incoming header lines carry the server's replies; the CR LF at the end is
                // trimmed.
                _lastReply = message.TrimEnd('\r', '\n');
            }
            _onDebug(infoType, message, null);
        }

        int OnProgress(Easy easy, long ulNow)
        {
            long speed = 0;
            easy.GetInfo(CURLINFO.CURLINFO_SPEED_UPLOAD_T, ref speed);
            lock (_progressLock)
            {
                _speed = speed;
                _currentFileUploaded = ulNow;
            }
            // A non-zero return makes libcurl abort the transfer with CURLE_ABORTED_BY_CALLBACK,
            // which Upload then treats as a stop.
            return _stopRequested ? 1 : 0;
        }

        /// <summary>
        /// ftp://FTPHost()/FTPRootDir()/baseUploadDirectory/name, each path part escaped.
        /// </summary>
        string GetUrl(string name)
        {
            IEnumerable<string> path = (_config.FTPRootDir() + "/" + _baseUploadDirectory + "/" + name)
                .Split(new[] { '/', '\\' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(Escape);
            return "ftp://" + _config.FTPHost() + "/" + string.Join("/", path);
        }

        /// <summary>
        /// Percent-encodes a path part in UTF-8 when EnforceUTF8Encoding is set, else in the
        /// system's code page.
        /// </summary>
        string Escape(string part)
        {
            Encoding encoding = _config.EnforceUTF8Encoding ? Encoding.UTF8 : Encoding.Default;
            StringBuilder escaped = new StringBuilder();
            foreach (byte b in encoding.GetBytes(part))
            {
                // Only RFC 3986's unreserved characters pass through; every other byte, including
                // each byte of a multi-byte character, becomes % and two uppercase hex digits.
                if ((b >= 'a' && b <= 'z') || (b >= 'A' && b <= 'Z') || (b >= '0' && b <= '9') || "-._~".IndexOf((char)b) >= 0)
                {
                    escaped.Append((char)b);
                }
                else
                {
                    escaped.Append('%').Append(b.ToString("X2"));
                }
            }
            return escaped.ToString();
        }
    }
}
