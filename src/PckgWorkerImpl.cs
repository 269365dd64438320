/*
 * Implements the package worker hooks that turn a directory into a package file and back, and that
 * unpack and show help pages. A package is a zip archive passed through the same XOR transform in
 * both directions. Creating a package zips into a temporary file beside the target and XORs that
 * file into the target. Opening one XORs the package into a temporary file inside the target
 * directory and unzips it there. Help preparation extracts a language's help package into a shared
 * application-data folder only when that folder is missing, and ShowHelpImpl opens pages from
 * those folders with English as a fallback.
 */
using System;
using System.IO;
using System.ComponentModel;

using Log = ATI.ACE.LOG.Foundation.LogMessages;
using LogUtils = ATI.ACE.LOG.Foundation.Private.Utilities;
using PckgWorker = ATI.ACE.PCKGHLP.Foundation.Private.PckgWorker;


namespace ATI.ACE.PCKGHLP.Foundation.Implementation
{
    public class PckgWorkerImpl : PckgWorker
    {
        // -- public -- 

        // -- protected --
        protected
        override void OpenFileImpl(string source, string target, BackgroundWorker backgroundWorker)
        {
            if (source == null) { Log.ReportErrorAndThrowException("source"); }
            if (target == null) { Log.ReportErrorAndThrowException("target"); }
            // The decoded archive is written into the target directory itself, so that directory
            // must already exist; the finally block removes it whether or not unzipping succeeds.
            string tmpPackageFile = Path.Combine(target, "temp.$$$");
            try
            {
                // XOR is its own inverse, so the routine that produced the package restores the
                // plain zip here.
                XOREncription(source, tmpPackageFile);
                ZipUtils.UnZipFiles(tmpPackageFile, target, backgroundWorker);
            }
            finally
            {
                if (File.Exists(tmpPackageFile))
                {
                    File.Delete(tmpPackageFile);
                }
            }
        }

        protected
        override void CreateFileImpl(string source, string target, BackgroundWorker backgroundWorker)
        {
            if (source == null) { Log.ReportErrorAndThrowException("source"); }
            if (target == null) { Log.ReportErrorAndThrowException("target"); }
            // The zipped but not yet transformed archive sits next to the final package and is
            // deleted in the finally block, leaving only the transformed package.
            var tmpFile = Path.Combine(Path.GetDirectoryName(target), "temp.$$$");
            try
            {
                ZipUtils.ZipFiles(tmpFile, source, backgroundWorker);
                XOREncription(tmpFile, target);
            }
            finally
            {
                if (File.Exists(tmpFile))
                {
                    File.Delete(tmpFile);
                }
            }
        }

        protected
        override void PrepareHelpFilesImpl(string languageCode, Boolean showProgress, System.Windows.Forms.IWin32Window owner, string helpPckgLocation, string helpPckgLocationEnglish)
        {
            #region SpecialConditions
            if (languageCode == null) { Log.ReportErrorAndThrowException("languageCode"); }
            #endregion

            string path = null;
            // For any language other than en-US, the English help is extracted first, so
            // ShowHelpImpl can fall back to English pages that the local language lacks.
            if (!languageCode.Equals("en-US", StringComparison.InvariantCultureIgnoreCase))
            {
                path = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\Fabrikam\\ACE\\Help\\en-US";

                // An existing folder counts as already prepared, which is why a failed extraction
                // deletes the folder below, so that the next call tries again.
                if (!Directory.Exists(path))
                {
                    string pck_file_name = null;
                    
                    // An empty location means the package is looked up relative to the application
                    // base directory, one level up under Help\en-US.
                    if (helpPckgLocationEnglish == "")
                    {
                        pck_file_name = @"..\Help\en-US\helpen-US.enc";
                        pck_file_name = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, pck_file_name);
                    }
                    else
                    {
                        pck_file_name = Path.Combine(helpPckgLocationEnglish, "helpen-US.enc");
                    }

                    if (!File.Exists(pck_file_name))
                    {
                        Log.LogError("Failed to prepare help files. File " + pck_file_name + " does not exist.");
                    }
                    else
                    {
                        DirectoryInfo targetDir = null;
                        try
                        {
                            targetDir = Directory.CreateDirectory(path);
                            // English is always extracted without a progress dialog, because null
                            // is passed as the worker.
                            OpenFile(pck_file_name, path, null);
                        }
                        catch (Exception exc)
                        {
                            Log.Exception(exc); // report it and continue without help
                            // Deleting a partly filled folder keeps the existence check above from
                            // treating it as finished; errors from the delete itself are ignored.
                            if (targetDir != null)
                            {
                                try
                                {
                                    targetDir.Delete(true);
                                }
                                catch
                                {
                                }
                            }
                        }
                    }
                }
            }
            path = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\Fabrikam\\ACE\\Help\\" + languageCode;
            if (!Directory.Exists(path))
            {
                string pck_file_name = null;

                if (helpPckgLocation == "")
                {
                    // For languageCode "de-DE" this yields ..\Help\de-DE\helpde-DE.enc, resolved
                    // against the base directory.
                    pck_file_name = @"..\Help\" + languageCode + "\\help" + languageCode + ".enc";
                    pck_file_name = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, pck_file_name);
                }
                else
                {
                    pck_file_name = Path.Combine(helpPckgLocation, "help" + languageCode + ".enc");
                }

                if (!File.Exists(pck_file_name))
                {
                    Log.LogError("Failed to prepare help files. File " + pck_file_name + " does not exist.");
                    // Returning here skips only the requested language; the English step above has
                    // already run.
                    return;
                }

