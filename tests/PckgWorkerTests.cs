using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using ATI.ACE.PCKGHLP.Foundation.Implementation;
using ATI.ACE.PCKGHLP.Foundation.Private;
using ICSharpCode.SharpZipLib.Zip;
using Xunit;

namespace ATI.ACE.PCKGHLP.Foundation.Tests
{
    public class PckgWorkerTests : IDisposable
    {
        private readonly string Dir_ = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        private readonly StringWriter Log_ = new StringWriter();
        private readonly TraceListener Listener_;

        public PckgWorkerTests()
        {
            Directory.CreateDirectory(Dir_);
            Listener_ = new TextWriterTraceListener(Log_);
            Trace.Listeners.Add(Listener_);
        }

        public void Dispose()
        {
            Trace.Listeners.Remove(Listener_);
            Directory.Delete(Dir_, true);
        }

        private string MakeFolder(string name, params string[] files)
        {
            var folder = Path.Combine(Dir_, name);
            foreach (var file in files)
            {
                var path = Path.Combine(folder, file);
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllText(path, "content of " + file);
            }
            return folder;
        }

        private static string[] ListRelative(string folder)
        {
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
            var worker = new BackgroundWorker { WorkerReportsProgress = true };
            worker.ProgressChanged += (s, e) => progress.Add(e.ProgressPercentage);

            PckgWorker.CreateFile(source, package, worker);
            Assert.Equal(100, progress.Last());
            Assert.NotEqual("PK", Encoding.ASCII.GetString(File.ReadAllBytes(package), 0, 2));

            progress.Clear();
            PckgWorker.OpenFile(package, target, worker);
            Assert.Equal(100, progress.Last());
            Assert.Equal(ListRelative(source), ListRelative(target));
            Assert.Equal(new[] { "help.enc" }, Directory.GetFiles(Path.GetDirectoryName(package)).Select(Path.GetFileName));
        }

        [Fact]
        public void UnZip_RefusesAnEntryOutsideTheTarget()
        {
            var zip = new MemoryStream();
            using (var zipStream = new ZipOutputStream(zip))
            {
                zipStream.PutNextEntry(new ZipEntry("../evil.txt"));
                zipStream.Write(new byte[] { 1, 2, 3 }, 0, 3);
            }
            var target = Directory.CreateDirectory(Path.Combine(Dir_, "target")).FullName;

            Assert.Throws<SystemException>(() => ZipUtils.UnZipBytes(zip.ToArray(), target, null));
            Assert.Equal(new[] { target }, Directory.GetFileSystemEntries(Dir_));
            Assert.Empty(Directory.GetFileSystemEntries(target));
        }

        [Fact]
        public void NullSourceOrTarget_ThrowsAndLogs()
        {
            Assert.Throws<ArgumentNullException>(() => PckgWorker.OpenFile(null, Dir_, null));
            Assert.Throws<ArgumentNullException>(() => PckgWorker.CreateFile(Dir_, null, null));
            Assert.Contains("source", Log_.ToString());
            Assert.Contains("target", Log_.ToString());
        }
    }
}
