/*
 * A WPF window runs an upload of an UploadList through a FileUploader and shows its progress in
 * two progress bars, several labels and a scrolling message log. The constructor builds one small
 * UI-updating delegate per control. The uploader's callbacks hand work to the controls'
 * dispatchers through BeginInvoke with those delegates, and a DispatcherTimer polls the uploader
 * for speed and byte counts. Upload() must be called after construction: it wires a fresh uploader
 * and starts the timer. Temporary failures retry up to a configured count, while completion,
 * persistent failure, user abort or too many retries raise UploadFinished and close the window.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media.Effects;
using System.Threading;
using DentalConfig;
using System.IO;
using System.Windows.Threading;
using System.Diagnostics;
using SeasideResearch.LibCurlNet;


namespace WpfFTP.Views
{
    public partial class FTPStateVisualizerWindow : Window
    {
        private UploadList _uploadList;
        private FileUploader _fileUploader;
        private IFTPCrendentialsReader _ftpConfig;

        /// <summary>
        /// Each delegate writes one value into one control and is assigned in the constructor, so
        /// it must only run on the UI thread via Dispatcher.BeginInvoke.
        /// </summary>
        private Delegate_setBytesToUpload DelBytes2Upload = null;
        private Delegate_setCurrentyUploadedBytes DelCurrentyUploaded = null;
        private Delegate_setFileName DelFile2UploadName = null;
        private Delegate_setFileSize DelFileBytes2Upload = null;
        private Delegate_setCurrentyUploadedFileBytes DelCurrUploadedFileBytes = null;
        private Delegate_setUploadSpeed DelUploadSpeed = null;
        private Delegate_setMessages DelMessages = null;

        /// <summary>
        /// Filled on every timer tick by collectInformation through ref parameters and then pushed
        /// to the progress bars and speed label.
        /// </summary>
        double _speed = 0;
        double _uploaded = 0;
        double _totallyUploaded = 0;

        string _checkFileName = "";

        /// <summary>
        /// All log text is appended as Runs to this single paragraph, which is the only block of
        /// the message box's document.
        /// </summary>
        FlowDocument rtbFlowDoc = new FlowDocument();
        Paragraph para = new Paragraph();

        /// <summary>
        /// Starts false, but Window_Loaded toggles it once, so the log begins hidden and the button
        /// offers to show details.
        /// </summary>
        bool _isUploadDetailsHidden = false;
        /// <summary>
        /// Number of the current attempt, starting at 1; compared with _maxTries when a temporary
        /// failure arrives.
        /// </summary>
        int _counter = 1;
        /// <summary>
        /// These defaults are replaced in the constructor by the values from the credentials
        /// reader; _delay is in milliseconds, as Thread.Sleep and the division by 1000 show.
        /// </summary>
        int _maxTries = FTPFileSettings.DefaultCount;
        int _delay = FTPFileSettings.DefaultWaitTime;

        /// <summary>
        /// Once set by a persistent failure, later temporary failure notifications are ignored so
        /// no retry starts.
        /// </summary>
        bool _persistentErrorOccured = false;
        /// <summary>
        /// Set by the terminate button and read in NotifyTemporaryFailure; volatile so a read on
        /// another thread sees the write.
        /// </summary>
        volatile bool _uploadAborted = false;
        /// <summary>
        /// Cleared by every path that closes the window on purpose, so Window_Closing does not ask
        /// the user again.
        /// </summary>
        bool _askBeforeClose = true;
        string _baseUploadDirectory = "";

        private DispatcherTimer tUpdater;
        private bool _transferComplete = false;

        private delegate void resetCounterDelegate();

        public event UploadFinishedHandler UploadFinished;

        public FTPStateVisualizerWindow(
            UploadList uploadList,
            IFTPCrendentialsReader ftpConfig,
            string checkFileName,
            string baseUploadDirectory)
        {
            tUpdater = new DispatcherTimer();
            tUpdater.Tick += new EventHandler(tUpdater_Tick);

            this._uploadList = uploadList;
            this._ftpConfig = ftpConfig;
            // Retry count and wait time come from the configuration at construction, so changing
            // them later has no effect on this window.
            _maxTries = _ftpConfig.RepeatitionNumber();
            _delay = _ftpConfig.WaitTime();
            _checkFileName = checkFileName;
            _baseUploadDirectory = baseUploadDirectory;
            // Must run before any control field such as rtbMessageList is touched below.
            InitializeComponent();

            this.Show();
            rtbMessageList.Document = rtbFlowDoc;
            rtbFlowDoc.Blocks.Add(para);

            tUpdater.IsEnabled = false;

            DelBytes2Upload = size => pBTotalProgress.Maximum = size;
            DelCurrentyUploaded = size => { 
                // Values above the current maximum are dropped instead of being assigned to the
                // bar.
                if(size <= pBTotalProgress.Maximum){
                    pBTotalProgress.Value = size;
                }
            };
            DelFile2UploadName = name => lUploadFileName.Content = name;
            DelFileBytes2Upload = size =>
            {
                pBCurrentProgress.Maximum = size;
                lCurrentFileSize.Content = fileSizeRepresent(size);
            };
            DelCurrUploadedFileBytes = size =>
            {
                if (size <= pBCurrentProgress.Maximum)
                {
                    pBCurrentProgress.Value = size;
                }
            };
            DelMessages = message =>
            {
                // Empty strings are skipped, so callers can pass "" without adding an empty Run.
                if (message != "")
                {
                    para.Inlines.Add(new Run(message));
                    rtbMessageList.ScrollToEnd();
                }
            };
            // Speed is formatted with fileSizeRepresent, so 2500 bytes per second shows as "2500
            // Byte/s".
            DelUploadSpeed = speed => lUploadSpeed.Content = fileSizeRepresent(speed) + "/s";
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            VisualTreeConfigurator.Walk(this);
            // The window title from XAML is used as a key into the translation table.
            Title = FTP.Translations[Title];
            // Toggles _isUploadDetailsHidden from false to true, collapsing the log and setting
            // the button text before the user sees the window.
            bDetail_Click(null, null);
        }

        /// <summary>
        /// Entry point after construction; the timer is enabled only after DoWork, so the first
        /// tick finds an uploader in place.
        /// </summary>
        public void Upload()
        {
            initFileUpload();
            _fileUploader.DoWork(_uploadList);

            tUpdater.IsEnabled = true;
        }

        /// <summary>
        /// Called for the first attempt and again for every retry, each time creating a new
        /// FileUploader and registering all callbacks and the FileUploaded handler on it.
        /// </summary>
        private void initFileUpload()
        {
            pBCurrentProgress.Dispatcher.BeginInvoke(DelFileBytes2Upload, DispatcherPriority.Inactive);
            pBCurrentProgress.Dispatcher.BeginInvoke(DelCurrUploadedFileBytes, DispatcherPriority.Inactive);
            pBTotalProgress.Dispatcher.BeginInvoke(DelCurrentyUploaded, DispatcherPriority.Inactive);
            pBTotalProgress.Dispatcher.BeginInvoke(DelCurrentyUploaded, DispatcherPriority.Inactive);
            lTotalUploadSize.Dispatcher.BeginInvoke(
                (Delegate_setBytesToUpload)
                    ((Int64 s) => lTotalUploadSize.Content = fileSizeRepresent(s)),
                    DispatcherPriority.Inactive);
            // Shows the translated waiting text in the file name label until the first file
            // actually begins.
            lUploadFileName.Dispatcher.BeginInvoke(DelFile2UploadName,
                FTP.Translations["WaitForConnection"]);
            lUploadSpeed.Dispatcher.BeginInvoke(DelUploadSpeed, DispatcherPriority.Inactive);

            _fileUploader = new FileUploader(_ftpConfig, _checkFileName, _baseUploadDirectory);
            _fileUploader.setNotifyFileUploaded(resetCounter);
            _fileUploader.setTotalUpload(setTotalUploadSizeThreaded);
            _fileUploader.setDelegateTransferCompleted(TransferCompleted);
            _fileUploader.setOnDebugFunction(OnDebug);
            _fileUploader.setNotifyTemporaryFailure(NotifyTemporaryFailure);
            _fileUploader.setNotifyPersistentFailure(NotifyPersistentFailure);
            _fileUploader.setNotifyBeginFileTransfer(onBeginFileUpload);

            _fileUploader.FileUploaded += new FileUploadedHandler(_fileUploader_FileUploaded);
        }

        /// <summary>
        /// FileInfo is used only to strip the directory, so the log shows just the file name.
        /// </summary>
        void _fileUploader_FileUploaded(string fileName)
        {
            string message = FTP.Translations["WpfFTP.Messages.FileUploaded"];
            FileInfo info = new FileInfo(fileName);
            rtbMessageList.Dispatcher.BeginInvoke(
                DelMessages,
                message + ": " + info.Name + "\n");
        }
        
        /// <summary>
        /// Posted to the dispatcher so the uploader can call it from any thread; the bar is zeroed
        /// when the uploader reports a file as uploaded.
        /// </summary>
        public void resetCounter()
        {
            pBCurrentProgress.Dispatcher.BeginInvoke(new resetCounterDelegate(resetCounterIntern));
        }
        
        private void resetCounterIntern()
        {
            pBCurrentProgress.Value = 0;
        }


        /// <summary>
        /// Sets the file name, the current bar's maximum and the size label for the new file, then
        /// logs its start.
        /// </summary>
        private void onBeginFileUpload(string fileName, Int64 size)
        {
            lUploadFileName.Dispatcher.BeginInvoke(DelFile2UploadName, fileName);
            pBCurrentProgress.Dispatcher.BeginInvoke(DelFileBytes2Upload, size);
            lCurrentFileSize.Dispatcher.BeginInvoke(DelFileBytes2Upload, size);


            string message = FTP.Translations["WpfFTP.Messages.BeginFileUpload"];
            FileInfo info = new FileInfo(fileName);
            rtbMessageList.Dispatcher.BeginInvoke(
                DelMessages,
                message + ": " + info.Name + "\n");
        }

        /// <summary>
        /// Sets both the total size label and the maximum of the total progress bar, which
        /// DelCurrentyUploaded later checks against.
        /// </summary>
        private void setTotalUploadSizeThreaded(Int64 size)
        {
            lTotalUploadSize.Dispatcher.BeginInvoke(
                (Delegate_setBytesToUpload)
                    ((Int64 s) =>
                        lTotalUploadSize.Content = fileSizeRepresent(s)),
                size);
            pBTotalProgress.Dispatcher.BeginInvoke(DelBytes2Upload, size);
        }


        /// <summary>
        /// Picks the unit from the decimal digit count: 999 has 3 digits, 3/3-1 = 0, giving "999
        /// Byte"; 12345 has 5 digits, still 0, giving "12345 Byte"; 123456 has 6 digits, 1, giving
        /// "123 Kb"; 9 digits give Mb and 12 to 14 give Gb; 15 or more digits fall back to bytes.
        /// Units are powers of 1000 and values are truncated.
        /// </summary>
        private static string fileSizeRepresent(Int64 size)
        {
            string res = "";
            int dig = size.ToString().Length;

            switch (dig / 3 - 1)
            {
                case 1:
                    res = (size / 1000) + " Kb";
                    break;
                case 2:
                    res = (size / 1000000) + " Mb";
                    break;
                case 3:
                    res = (size / 1000000000) + " Gb";
                    break;
                default:
                    res = size + " Byte";
                    break;
            }
            return res;
        }

        /// <summary>
        /// After a confirmed Yes, both flags are set before ShutDown, so the following Close is not
        /// questioned again and any late temporary failure is ignored.
        /// </summary>
        private void bTerminate_Click(object sender, RoutedEventArgs e)
        {
            string message = FTP.Translations["WpfFTP.Messages.UserAbort"];
            string header = FTP.Translations["WpfFTP.Messages.AskAbort.Header"];
            string text = FTP.Translations["WpfFTP.Messages.AskAbort.Message"];
            MessageBoxResult result = ExoMessageBox.Show(
                  text,
                  header,
                  MessageBoxButton.YesNo);

            if (result != MessageBoxResult.Yes)
            {
                return;
            }
            _askBeforeClose = false;
            _uploadAborted = true;

            OnUploadFinished(UploadState.UserAborted, null);
            ShutDown(message);
        }

        /// <summary>
        /// Stops polling, asks the uploader to stop, then blocks the calling thread on the worker
        /// thread's Join until it exits, and only then closes the window.
        /// </summary>
        private void ShutDown(string mess)
        {
            tUpdater.IsEnabled = false;
            _fileUploader.RequestStop(mess);
            if (_fileUploader.WorkingThread != null)
            {
                _fileUploader.WorkingThread.Join();
            }
            CloseWindowUsingDispatcher();
        }

        protected void OnUploadFinished(UploadState state,
            string message)
        {
            // The event is raised only when a handler is attached.
            if (UploadFinished != null)
            {
                UploadFinished(state, message);
            }
        }

        /// <summary>
        /// Success means the number of successfully uploaded files equals the list's total count;
        /// any shortfall reports Failed.
        /// </summary>
        private void TransferCompleted()
        {
            tUpdater.IsEnabled = false;
            string message = "";
            if (_uploadList.TotalFileCount ==
                _fileUploader.SuccessfullyUploadedFiles.Count)
            {
                message = FTP.Translations["WpfFTP.Messages.TranserComplete"];
                OnUploadFinished(UploadState.Succeeded, message);

            }
            else
            {
                message = FTP.Translations["WpfFTP.Messages.IncompleteTransfer"];
                OnUploadFinished(UploadState.Failed, message);
            }
            rtbMessageList.Dispatcher.BeginInvoke(DelMessages, message);
            // Marked complete before the blocking message box, so Window_Closing will not prompt
            // when the queued close runs.
            _transferComplete = true;
            MessageBox.Show(message);
            CloseWindowUsingDispatcher();
        }

        private void CloseWindowUsingDispatcher()
        {
            // Close is posted at Send priority so it runs on the window's thread whichever thread
            // calls this; any exception from Close is shown in a message box.
            this.Dispatcher.BeginInvoke(
                System.Windows.Threading.DispatcherPriority.Send,
                new System.Threading.SendOrPostCallback(
                    delegate(object param)
                    {
                        try
                        {
                            this.Close();
                        }
                        catch (Exception e)
                        {
                            MessageBox.Show("error\n\n" + e.Message + "\n\n" + e.StackTrace);
                        }
                    }),
           null);
        }
        
        
        /// <summary>
        /// Polls the uploader; if collectInformation throws, the error is written to the console
        /// and the previous values are pushed again.
        /// </summary>
        private void tUpdater_Tick(
            object sender ,
            System.EventArgs e)
        {
            int fileCount = 0;

            try
            {
                _fileUploader.collectInformation(
                    ref _speed,        
                    ref _uploaded,
                    ref _totallyUploaded,
                    ref fileCount);
            }
            catch (Exception ec)
            {
                Console.WriteLine(
                    "Error updating upload information " + ec.Message,
                    EventLogEntryType.Information);
            }

            // The double values are cast to Int64, dropping fractions, to match the delegates'
            // parameter type.
            pBCurrentProgress.Dispatcher.BeginInvoke(
                DelCurrUploadedFileBytes,
                (Int64)_uploaded);
            pBTotalProgress.Dispatcher.BeginInvoke(
                DelCurrentyUploaded,
                (Int64)_totallyUploaded);
            lUploadSpeed.Dispatcher.BeginInvoke(
                DelUploadSpeed,
                (Int64)_speed);
        }

        /// <summary>
        /// Produces pass.Length - 2 asterisks plus a newline; for an 8-character string that is 6
        /// asterisks, and strings shorter than 3 characters yield just the newline.
        /// </summary>
        private string ReplacePassword(string pass)
        {
            string res = "";
            for (int i = 0; i < (pass.Length - 2); i++)
            {
                res += "*";
            }
            return res + "\n";
        }
        
        
        /// <summary>
        /// dest selects how the code is turned into text: a Native code of 0 is a translated
        /// no-response message and any other Native code goes through Win32Exception; an Easy code
        /// is the CURLcode name; an FTP code is looked up as "FTP.Code.&lt;n&gt;".
        /// </summary>
        public void NotifyTemporaryFailure(
            FileUploader.FailureDest dest, Int32 code)
        {
            if (_persistentErrorOccured || _uploadAborted)
            {
                return;
            }
            string strError = "";
            if (dest == FileUploader.FailureDest.Native)
            {
                if (code == 0)
                {
                    strError = FTP.Translations["WpfFTP.Messages.NoResponse"];
                }
                else
                {
                    strError = new Win32Exception(code).Message;
                }
            }
            else if (dest == FileUploader.FailureDest.Easy)
            {
                CURLcode curlError = (CURLcode)code;
                strError = curlError.ToString();
            }
            else if (dest == FileUploader.FailureDest.FTP)
            {
                strError = FTP.Translations["FTP.Code." + code.ToString()];
            }

            string message = FTP.Translations["WpfFTP.Messages.TemporaryFailure"];
            string mess = message + strError + Environment.NewLine;
            rtbMessageList.Dispatcher.BeginInvoke(
                DelMessages, mess);

            // With _maxTries 3, failures during attempts 1 and 2 retry, and a failure during
            // attempt 3 ends the upload.
            if (_counter < _maxTries)
            {
                List<string> notUploaded = new List<string>();
                if (_fileUploader != null)
                {
                    // The files already uploaded are captured before stopping the old uploader and
                    // passed to DoWork for the next attempt.
                    notUploaded.AddRange(_fileUploader.SuccessfullyUploadedFiles);
                    _fileUploader.RequestStop("");
                    if (_fileUploader.WorkingThread != null)
                    {
                        _fileUploader.WorkingThread.Join();
                    }
                }

                _counter++;

                message = FTP.Translations["WpfFTP.Messages.Wait"];
                // The wait is shown in whole seconds: a 2500 ms delay is displayed as 2.
                mess = message + (_delay / 1000) + FTP.Translations["WpfFTP.Messages.AfterWait"] + Environment.NewLine;
                rtbMessageList.Dispatcher.BeginInvoke(
                        DelMessages, mess);

                // Blocks the thread that reported the failure for the full delay before the new
                // attempt begins.
                Thread.Sleep(_delay);

                message = FTP.Translations["WpfFTP.Messages.StartTry"];
                mess = message + _counter + FTP.Translations["WpfFTP.Messages.from"] + _maxTries + Environment.NewLine;
                rtbMessageList.Dispatcher.BeginInvoke(
                        DelMessages, mess);

                initFileUpload();

                _fileUploader.DoWork(_uploadList,notUploaded);
                // The timer restarts only if the user did not abort during the wait.
                tUpdater.IsEnabled = !_uploadAborted;
            }
            else
            {
                // Retries are used up: stop polling, stop and join the worker, tell the user,
                // report Failed and close without a prompt.
                tUpdater.IsEnabled = false;
                _askBeforeClose = false;
                _fileUploader.RequestStop(
                    FTP.Translations["WpfFTP.Messages.RetryCountExceeded"]);
                if (_fileUploader.WorkingThread != null)
                {
                    _fileUploader.WorkingThread.Join();
                }
                MessageBox.Show(
                    FTP.Translations["WpfFTP.Messages.RetryCountExceeded"]);
                OnUploadFinished(
                    UploadState.Failed,
                    FTP.Translations["WpfFTP.Messages.RetryCountExceeded"]);
                CloseWindowUsingDispatcher();
            }
        }

        /// <summary>
        /// Splits an FTP reply such as "550 No such file" into the server text after index 4 and
        /// the three-character code; the message must have at least three characters, because
        /// Substring(0, 3) is always taken.
        /// </summary>
        public void NotifyPersistentFailure(string message)
        {
            string mess = FTP.Translations["WpfFTP.Messages.PermanentError"];
            if (message.Length > 3)
            {
                mess = mess + "\n\n" + FTP.Translations["ErrorMessageFromServer"] + "\n" +
                    message.Substring(4);
            }
            mess = mess + "\n" + FTP.Translations["ErrorCodeFromServer"] + " " + message.Substring(0, 3);

            // All three flags are set before stopping the uploader, so a temporary failure raised
            // meanwhile is ignored and the later close is not questioned.
            _transferComplete = true;
            _askBeforeClose = false;
            _persistentErrorOccured = true;            
            _fileUploader.RequestStop(mess);
            if (_fileUploader.WorkingThread != null)
            {
                _fileUploader.WorkingThread.Join();
            }
            tUpdater.IsEnabled = false;
            MessageBox.Show(mess);
            OnUploadFinished(
                UploadState.Failed,
                mess);
            CloseWindowUsingDispatcher();
        }

        /// <summary>
        /// Each click flips the flag and shows or collapses the log; the button text offers the
        /// opposite action.
        /// </summary>
        private void bDetail_Click(object sender, RoutedEventArgs e)
        {
            _isUploadDetailsHidden = !_isUploadDetailsHidden;
            bDetail.Content = _isUploadDetailsHidden ?
                FTP.Translations["WpfFTP.UI.FTPStateVisualizerWindow.Buttons.ShowDetail"]
                : FTP.Translations["WpfFTP.UI.FTPStateVisualizerWindow.Buttons.HideDetail"];
            if (_isUploadDetailsHidden)
            {
                rtbMessageList.Visibility = Visibility.Collapsed;
            }
            else
            {
                rtbMessageList.Visibility = Visibility.Visible;
            }
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            // Asks only when the transfer is still running and no deliberate close path has
            // cleared _askBeforeClose; choosing No cancels the close.
            if (_transferComplete == false && _askBeforeClose)
            {
                string header = FTP.Translations["WpfFTP.Messages.AskAbort.Header"];
                string text = FTP.Translations["WpfFTP.Messages.AskAbort.Message"];
                MessageBoxResult result = MessageBox.Show(
                    text,
                    header,
                    MessageBoxButton.YesNo);

                if (result == MessageBoxResult.Yes)
                {
                    OnUploadFinished(UploadState.UserAborted, null);
                    ShutDown("");
                }
                else
                {
                    e.Cancel = true;
                }
            }
        }
        
        /// <summary>
        /// Raw data payloads are never logged; informational text also needs ShowNetworkMessages,
        /// and every remaining message needs ShowFTPMessages.
        /// </summary>
        public void OnDebug(CURLINFOTYPE infoType, string msg, object extraData)
        {
            if ((CURLINFOTYPE.CURLINFO_DATA_IN == infoType) ||
                (CURLINFOTYPE.CURLINFO_DATA_OUT == infoType)||
                (CURLINFOTYPE.CURLINFO_SSL_DATA_IN == infoType)||
                (CURLINFOTYPE.CURLINFO_SSL_DATA_OUT == infoType))
            {
                return;
            }

            if((infoType == CURLINFOTYPE.CURLINFO_TEXT) && (!_ftpConfig.ShowNetworkMessages))
            {
                return;
            }
            if (!_ftpConfig.ShowFTPMessages)
            {
                return;
            }

            string[] aLogin = null;
            // The password of a PASS command is replaced with asterisks so it never reaches the
            // log.
            if (msg.StartsWith("PASS "))
            {
                aLogin = msg.Split(new char[] { ' ' });
                msg = aLogin[0] + ' ' + ReplacePassword(aLogin[1]);
            }
            rtbMessageList.Dispatcher.BeginInvoke( DelMessages,msg);
        }
    }
}