                DirectoryInfo targetDir = null;
                try
                {
                    targetDir = Directory.CreateDirectory(path);
                    // With progress shown, extraction runs inside the modal dialog, and any
                    // failure is rethrown from it into the catch below, so cleanup is the same in
                    // both branches.
                    if (showProgress)
                    {
                        PrepareHelpFilesWithProgress(pck_file_name, path, owner);
                    }
                    else
                    {
                        OpenFile(pck_file_name, path, null);
                    }

                }
                catch (Exception exc)
                {
                    Log.Exception(exc); // report it and continue without help
                    if (targetDir != null)
                    {
                        try
                        {
                            targetDir.Delete(true);
                        }
                        catch
                        {
                        }
                    }
                }
            }
        }

        protected
        override void ShowHelpImpl(String helpURL, String languageCode)
        {
            try
            {
                // Both folder paths end with a separator so the page name can be appended
                // directly; for example, helpURL "intro" becomes ...\Help\<lang>\intro.html.
                string html_help_path = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\Fabrikam\\ACE\\Help\\" + languageCode + "\\";
                string html_help_path_en_US = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\Fabrikam\\ACE\\Help\\" + "en-US" + "\\";

                var helpfile_local_lang = html_help_path + helpURL + ".html";
                var helpfile_en_US = html_help_path_en_US + helpURL + ".html";

                var index_path = html_help_path + "index.html";

                // The lookup order is the page in the requested language, then the same page in
                // English, then the requested language's index page; an error is logged only when
                // all three are missing.
                if (File.Exists(helpfile_local_lang))
                {
                    LogUtils.Browse("\"" + helpfile_local_lang + "\"");
                }
                else if (File.Exists(helpfile_en_US))
                {
                    LogUtils.Browse("\"" + helpfile_en_US + "\"");
                }
                else if (File.Exists(index_path))
                {
                    LogUtils.Browse("\"" + index_path + "\"");
                }
                else
                {
                    Log.LogError("Help Files not loaded. " + index_path + " is missing.");
                }
            }
            catch(Exception exc)
            {
                // Failures are logged and swallowed, so showing help never throws to the caller.
                Log.Exception(exc);
            }
        }
        /// <summary>Processes the given package showing a progress</summary>
        /// <param name="helpPackageFile">The path to the help package we need to process</param>
        /// <param name="targetDirectory">The directory where the package will be extracted</param>
        private
        void PrepareHelpFilesWithProgress(String helpPackageFile, String targetDirectory, System.Windows.Forms.IWin32Window owner)
        {
            #region SpecialConditions
            if (helpPackageFile == null) {
                Log.ReportErrorAndThrowException("helpPackageFile");
            }
            if (targetDirectory == null) {
                Log.ReportErrorAndThrowException("targetDirectory");
            }
            #endregion

            // ShowDialog blocks until the dialog closes itself when the worker completes; failures
            // inside the worker are logged by the dialog and rethrown here after it closes.
            var dialog = new PckgHlpProgressDlg(helpPackageFile, targetDirectory, PackageProcessingType.Open);

            // If no owner was provided, the dialog will be displayed in the center of the main screen
            // and put a top of the other windows.
            if (owner != null)
            {
                // Set the owner for the dialog, so that it is responsive to the owner application's top-ness.
                System.Windows.Interop.WindowInteropHelper wih = new System.Windows.Interop.WindowInteropHelper(dialog);
                wih.Owner = owner.Handle;
            }
            else
            {
                dialog.WindowStartupLocation = System.Windows.WindowStartupLocation.CenterScreen;
                dialog.Topmost = true;
            }
            dialog.ShowDialog();
            if (dialog.ExceptionThrown != null)
            {
                // The rethrown exception lands in PrepareHelpFilesImpl's catch, which logs it and
                // deletes the half-extracted folder.
                throw dialog.ExceptionThrown;
            }
        }
        private
        void XOREncription(string sourceFile, string targetFile)
        {
            // Reads the source in 1 MiB chunks, XORs each byte with the key byte chosen by its
            // position within the chunk, and writes the result; running it twice gives back the
            // original bytes.
            using (FileStream fsInput = new FileStream(sourceFile, FileMode.Open, FileAccess.Read))
            {
                using (FileStream fsEncrypted = new FileStream(targetFile, FileMode.Create, FileAccess.Write))
                {
                    byte[] key = { 0x50, 0x4C, 0x41, 0x43, 0x45, 0x48, 0x4F, 0x4C, 0x44, 0x45, 0x52 };
                    int keyLength = key.Length;
                    int bufferLength = 1024 * 1024;
                    byte[] inputBuffer = new byte[bufferLength];
                    byte[] outputBuffer = new byte[bufferLength];
                    
                    int bytesReadPerCycle = 0;
                    while ((bytesReadPerCycle = fsInput.Read(inputBuffer, 0, bufferLength)) != 0)
                    {
                        for (int i = 0; i < bytesReadPerCycle; i++)
                        {
                            // The key repeats along the chunk: with the key's 11 bytes, byte 13 of
                            // a chunk uses key[2].
                            outputBuffer[i] = (byte)(inputBuffer[i] ^ key[i % keyLength]);
                        }
                        // Only the bytes actually read are written, so a short final chunk adds no
                        // padding to the output.
                        fsEncrypted.Write(outputBuffer, 0, bytesReadPerCycle);
                    }
                }
            }
        }
    }
}
