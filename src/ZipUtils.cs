using System;
using System.IO;
using System.Collections.Generic;

using System.ComponentModel;
using Log = ATI.ACE.LOG.Foundation.LogMessages;

using ICSharpCode.SharpZipLib.Zip;

namespace ATI.ACE.PCKGHLP.Foundation.Implementation
{
	/// <summary>
	/// Zip helpers on SharpZipLib; each entry carries the total file count in ExtraData so
	/// unpacking can report percentages.
	/// </summary>
	public static class ZipUtils
	{
		/// <summary>These entries are placed inside the archive file</summary>
		public sealed class ArhiveEntry
		{
			/// <summary>Full path to the file</summary>
			private string FileName_;
			/// <summary>This is how it will look in the archive</summary>
			private string ArchivePath_;

			/// <summary>Full path to the file</summary>
			public string FileName { get { return FileName_; } }
			/// <summary>This is how it will look in the archive</summary>
			public string ArchivePath { get { return ArchivePath_; } set { ArchivePath_ = value; } }

			public ArhiveEntry(string fileName, string archivePath)
			{
				FileName_ = fileName;
				ArchivePath_ = archivePath;
			}
			/// <summary>
			/// ArchivePath stays null until ListFiles fills it in.
			/// </summary>
			public ArhiveEntry(string fileName)
			{
				FileName_ = fileName;
			}
		}

		private static readonly Int32 BUFFER_SIZE = 1024 * 100;

		/// <summary>This function receives bytes as source and extracts files from them to path</summary>
		public static void UnZipBytes(byte[] bytes, string path, BackgroundWorker backgroundWorker)
		{
			#region SpecialConditions
			if (bytes == null) { Log.ReportErrorAndThrowException("bytes"); }
            if (path == null) { Log.ReportErrorAndThrowException("path"); }
            #endregion 
			
			using (var ms = new MemoryStream(bytes))
			{
				UnzipStream(ms, path, backgroundWorker);
			}
		}
		/// <summary>This function receives zip  file as source and extracts files to path</summary>
		public static void UnZipFiles(string zipFileName, string path, BackgroundWorker backgroundWorker)
		{
			#region SpecialConditions
			if (zipFileName == null) { Log.ReportErrorAndThrowException("zipFileName"); }
            if (path == null) { Log.ReportErrorAndThrowException("path"); }
            #endregion

			using (var fs = File.OpenRead(zipFileName))
			{
				UnzipStream(fs, path, backgroundWorker);
			}
		}
		/// <summary>Saves given file to the given zip archive. If it's not empty, it appends to it</summary>
		public static void ZipFiles(string zipFileName, ArhiveEntry[] files, BackgroundWorker backgroundWorker)
		{
			#region SpecialConditions
			if (zipFileName == null) { Log.ReportErrorAndThrowException("zipFileName"); }
			if (files == null) { Log.ReportErrorAndThrowException("files"); }
			#endregion

			byte[] buffer = new byte[BUFFER_SIZE];

			// Use the ZipOutputStream type from the namespace ICSharpCode.SharpZipLib.Zip;
			using (ZipOutputStream oZipStream = new ZipOutputStream(File.Create(zipFileName)))
			{
				int iCurFile = 0;
				foreach (var entry in files)
				{
					++iCurFile;
					if (backgroundWorker != null)
						ReportProgress(iCurFile, files.Length, backgroundWorker);

					FileInfo oFileInfo = new FileInfo(entry.FileName);
					if (!oFileInfo.Exists)
					{
                        throw new System.SystemException("Failed to add file (file does not exist) " + entry.FileName);
					}

					// The entry name is the archive folder plus the bare file name.
					var name_part = Path.GetFileName(entry.FileName);
					
					ZipEntry zipEntry = new ZipEntry(Path.Combine(entry.ArchivePath, name_part));
					zipEntry.DateTime = DateTime.Now;

					// put the total number of files to ExtraData, we'll use it to set progress bar
					zipEntry.ExtraData = BitConverter.GetBytes(files.Length);
					

					// Setting the size before PutNextEntry records the uncompressed length in the
					// entry header.
					zipEntry.Size = oFileInfo.Length;

					oZipStream.PutNextEntry(zipEntry);

					using (var fs = File.OpenRead(entry.FileName))
					{
						int size;
						while ((size = fs.Read(buffer, 0, BUFFER_SIZE)) != 0)
						{
							oZipStream.Write(buffer, 0, size);
						}
					}
				}
				oZipStream.Finish();
			}
		}
		/// <summary>Saves given directory to the given zip archive. If it's not empty, it's overwritten</summary>
		public static void ZipFiles(string zipFileName, string dir, BackgroundWorker backgroundWorker)
		{
			#region SpecialConditions
			if (zipFileName == null) { Log.ReportErrorAndThrowException("zipFileName"); }
			if (dir == null) { Log.ReportErrorAndThrowException("dir"); }
			#endregion 
			
			var files = ListFiles(dir);
			ZipFiles(zipFileName, files.ToArray(), backgroundWorker);
		}

