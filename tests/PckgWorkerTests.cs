/*
 * Exercises the help-package library through PckgWorker and ZipUtils: packing and unpacking, an
 * escaping zip entry, null arguments, preparing help folders and choosing the page to show. xUnit
 * builds a new instance for each test, so the constructor and Dispose bracket every test. They
 * clear the de-DE and en-US folders under the machine-wide help root, give the test its own random
 * temp folder, and capture Trace output in Log_.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using ATI.ACE.PCKGHLP.Foundation.Implementation;
using ATI.ACE.PCKGHLP.Foundation.Private;
using ICSharpCode.SharpZipLib.Zip;
using Xunit;

namespace ATI.ACE.PCKGHLP.Foundation.Tests
{
    public class PckgWorkerTests : IDisposable
    {
        /// <summary>
        /// PrepareHelpFiles is expected to unpack each language into its own subfolder of this
        /// root.
        /// </summary>
        private static readonly string HelpRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Fabrikam", "ACE", "Help");
        private readonly string Dir_ = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        private readonly StringWriter Log_ = new StringWriter();
        private readonly TraceListener Listener_;

        public PckgWorkerTests()
        {
            // Clears folders left by an earlier run; Dispose clears them again afterwards.
            DeleteHelp();
            Directory.CreateDirectory(Dir_);
            Listener_ = new TextWriterTraceListener(Log_);
            // Trace.Listeners is process-wide, so Dispose must remove this listener or later tests
            // would keep writing into this log.
            Trace.Listeners.Add(Listener_);
        }

        public void Dispose()
        {
            Trace.Listeners.Remove(Listener_);
            Directory.Delete(Dir_, true);
            DeleteHelp();
        }

        private static void DeleteHelp()
        {
            // Only these two languages are cleared; the tests expect fr-FR and xx-XX never to be
            // created.
            foreach (var language in new[] { "de-DE", "en-US" })
            {
                if (Directory.Exists(Path.Combine(HelpRoot, language)))
                    Directory.Delete(Path.Combine(HelpRoot, language), true);
            }
        }

        private string MakeFolder(string name, params string[] files)
        {
            var folder = Path.Combine(Dir_, name);
            // Each file gets the text "content of " plus its relative path; with no files the
            // folder is not created.
            foreach (var file in files)
            {
                var path = Path.Combine(folder, file);
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllText(path, "content of " + file);
            }
            return folder;
        }

        /// <summary>Packs a folder of the files as help of the language and returns the package's location</summary>
        private string MakePackage(string language, params string[] files)
        {
            // Returns the folder, not the file: PrepareHelpFiles gets the location and needs
            // help<language>.enc inside it, e.g. helpde-DE.enc.
            var location = Directory.CreateDirectory(Path.Combine(Dir_, "packages-" + language)).FullName;
            PckgWorker.CreateFile(MakeFolder(language, files), Path.Combine(location, "help" + language + ".enc"), null);
            return location;
        }

        /// <summary>Returns the document that ShowHelp handed to the explorer.exe stand-in</summary>
        private string Shown(string helpURL, string languageCode)
        {
            var shown = Path.Combine(Dir_, "shown.txt");
            File.Delete(shown);
            // ShowHelp starts another process, which inherits this variable; the shown document is
            // read back from the named file.
            Environment.SetEnvironmentVariable("EXPLORER_STUB_LOG", shown);
            PckgWorker.ShowHelp(helpURL, languageCode);
            // Polls up to 100 times at 100 ms, about 10 seconds, until the file exists and is
            // non-empty; if it never appears, ReadAllText throws.
            for (int i = 0; i < 100 && (!File.Exists(shown) || new FileInfo(shown).Length == 0); i++)
                Thread.Sleep(100);
            return File.ReadAllText(shown).Trim();
        }

        private static string[] ListRelative(string folder)
        {
            // Each file becomes "relative path=content", e.g. sub\page.html=content of
            // sub\page.html on Windows; ordinal sorting makes comparisons independent of
            // enumeration order.
            return Directory.GetFiles(folder, "*", SearchOption.AllDirectories)
                .Select(f => f.Substring(folder.Length + 1) + "=" + File.ReadAllText(f))
                .OrderBy(f => f, StringComparer.Ordinal).ToArray();
        }

        [Fact]
        public void CreateThenOpen_GivesTheSameFiles_AndReportsProgressTo100()
        {
            var source = MakeFolder("source", "index.html", Path.Combine("sub", "page.html"));
            var package = Path.Combine(Directory.CreateDirectory(Path.Combine(Dir_, "package")).FullName, "help.enc");
            var target = Directory.CreateDirectory(Path.Combine(Dir_, "target")).FullName;
            var progress = new List<int>();
            // Without WorkerReportsProgress, BackgroundWorker.ReportProgress throws
            // InvalidOperationException.
            var worker = new BackgroundWorker { WorkerReportsProgress = true };
            worker.ProgressChanged += (s, e) => progress.Add(e.ProgressPercentage);

            PckgWorker.CreateFile(source, package, worker);
            Assert.Equal(100, progress.Last());
            // A zip file begins with the bytes PK, so this checks the package is not stored as a
            // plain zip.
            Assert.NotEqual("PK", Encoding.ASCII.GetString(File.ReadAllBytes(package), 0, 2));

            progress.Clear();
            PckgWorker.OpenFile(package, target, worker);
            Assert.Equal(100, progress.Last());
            Assert.Equal(ListRelative(source), ListRelative(target));
            // Only the package remains beside it, so neither call leaves other files there.
            Assert.Equal(new[] { "help.enc" }, Directory.GetFiles(Path.GetDirectoryName(package)).Select(Path.GetFileName));

            // the source folder given with a trailing separator
            var target2 = Directory.CreateDirectory(Path.Combine(Dir_, "target2")).FullName;
            PckgWorker.CreateFile(source + Path.DirectorySeparatorChar, package, null);
            PckgWorker.OpenFile(package, target2, null);
            Assert.Equal(ListRelative(source), ListRelative(target2));
        }

        [Fact]
        public void UnZip_RefusesAnEntryOutsideTheTarget()
        {
            var zip = new MemoryStream();
            using (var zipStream = new ZipOutputStream(zip))
            {
                // The entry name resolves to the parent of the target folder.
                zipStream.PutNextEntry(new ZipEntry("../evil.txt"));
                zipStream.Write(new byte[] { 1, 2, 3 }, 0, 3);
            }
            var target = Directory.CreateDirectory(Path.Combine(Dir_, "target")).FullName;

            // Assert.Throws requires exactly SystemException, not a derived type; the next checks
            // show nothing was written inside or beside the target.
            Assert.Throws<SystemException>(() => ZipUtils.UnZipBytes(zip.ToArray(), target, null));
            Assert.Equal(new[] { target }, Directory.GetFileSystemEntries(Dir_));
            Assert.Empty(Directory.GetFileSystemEntries(target));
        }

        [Fact]
        public void NullSourceOrTarget_ThrowsAndLogs()
        {
            Assert.Throws<ArgumentNullException>(() => PckgWorker.OpenFile(null, Dir_, null));
            Assert.Throws<ArgumentNullException>(() => PckgWorker.CreateFile(Dir_, null, null));
            // The name of each null argument must appear in the log.
            Assert.Contains("source", Log_.ToString());
            Assert.Contains("target", Log_.ToString());
        }

        [Fact]
        public void PrepareHelpFiles_FillsTheEnglishAndTheLanguageFolders()
        {
            PckgWorker.PrepareHelpFiles("de-DE", false, null, MakePackage("de-DE", "index.html"), MakePackage("en-US", "page.html"));
            Assert.Equal(new[] { "index.html=content of index.html" }, ListRelative(Path.Combine(HelpRoot, "de-DE")));
            Assert.Equal(new[] { "page.html=content of page.html" }, ListRelative(Path.Combine(HelpRoot, "en-US")));
        }

        [Fact]
        public void PrepareHelpFiles_MissingOrDamagedPackage_IsLoggedAndLeavesNoFolder()
        {
            var location = MakePackage("en-US", "index.html", "page.html");
            var package = Path.Combine(location, "helpen-US.enc");
            // Cut in the second entry, after the first is whole.
            File.WriteAllBytes(package, File.ReadAllBytes(package).Take((int)new FileInfo(package).Length / 3).ToArray());
            // The same folder serves as language and English location; after the failure no
            // partial en-US folder may remain.
            PckgWorker.PrepareHelpFiles("en-US", false, null, location, location);
            Assert.False(Directory.Exists(Path.Combine(HelpRoot, "en-US")));
            Assert.NotEqual("", Log_.ToString());

            // Dir_ holds no .enc file, so both the fr-FR package and the English package are
            // reported missing by name.
            PckgWorker.PrepareHelpFiles("fr-FR", false, null, Dir_, Dir_);
            Assert.Contains("helpen-US.enc does not exist", Log_.ToString());
            Assert.Contains("helpfr-FR.enc does not exist", Log_.ToString());
            Assert.False(Directory.Exists(Path.Combine(HelpRoot, "en-US")));
            Assert.False(Directory.Exists(Path.Combine(HelpRoot, "fr-FR")));
        }

        [Fact]
        public void ShowHelp_OpensTheLanguagePage_ElseTheEnglishPage_ElseTheIndex()
        {
            // de-DE gets index.html and page.html, English only english.html, so each lookup below
            // hits a different case.
            PckgWorker.PrepareHelpFiles("de-DE", false, null, MakePackage("de-DE", "index.html", "page.html"), MakePackage("en-US", "english.html"));
            Assert.Equal(Path.Combine(HelpRoot, "de-DE", "page.html"), Shown("page", "de-DE"));
            Assert.Equal(Path.Combine(HelpRoot, "en-US", "english.html"), Shown("english", "de-DE"));
            // A page found in neither language falls back to the language's index.html.
            Assert.Equal(Path.Combine(HelpRoot, "de-DE", "index.html"), Shown("missing", "de-DE"));

            // xx-XX was never prepared; ShowHelp returns without throwing and logs the failure.
            PckgWorker.ShowHelp("missing", "xx-XX");
            Assert.Contains("Help Files not loaded", Log_.ToString());
        }
    }
}
