using System;
using System.ComponentModel;

namespace ATI.ACE.PCKGHLP.Foundation.Private
{
    /// <summary>
    /// The calls of the help-package library; each hands on to the one implementation.
    /// </summary>
    public abstract class PckgWorker
    {
        // -- private
        private static readonly PckgWorker Instance_ = new Implementation.PckgWorkerImpl();

        // -- public -- 
        /// <summary>Expands the package source into the directory target</summary>
        public static void OpenFile(string source, string target, BackgroundWorker backgroundWorker)
        {
            Instance_.OpenFileImpl(source, target, backgroundWorker);
        }

        /// <summary>Stores the content of the directory source in the package target</summary>
        public static void CreateFile(string source, string target, BackgroundWorker backgroundWorker)
        {
            Instance_.CreateFileImpl(source, target, backgroundWorker);
        }

        /// <summary>Unpacks the help of the language under the common application data folder</summary>
        public static void PrepareHelpFiles(string languageCode, Boolean showProgress, System.Windows.Forms.IWin32Window owner, string helpPckgLocation, string helpPckgLocationEnglish)
        {
            Instance_.PrepareHelpFilesImpl(languageCode, showProgress, owner, helpPckgLocation, helpPckgLocationEnglish);
        }

        /// <summary>Opens the help page in the browser</summary>
        public static void ShowHelp(String helpURL, String languageCode)
        {
            Instance_.ShowHelpImpl(helpURL, languageCode);
        }

        // -- protected --
        protected abstract void OpenFileImpl(string source, string target, BackgroundWorker backgroundWorker);
        protected abstract void CreateFileImpl(string source, string target, BackgroundWorker backgroundWorker);
        protected abstract void PrepareHelpFilesImpl(string languageCode, Boolean showProgress, System.Windows.Forms.IWin32Window owner, string helpPckgLocation, string helpPckgLocationEnglish);
        protected abstract void ShowHelpImpl(String helpURL, String languageCode);
    }
}