		private static List<ArhiveEntry> ListFiles(string dir)
		{
			var list = new List<ArhiveEntry>();
			ListAllFilesInDir(dir, list);
			foreach (var entry in list)
			{
				// Cutting the root path's length, without a trailing separator, leaves the subfolder,
				// such as "\sub" for a file in dir\sub; files in the root get an empty string.
				entry.ArchivePath = Path.GetDirectoryName(entry.FileName).Substring(dir.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar).Length);
			}
			return list;
		}
		/// <summary> Fills in List of type Entry</summary>
		private static void ListAllFilesInDir(string dir, List<ArhiveEntry> list)
		{
			foreach (string fileName in Directory.GetFiles(dir))
			{
				list.Add(new ArhiveEntry(fileName));
			}

			//Recursive call for Directories
			foreach (string d in Directory.GetDirectories(dir))
			{
				ListAllFilesInDir(d, list);
			}
		}

		private static void UnzipStream(Stream stream, string path, BackgroundWorker backgroundWorker)
		{
			using (var zipStream = new ZipInputStream(stream))
			{
				// have to create a buffer to store data after reading, don't use single byte!!!
				byte[] oBuffer = new byte[BUFFER_SIZE];
				ZipEntry oZipEntry = null;

				// Stays -1 until an entry with a 4-byte ExtraData is found; until then no progress
				// is reported.
				int numOfEntries = -1;
				int curFileEntry = 0;

				string basePath = GetFullDirectoryPath(path);

				while ((oZipEntry = zipStream.GetNextEntry()) != null)
				{
					++curFileEntry;
					if (numOfEntries == -1)
					{
						// get total numbers of files
						var bytes = oZipEntry.ExtraData;
						if (bytes != null)
							if (bytes.Length == 4)
                                numOfEntries = BitConverter.ToInt32(bytes, 0);
					}

					if(backgroundWorker != null && numOfEntries != -1)
						ReportProgress(curFileEntry, numOfEntries, backgroundWorker);
					

					// not to create directory entries
					if (!oZipEntry.IsDirectory)
					{
						//Create Directory in the specified path
						string fileName = oZipEntry.Name;
						// ListFiles stores subfolders with a leading separator, which Path.Combine
						// would treat as rooted, so it is stripped.
						if (fileName[0] == Path.DirectorySeparatorChar)
							fileName = fileName.Substring(1);
						string dirName = Path.Combine(path, Path.GetDirectoryName(fileName));
                        string uncompressedFileName = Path.GetFileName(oZipEntry.Name);

						// Both the folder and the final file path are checked against the target
						// folder, so an entry name with ".." cannot write outside it.
						if (!GetFullDirectoryPath(dirName).StartsWith(basePath, StringComparison.OrdinalIgnoreCase))
						{
							throw new System.SystemException("Failed to extract entry (outside of target directory) " + oZipEntry.Name);
						}

						Directory.CreateDirectory(dirName);
						if (uncompressedFileName != String.Empty) // skip only directory names
						{
							string targetFileName = Path.Combine(dirName, uncompressedFileName);
							if (!Path.GetFullPath(targetFileName).StartsWith(basePath, StringComparison.OrdinalIgnoreCase))
							{
								throw new System.SystemException("Failed to extract entry (outside of target directory) " + oZipEntry.Name);
							}
							using (FileStream streamWriter = File.Create(targetFileName))
							{
								// A zero compressed size leaves the created file empty and moves
								// on to the next entry.
								if (oZipEntry.CompressedSize == 0) { continue; }

								while (true)
								{
									int size = zipStream.Read(oBuffer, 0, BUFFER_SIZE);
									if (size > 0)
									{
										streamWriter.Write(oBuffer, 0, size);
									}
									else
									{
										break;
									}
								}
							}
						}
					}
				}
			}
		}

		/// <summary>Returns the absolute directory path ending with a directory separator</summary>
		private static string GetFullDirectoryPath(string dir)
		{
			// An empty path maps to the current directory; the trailing separator stops a sibling
			// such as "C:\help2" from matching the prefix "C:\help".
			string fullPath = Path.GetFullPath(dir.Length == 0 ? "." : dir);
			if (!fullPath.EndsWith(Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal))
				fullPath += Path.DirectorySeparatorChar;
			return fullPath;
		}

		/// <summary>Calculates and sets the progress to bar</summary>
		private static void ReportProgress(int current, int total, BackgroundWorker backgroundWorker)
		{
			// The long cast prevents overflow from current times 100; for example, file 3 of 8
			// gives 37 percent.
			int percent = (total > 0) ? (int)((long)current * 100 / total) : 0;
			if (percent < 0)
				percent = 0;
			else if (percent > 100)
				percent = 100;
			backgroundWorker.ReportProgress(percent);
		}
	}
}
