/*
 * Runs one package operation, either creating a package from a directory or opening one into a
 * directory, on a BackgroundWorker while this window shows its progress, then closes itself. The
 * constructor only wires the worker events. Window_Loaded starts the work, ProgressChanged moves
 * the bar, and RunWorkerCompleted fills the bar and closes the window. An exception from the work
 * is caught on the worker thread and kept in ExceptionThrown, which the caller reads after
 * ShowDialog returns.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Controls;
using System.Windows.Forms;

using Log = ATI.ACE.LOG.Foundation.LogMessages;
using LogUtils = ATI.ACE.LOG.Foundation.Private.Utilities;

using System.ComponentModel;
using ATI.ACE.LOG.Foundation;

namespace ATI.ACE.PCKGHLP.Foundation.Implementation
{
    public partial class PckgHlpProgressDlg : Window
    {
        // -- private
        private const int GWL_STYLE = -16;
        /// <summary>
        /// Clearing this style bit removes the title-bar system menu and its close box, so the user
        /// cannot dismiss the dialog while the work runs.
        /// </summary>
        private const long WS_SYSMENU = 0x80000L;

        private readonly PackageProcessingType ProcessingType_;
        private readonly String Source_;
        private readonly String Destination_;
        /// <summary>
        /// The worker thread writes this in DoWork, and the caller reads it only after the window
        /// has closed; it stays null on success.
        /// </summary>
        private Exception ExceptionThrown_;
        private readonly BackgroundWorker BackgroundWorker_;

        public Exception ExceptionThrown
        {
            get { return ExceptionThrown_; }
        }

        public PckgHlpProgressDlg(String source, String destination, PackageProcessingType processingType)
        {
            InitializeComponent();

            BackgroundWorker_ = new BackgroundWorker();
            BackgroundWorker_.WorkerReportsProgress = true;
            BackgroundWorker_.DoWork += new DoWorkEventHandler(BackgroundWorker_DoWork);
            BackgroundWorker_.RunWorkerCompleted += new RunWorkerCompletedEventHandler(BackgroundWorker_RunWorkerCompleted);
            BackgroundWorker_.ProgressChanged += new ProgressChangedEventHandler(BackgroundWorker_ProgressChanged);

            ProcessingType_ = processingType;
            Source_ = source;
            Destination_ = destination;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                // Disable the system menu
                var wnd = new WindowInteropHelper(this);
                // The native handle exists once the window has loaded, so the style change happens
                // here and not in the constructor.
                IntPtr style = ATI.ACE.LOG.Foundation.User32APIs.GetWindowLongPtr(wnd.Handle, GWL_STYLE);
                ATI.ACE.LOG.Foundation.User32APIs.SetWindowLongPtr(wnd.Handle, GWL_STYLE, new IntPtr(style.ToInt64() & ~WS_SYSMENU));
            }
            catch(Exception exc)
            {
                Log.LogError("Window_Loaded failed: " + exc.Message);
            }

            BackgroundWorker_.RunWorkerAsync();
        }

        private void BackgroundWorker_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            // A reported value of -1 closes the dialog at once instead of moving the bar.
            if (e.ProgressPercentage == -1)
            {
                Close();
            }
            else
            {
                // Percentages outside the bar's range are clamped, so a value above Maximum shows
                // as Maximum.
                Double change = e.ProgressPercentage;
                if (change < myProgressBar.Minimum)
                    change = myProgressBar.Minimum;
                else if (change > myProgressBar.Maximum)
                    change = myProgressBar.Maximum;
                myProgressBar.Value = change;
            }
        }

        /// <summary>
        /// This runs after both success and failure, because DoWork catches every exception;
        /// ExceptionThrown tells the two apart.
        /// </summary>
        private void BackgroundWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            myProgressBar.Value = myProgressBar.Maximum;
            Close();
        }

        private void BackgroundWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            try
            {
                var bgwrk = sender as BackgroundWorker;

                if (ProcessingType_ == PackageProcessingType.Create)
                {
                    Implementation.PckgWorkerImpl.CreateFile(Source_, Destination_, bgwrk);
                }
                else
                {
                    Implementation.PckgWorkerImpl.OpenFile(Source_, Destination_, bgwrk);
                }
                // Reached only if the operation did not throw, so the bar shows 100 only after
                // success.
                bgwrk.ReportProgress(100);
            }
            catch (Exception exc)
            {
                Log.Exception(exc);
                ExceptionThrown_ = exc;
            }
        }
    }
}
