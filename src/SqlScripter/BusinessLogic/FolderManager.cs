/*
 * Keeps generated script files on disk and reads them back, where a folder may hold loose files, a
 * combined .sql file with a tab-separated .split index, or both. On the write side, callers queue
 * content per folder, and worker threads started by the constructor each claim one folder with
 * queued work. A worker drains that folder either by writing loose files or by appending marked
 * entries to the combined file and its index, then closes the combined streams. Flush sets the
 * exit flag, waits for every queue to empty and joins the workers. On the read side, a static
 * cache snapshots each folder once from its .split index (rebuilt from the .sql markers when sizes
 * disagree) merged with a disk listing, until UnloadFolderReader drops it. Static helpers build
 * bracketed file names, cutting long ones and adding a hash suffix.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace SqlScripter.BusinessLogic
{
    /// <summary>
    /// Instances own the write side (queues and worker threads); the read cache, the name escaping
    /// and the file helpers are static and shared by all instances and threads.
    /// </summary>
    public class FolderManager : IDisposable
    {
        /// <summary>
        /// Root that every writer folder name is combined with.
        /// </summary>
        private readonly string outputPath;
        /// <summary>
        /// Requested mode; GetFolderWriter still turns it off for folders whose name ends in "]".
        /// </summary>
        private readonly bool singleFileMode;
        /// <summary>
        /// Set by Flush under the folderWriters lock; workers read it without a lock and return
        /// once they also find no folder to claim.
        /// </summary>
        private bool ExitWorkersWhenQueueEmpty;

        /// <summary>
        /// Threads started by the constructor and joined by Flush.
        /// </summary>
        private readonly List<Thread> consumeWorkers = new List<Thread>();
        /// <summary>
        /// Writer contexts keyed by folder relative to outputPath, compared case-insensitively;
        /// every access locks the dictionary itself.
        /// </summary>
        private readonly Dictionary<string, FolderWriterContext> folderWriters = new Dictionary<string, FolderWriterContext>(StringComparer.InvariantCultureIgnoreCase);
        /// <summary>
        /// Makes Dispose run Flush at most once.
        /// </summary>
        private bool _disposed;

        /// <summary>
        /// Workers start polling at once and keep running until Flush lets them exit.
        /// </summary>
        public FolderManager(string outputPath, bool singleFileMode)
        {
            this.singleFileMode = singleFileMode;
            this.outputPath = outputPath;
            StartWorkerThreads();
        }

        /// <summary>
        /// Compares the content with what ReadAllText returns, which can come from a loose file or
        /// from the combined file. A difference queues a write; equality deletes the loose file at
        /// once on the calling thread.
        /// </summary>
        public void WriteTextOrDeleteIfDifferent(string folder, string filename, string content)
        {
            // A missing file reads as null, so any non-null content counts as different; null
            // content with no file takes the delete branch and finds nothing to remove.
            if (!string.Equals(ReadAllText(folder, filename), content))
                WriteText(folder, filename, content);
            else
            {
                // This path is the folder as given, not combined with outputPath as the queued
                // write is.
                var path = folder + "\\" + filename;
                if (File.Exists(path))
                    File.Delete(path);
            }
        }

        public void WriteText(string folder, string filename, string content)
        {
            // Path.Combine treats a second argument starting with a backslash as rooted and drops
            // outputPath, so "\dbo" is reduced to "dbo".
            if (folder.StartsWith(@"\"))
                folder = folder.Substring(1);

            // May create the directory under outputPath, so it exists before a worker writes into
            // it.
            var currentFC = GetFolderWriter(folder);

            // The queue is a plain Queue shared with the worker that dequeues under this same
            // lock.
            lock (currentFC)
                currentFC.WorkQueue.Enqueue(new FileContent() { PartialFileName = filename, TextContent = content });
        }

        public void DeleteFile(string folder, string filename)
        {
            // Null content is the delete request a worker acts on; in a single-file folder the
            // worker throws instead.
            WriteText(folder, filename, null);
        }

        /// <summary>
        /// Supports only simple wildcard patterns, matched case-insensitively against the cached
        /// folder snapshots, so entries that live only inside a combined .sql are listed too.
        /// Examples: "*.sql" matches the suffix, "dbo.*" the prefix, "a*b" both, a pattern with no
        /// star one exact name, and "*.*" everything. Any other pattern with two or more stars
        /// throws ArgumentException, and characters such as '?' are matched literally.
        /// </summary>
        public static string[] GetFiles(string path, string searchPattern = "*.*", SearchOption searchOption = SearchOption.TopDirectoryOnly)
        {
            var allFiles = new List<string>();
            string startsWith = null;
            string endsWith = null;
            var exactMatch = false;
            // Counts stars by removing them and comparing lengths, e.g. "*.*" has length 3 and "."
            // has 1, giving 2.
            var starCount = searchPattern.Length - searchPattern.Replace("*", "").Length;
            switch (starCount)
            {
                case 0:
                    startsWith = searchPattern;
                    exactMatch = true;
                    break;
                case 1:
                    if (searchPattern.StartsWith("*"))
                        endsWith = searchPattern.Substring(1);
                    else if (searchPattern.EndsWith("*"))
                        startsWith = searchPattern.Substring(0, searchPattern.Length - 1);
                    else
                    {
                        // A single star in the middle splits into exactly two parts, the prefix
                        // and the suffix.
                        var s = searchPattern.Split('*');
                        startsWith = s[0];
                        endsWith = s[1];
                    }
                    break;
                case 2:
                    // "*.*" is the only two-star pattern accepted, and it leaves both filters null
                    // so every name matches.
                    if (searchPattern == "*.*")
                    {
                        startsWith = null;
                        endsWith = null;
                        break;
                    }
                    throw new ArgumentException("Unsupported search pattern: " + searchPattern);
                default:
                    throw new ArgumentException("Unsupported search pattern: " + searchPattern);
            }

            // Results are built as the given path joined by a backslash with the cached name.
            GetFiles(allFiles, path, startsWith, endsWith, exactMatch, searchOption);
            return allFiles.ToArray();
        }

        /// <summary>
        /// Counts the snapshot entries that have a non-zero length in the combined file, e.g. 12
        /// such entries give 12, or -12 when the index had to be rebuilt from the .sql markers. A
        /// missing folder, or one with no .split file, gives 0. The count reflects the snapshot
        /// taken when the folder was first read.
        /// </summary>
        public static int ValidateIndexFiles(string path)
        {
            // SingleFile .split file are updated to reflect actual content after opening.
            // Validate if any of the files were updated.
            var folderReadCache = GetFolderReader(path);
            if (folderReadCache == null)
                return 0;

            int updatedFiles = 0;
            foreach (var fileOffset in folderReadCache.FileIndex.Values)
            {
                if (fileOffset.Length != 0)
                    updatedFiles++;
            }
            if (folderReadCache.InvalidIndexFile)
                return -updatedFiles;
            return updatedFiles;
        }

        /// <summary>
        /// Names for each folder come from its cached snapshot, but the subfolders to recurse into
        /// are listed live from disk, and each one gets and caches its own reader context.
        /// </summary>
        private static void GetFiles(List<string> files, string path, string startsWith, string endsWith, bool exactMatch, SearchOption searchOption)
        {
            var folderReadCache = GetFolderReader(path);

            if (folderReadCache == null)
                return;

            foreach (var filename in folderReadCache.FileList)
            {
                if (exactMatch)
                {
                    if (filename.Equals(startsWith, StringComparison.InvariantCultureIgnoreCase))
                        files.Add(path + "\\" + filename);
                }
                else if ((startsWith == null || filename.StartsWith(startsWith, StringComparison.InvariantCultureIgnoreCase)) &&
                    (endsWith == null || filename.EndsWith(endsWith, StringComparison.InvariantCultureIgnoreCase)))
                    files.Add(path + "\\" + filename);
            }

            if (searchOption == SearchOption.AllDirectories)
                foreach (var dir in Directory.GetDirectories(path))
                    GetFiles(files, dir, startsWith, endsWith, exactMatch, searchOption);
        }

        /// <summary>
        /// Splits a full path into folder and name and delegates to the overload below.
        /// </summary>
        public static string ReadAllText(string path, bool ignoreNewVersions = false)
        {
            var folder = Path.GetDirectoryName(path);
            var filename = Path.GetFileName(path);
            return ReadAllText(folder, filename, ignoreNewVersions);
        }

        /// <summary>
        /// Resolution order: with no reader for the folder, a direct disk check; a name unknown to
        /// the snapshot, a live disk check unless ignoreNewVersions is set; then the loose file
        /// when it exists; then the combined segment. Unresolved cases return null.
        /// </summary>
        public static string ReadAllText(string folder, string filename, bool ignoreNewVersions = false)
        {
            var folderReader = GetFolderReader(folder);
            if (folderReader == null)
            {
                if (File.Exists(Path.Combine(folder, filename)))
                    return File.ReadAllText(Path.Combine(folder, filename), FileEncoding);
                return null;
            }

            // An unknown name leaves offset null.
            folderReader.FileIndex.TryGetValue(filename, out var offset);

            // Lets a file created after the snapshot still be read from disk, because the cached
            // index does not know it.
            if (offset == null)
            {
                if (!ignoreNewVersions && File.Exists(Path.Combine(folder, filename)))
                    return File.ReadAllText(Path.Combine(folder, filename), FileEncoding);

                return null;
            }

            // Entries added only by the disk scan keep offset and length at 0; any other value
            // means the name has a segment in the combined file.
            var newSingleFileContent = offset.Offset != 0 || offset.Length != 0;
            // The loose file wins unless the caller asks to ignore new versions and a combined
            // segment exists. For a name present in both, ignoreNewVersions=false returns the disk
            // file and true returns the segment.
            if (offset.FileExists && (!newSingleFileContent || !ignoreNewVersions))
                return File.ReadAllText(folder + "\\" + filename, FileEncoding);

            if (newSingleFileContent)
            {
                // Length is a byte count taken from the index.
                var buffer = new byte[offset.Length];
                // The context and its single stream are shared across threads, so the seek and the
                // read must not interleave with another reader's.
                lock (folderReader.SingleFileStream)
                {
                    folderReader.SingleFileStream.Seek(offset.Offset, SeekOrigin.Begin);
                    folderReader.SingleFileStream.Read(buffer, 0, offset.Length);
                }

                // Segments were written with GetBytes, which emits no byte-order mark, so the
                // bytes decode directly.
                return FileEncoding.GetString(buffer);
            }

            // Reached for an entry with no loose file and no segment, e.g. a .split entry whose
            // offset and length are both 0.
            return null;
        }

        /// <summary>
        /// Builds the reader for a folder once and caches it. The first lookup takes no lock; the
        /// cache is concurrent, so it may run while another thread publishes or unloads a folder.
        /// Building is serialized per folder by a lock object created under folderReadersLocks. A
        /// missing folder returns null and is not cached. The context is a snapshot: files written
        /// later stay unseen until UnloadFolderReader.
        /// </summary>
        private static FolderReaderContext GetFolderReader(string folder)
        {
            if (!folderReaders.TryGetValue(folder, out var context))
            {
                if (!Directory.Exists(folder))
                    return null;

                object folderReadLock;
                lock (folderReadersLocks)
                {
                    // One lock object per folder is created on first use and kept in
                    // folderReadersLocks, even after UnloadFolderReader removes the context.
                    if (!folderReadersLocks.TryGetValue(folder, out folderReadLock))
                    {
                        folderReadLock = new object();
                        folderReadersLocks[folder] = folderReadLock;
                    }
                }

                lock (folderReadLock)
                {
                    // Another thread may have built and published the context while this one
                    // waited for the lock.
                    if (folderReaders.TryGetValue(folder, out context))
                        return context;

                    // Case sensitivity is read from IsCaseSensitive at build time, so changing it
                    // later does not affect contexts already cached.
                    context = new FolderReaderContext(isCaseSensitive) { Folder = folder };
                    // Index and data files are named after the folder's last component, e.g.
                    // folder "out\dbo" uses "out\dbo\dbo.split" and "out\dbo\dbo.sql".
                    var indexFile = new FileInfo(folder + "\\" + Path.GetFileName(folder) + ".split");
                    if (indexFile.Exists)
                    {
                        var fileLen = 0;
                        List<FileOffset> fileIndex = new List<FileOffset>();
                        using (var reader = indexFile.OpenText())
                        {
                            while (reader.Peek() >= 0)
                            {
                                // Each line is the padded name, then the offset, then the length,
                                // separated by tabs; TrimEnd removes the PadRight padding, and
                                // int.Parse accepts the spaces from PadLeft. A line with fewer
                                // than three columns or non-numeric values throws.
                                var columns = reader.ReadLine().Split('\t');
                                var filename = columns[0].TrimEnd();
                                var fileOffset = new FileOffset
                                {
                                    FileName = filename,
                                    Offset = int.Parse(columns[1]),
                                    Length = int.Parse(columns[2])
                                };
                                fileIndex.Add(fileOffset);
                                // Tracks the furthest end byte, e.g. entries (34, 50) and (118,
                                // 20) give 138, which is then compared with the .sql length.
                                fileLen = Math.Max(fileLen, fileOffset.Offset + fileOffset.Length);
                            }
                        }

                        var sqlFilename = folder + "\\" + Path.GetFileName(folder) + ".sql";
                        // This stream stays open in the context for ReadAllText until
                        // UnloadFolderReader closes it.
                        context.SingleFileStream = new FileStream(sqlFilename, FileMode.Open, FileAccess.Read, FileShare.Read, 65536);
                        // Any difference between the indexed end and the actual .sql length sets
                        // InvalidIndexFile and replaces the index with offsets scanned from the
                        // markers.
                        if (fileLen != context.SingleFileStream.Length)
                        {
                            context.InvalidIndexFile = true;
                            // Possible .split and .sql files inconsistency
                            fileIndex = GenerateIndexFromFileStream(context.SingleFileStream);
                            // The scanned stream is closed and a fresh one is opened for later
                            // reads.
                            context.SingleFileStream.Close();
                            context.SingleFileStream = new FileStream(sqlFilename, FileMode.Open, FileAccess.Read, FileShare.Read, 65536);
                        }
                        // When a name appears more than once, the later offset and length
                        // overwrite the earlier entry, and FileList keeps the name once.
                        foreach (var fileOffset in fileIndex)
                        {
                            // Indexes which pointed to files now deleted will now point to files on disk
                            if (context.FileIndex.TryGetValue(fileOffset.FileName, out var fo))
                            {
                                fo.Offset = fileOffset.Offset;
                                fo.Length = fileOffset.Length;
                            }
                            else
                            {
                                context.FileIndex.Add(fileOffset.FileName, fileOffset);
                                context.FileList.Add(fileOffset.FileName);
                            }
                        }
                    }

                    // Marks index entries that also exist as loose files and adds disk-only files
                    // with zero offset and length. The folder's own .sql and .split files are
                    // listed this way too.
                    foreach (var filePath in Directory.GetFiles(folder))
                    {
                        var filename = Path.GetFileName(filePath);
                        if (context.FileIndex.TryGetValue(filename, out var fileOffset))
                            fileOffset.FileExists = true;
                        else
                        {
                            context.FileIndex.Add(filename, new FileOffset { FileName = filename, FileExists = true });
                            context.FileList.Add(filename);
                        }
                    }

                    // Publishing and UnloadFolderReader's removal both take folderReadersLocks, so
                    // the two do not interleave.
                    lock (folderReadersLocks)
                        folderReaders[folder] = context;
                }
            }

            return context;
        }

        /// <summary>
        /// Rebuilds offsets from the "--SqlScripter----" marker lines written by
        /// AppendTextToSingleFile. An entry starts after its marker line and ends where the next
        /// marker starts; the last one runs to the end of the stream.
        /// </summary>
        private static List<FileOffset> GenerateIndexFromFileStream(FileStream fs)
        {
            List<FileOffset> indexes = new List<FileOffset>();
            FileOffset currentFileOffset = null;
            using (var sl = new StreamLineReader(fs))
            {
                while (true)
                {
                    // The position is captured before reading, so ofs is where this line starts.
                    var ofs = (int)sl.CurrentPosition;
                    var line = sl.ReadLine();
                    if (line == null)
                        break;
                    // Right after a marker, Offset points at the marker's trailing "GO" line; that
                    // line, and any empty line at that exact position, is skipped by moving Offset
                    // past it. Leading empty or "GO" lines of the content itself are skipped the
                    // same way.
                    if (currentFileOffset != null && currentFileOffset.Offset == ofs && (line == "GO" || line == ""))
                    {
                        currentFileOffset.Offset = (int)sl.CurrentPosition;
                    }
                    else if (line.StartsWith("--SqlScripter----"))
                    {
                        if (currentFileOffset != null)
                        {
                            // The marker opens with "\r\nGO\r\n" (6 bytes), which is not the entry's.
                            currentFileOffset.Length = Math.Max(0, ofs - 6 - currentFileOffset.Offset);
                            indexes.Add(currentFileOffset);
                        }
                        currentFileOffset = new FileOffset()
                        {
                            FileName = line.Substring(17),
                            Offset = (int)sl.CurrentPosition
                        };
                    }
                }
                if (currentFileOffset != null)
                {
                    // With no next marker, the last entry ends where reading stopped.
                    currentFileOffset.Length = (int)sl.CurrentPosition - currentFileOffset.Offset;
                    indexes.Add(currentFileOffset);
                }
            }

            return indexes;
        }

        /// <summary>
        /// Runs lazily: ReadAllText is called on first enumeration, and empty lines are dropped. A
        /// missing file yields null, which StringReader rejects with ArgumentNullException.
        /// </summary>
        public static IEnumerable<string> ReadAllLines(string path)
        {
            var allText = ReadAllText(path);

            using (var sr = new StringReader(allText))
            {
                string oneLine;
                while ((oneLine = sr.ReadLine()) != null)
                    if (oneLine.Length > 0)
                        yield return oneLine;
            }
        }

        public static void WriteAllText(string path, string contents)
        {
            // Writes straight to disk, bypassing the queue and the reader snapshot; the encoding
            // adds a UTF-8 byte-order mark.
            File.WriteAllText(path, contents, FileEncoding);
        }

        public static void CopyFile(string sourceFileName, string destFileName)
        {
            // Overwrites an existing destination.
            File.Copy(sourceFileName, destFileName, overwrite: true);
        }

        /// <summary>
        /// Turns an entry that exists only inside the combined .sql into a loose file. The cached
        /// snapshot is not updated, so its FileExists flag stays false until the folder is
        /// unloaded.
        /// </summary>
        public static void EnsureFileExists(string filename)
        {
            if (!File.Exists(filename))
                WriteAllText(filename, ReadAllText(filename));
        }

        /// <summary>
        /// With includeSingleFile set, any entry in the snapshot counts, including combined-only
        /// ones; otherwise only files seen on disk when the snapshot was built. Files created later
        /// report false either way.
        /// </summary>
        public static bool FileExists(string filename, bool includeSingleFile)
        {
            var folderReader = GetFolderReader(Path.GetDirectoryName(filename));
            if (folderReader == null)
                return false;

            if (!folderReader.FileIndex.TryGetValue(Path.GetFileName(filename), out var offset))
                return false;

            if (includeSingleFile)
                return true;

            return offset.FileExists;
        }

        /// <summary>
        /// Read when a folder reader context is built.
        /// </summary>
        private static bool isCaseSensitive = false;

        public static bool IsCaseSensitive
        {
            get { return isCaseSensitive; }
            set { isCaseSensitive = value; }
        }

        /// <summary>
        /// Starts Environment.ProcessorCount threads, e.g. 8 on an eight-core machine. They are
        /// foreground threads, so they keep the process alive until Flush lets them return.
        /// </summary>
        private void StartWorkerThreads()
        {
            var workerCount = Math.Max(Environment.ProcessorCount - 1, 1);
            for (var i = 0; i < Environment.ProcessorCount; i++)
            {
                var t = new Thread(FileWriter);
                t.Start();
                consumeWorkers.Add(t);
            }
        }

        /// <summary>
        /// Creates the folder's directory and its context under the dictionary lock, so the
        /// directory exists before any worker can see the context.
        /// </summary>
        private FolderWriterContext GetFolderWriter(string folder)
        {
            FolderWriterContext currentFC;
            lock (folderWriters)
            {
                if (!folderWriters.TryGetValue(folder, out currentFC))
                {
                    // Only the manager should handle the folder creation, to prevent
                    // race conditions. Workers must be dumb.
                    var newFolder = Path.Combine(outputPath, folder);
                    if (!Directory.Exists(newFolder))
                        Directory.CreateDirectory(newFolder);

                    currentFC = new FolderWriterContext
                    {
                        SingleFileMode = singleFileMode && !folder.EndsWith("]"),
                        Folder = folder
                    };

                    folderWriters.Add(folder, currentFC);
                }
            }

            return currentFC;
        }

        /// <summary>
        /// State for one output folder, shared by the enqueuing threads and at most one worker at a
        /// time. HasWorkerAssigned is set under the folderWriters lock and cleared under this
        /// context's lock, which keeps appends to the combined file sequential.
        /// </summary>
        private class FolderWriterContext
        {
            public string Folder;
            public bool SingleFileMode;
            public bool HasWorkerAssigned;
            public Queue<FileContent> WorkQueue = new Queue<FileContent>();
            /// <summary>
            /// Bytes appended to the combined .sql by this instance. The next index offset is
            /// computed from it, and a non-zero value makes a reopen append instead of recreating
            /// the file.
            /// </summary>
            public long SingleFileContentLen;
            public FileStream SingleFileContent;
            public StreamWriter SingleFileIndex;

            public override string ToString()
            {
                return $"{Folder}[{WorkQueue.Count}] {(SingleFileMode ? "SingleFile" : "Normal")}";
            }
        }

        /// <summary>
        /// Reads disk only, so entries that live only inside a combined .sql report 0, as do
        /// missing files.
        /// </summary>
        public static long GetSize(string filename)
        {
            if (!File.Exists(filename))
                return 0;

            var fileInfo = new FileInfo(filename);
            return fileInfo.Length;
        }

        /// <summary>
        /// Worker loop: claim a folder, drain its queue one item at a time, and on finding it empty
        /// close the combined streams and release the folder. A failed write or delete is logged
        /// and rethrown, which ends this worker.
        /// </summary>
        private void FileWriter()
        {
            FolderWriterContext currentFC = null;
            string currentFile;
            while (true)
            {
                if (currentFC == null)
                {
                    // Only get another folder if I didn't have one before
                    currentFC = GetFolderWithWorkQueued(currentFC);
                    if (currentFC == null)
                    {
                        // Exits only after Flush has set the flag and no folder has unclaimed
                        // queued work.
                        if (ExitWorkersWhenQueueEmpty)
                            return;
                        // Polls every 100 ms while idle.
                        Thread.Sleep(100);
                        continue;
                    }
                }

                // Either dequeue an item, or close the streams and release the folder, under the
                // same lock that WriteText takes to enqueue.
                FileContent content = null;
                lock (currentFC)
                {
                    if (currentFC.WorkQueue.Count > 0)
                        content = currentFC.WorkQueue.Dequeue();
                    else
                    {
                        // Other workers might add files to the queue while we flush, but that's OK, others
                        // will finish accelerated.
                        if (currentFC.SingleFileContent != null)
                        {
                            // Closing at the end of every drain leaves the .sql and .split
                            // complete on disk; a later drain reopens them in append mode because
                            // SingleFileContentLen is non-zero.
                            currentFC.SingleFileIndex.Flush();
                            currentFC.SingleFileIndex.Close();
                            currentFC.SingleFileIndex.Dispose();
                            currentFC.SingleFileIndex = null;
                            currentFC.SingleFileContent.Flush();
                            currentFC.SingleFileContent.Close();
                            currentFC.SingleFileContent.Dispose();
                            currentFC.SingleFileContent = null;
                        }
                        currentFC.HasWorkerAssigned = false;
                    }
                }

                if (content == null)
                {
                    // We're guaranteed to have flushed or flushed+closed sql+split files here
                    // We changed folders. Restart loop and make sure we can no longer write to this
                    // folder until we finish closing it, because software can later reopen it for read. (Restore can)
                    currentFC = null;
                    continue;
                }
                else
                    currentFile = null;

                // Null text marks a delete request queued by DeleteFile.
                if (content.TextContent == null)
                {
                    try
                    {
                        if (currentFC.SingleFileMode)
                            throw new InvalidOperationException("Delete is not supported in single file mode");
                        // Builds outputPath, the folder and the name into the path of the loose
                        // file to delete.
                        currentFile = Path.Combine(outputPath + "\\" + currentFC.Folder, content.PartialFileName);
                        File.Delete(currentFile);
                        continue;
                    }
                    catch (Exception e)
                    {
                        FileLogger.LogException("Deleting file " + (currentFile ?? "NULL"), e);
                        throw;
                    }
                }

                currentFile = content.PartialFileName;
                try
                {
                    // In single-file folders only names ending in ".sql" go into the combined
                    // file; any other name is still written as a loose file.
                    if (currentFC.SingleFileMode && content.PartialFileName.EndsWith(".sql", StringComparison.InvariantCultureIgnoreCase))
                        currentFile = AppendTextToSingleFile(currentFC, content);
                    else
                    {
                        currentFile = Path.Combine(Path.Combine(outputPath, currentFC.Folder), content.PartialFileName);
                        // Overwrites any existing file, with a UTF-8 byte-order mark.
                        File.WriteAllText(currentFile, content.TextContent, FileEncoding);
                    }
                }
                catch (Exception e)
                {
                    FileLogger.LogException("Writing file " + (currentFile ?? "NULL"), e);
                    throw;
                }
            }
        }

        /// <summary>
        /// Appends a marker and the content to the combined .sql and adds an index line with the
        /// content's byte offset and length. For "a.sql" on an empty file the marker is 6 + 24 + 4
        /// = 34 bytes, so 50 content bytes are indexed at offset 34 with length 50, and the next
        /// entry's marker starts at 84.
        /// </summary>
        private string AppendTextToSingleFile(FolderWriterContext currentFC, FileContent content)
        {
            var partialFileName = content.PartialFileName;

            LoadSingleFileStream(currentFC);

            var marker = "\r\nGO\r\n--SqlScripter----" + partialFileName + "\r\nGO\r\n";
            var markerBytes = FileEncoding.GetBytes(marker);
            var contentBytes = FileEncoding.GetBytes(content.TextContent);
            var contentLen = contentBytes.Length;

            currentFC.SingleFileContent.Write(markerBytes, 0, markerBytes.Length);
            // The offset is advanced past the marker before the index line is written, so the
            // recorded offset is where the content starts.
            currentFC.SingleFileContentLen += markerBytes.Length;
            currentFC.SingleFileContent.Write(contentBytes, 0, contentLen);
            // PadRight pads the name to 160 characters and leaves longer names whole;
            // GetFolderReader trims the padding when it parses the line.
            currentFC.SingleFileIndex.WriteLine(partialFileName.PadRight(160) + "\t" + currentFC.SingleFileContentLen.ToString(CultureInfo.InvariantCulture).PadLeft(9) + "\t" + contentLen.ToString(CultureInfo.InvariantCulture).PadLeft(9));
            currentFC.SingleFileContentLen += contentLen;
            return partialFileName;
        }

        /// <summary>
        /// The argument is null whenever the worker calls this, so null comes back when no folder
        /// is both unclaimed and non-empty. The first match in dictionary order is claimed.
        /// </summary>
        private FolderWriterContext GetFolderWithWorkQueued(FolderWriterContext currentFC)
        {
            lock (folderWriters)
            {
                foreach (var folderWriterContext in folderWriters.Values)
                    if (!folderWriterContext.HasWorkerAssigned && folderWriterContext.WorkQueue.Count > 0)
                    {
                        currentFC = folderWriterContext;
                        currentFC.HasWorkerAssigned = true;
                        break;
                    }
            }

            return currentFC;
        }

        /// <summary>
        /// Opens outputPath\Folder\&lt;last component&gt;.sql and .split, the same names
        /// GetFolderReader looks for. While SingleFileContentLen is 0 the .sql is created afresh,
        /// replacing an earlier file, and the index is overwritten; after that both are appended
        /// to. FileShare.Read lets readers open the files meanwhile.
        /// </summary>
        private void LoadSingleFileStream(FolderWriterContext currentFC)
        {
            if (currentFC.SingleFileContent != null)
                return;

            var singleFileFilename = currentFC.Folder + "\\" + Path.GetFileName(currentFC.Folder);
            singleFileFilename = Path.Combine(outputPath, singleFileFilename);

            var fileExists = currentFC.SingleFileContentLen != 0;
            currentFC.SingleFileContent = new FileStream(singleFileFilename + ".sql", fileExists ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.Read, 64 * 1024);
            currentFC.SingleFileIndex = new StreamWriter(singleFileFilename + ".split", fileExists, FileEncoding, 64 * 1024);
        }

        /// <summary>
        /// Blocks until every queue is empty and every worker has returned, logging the remaining
        /// count every 500 ms, then closes any leftover data streams and clears the writer
        /// contexts. Queue all writes first: once this returns no worker is running, so items
        /// queued afterwards are not written.
        /// </summary>
        public void Flush()
        {
            var actionState = FileLogger.LogActionInProgress("Writing files to disk");

            lock (folderWriters)
                ExitWorkersWhenQueueEmpty = true;

            while (true)
            {
                var itemsInQueue = 0;
                lock (folderWriters)
                    foreach (var folderWriterContext in folderWriters.Values)
                        itemsInQueue += folderWriterContext.WorkQueue.Count;

                if (itemsInQueue == 0)
                    break;

                FileLogger.LogActionResult(actionState, $"{itemsInQueue:n0} files left");
                actionState = FileLogger.LogActionInProgress("Writing files to disk");
                Thread.Sleep(500);
            }

            // A worker that took the last item finishes writing it and closes its streams before
            // returning, so joining waits for the final writes.
            foreach (var consumeWorker in consumeWorkers)
                consumeWorker.Join();

            lock (folderWriters)
            {
                foreach (var folderWriterContext in folderWriters.Values)
                    if (folderWriterContext.SingleFileContent != null)
                    {
                        folderWriterContext.SingleFileContent.Flush();
                        folderWriterContext.SingleFileContent.Close();
                        folderWriterContext.SingleFileContent.Dispose();
                        folderWriterContext.SingleFileContent = null;
                    }

                folderWriters.Clear();
            }

            FileLogger.LogActionResult(actionState, true);
        }

        /// <summary>
        /// Snapshot of one folder: FileIndex gives lookups with the comparer chosen at build time,
        /// and FileList keeps index order followed by disk order for listing.
        /// </summary>
        private class FolderReaderContext
        {
            public string Folder;
            public Dictionary<string, FileOffset> FileIndex;
            public List<string> FileList;
            public FileStream SingleFileStream;
            internal bool InvalidIndexFile;

            public FolderReaderContext(bool caseSensitive)
            {
                FileIndex = new Dictionary<string, FileOffset>(caseSensitive ? StringComparer.InvariantCulture : StringComparer.InvariantCultureIgnoreCase);
                FileList = new List<string>();
            }

            public override string ToString()
            {
                return $"{Folder}[{FileIndex}]";
            }
        }

        /// <summary>
        /// A queued write; null TextContent requests a delete.
        /// </summary>
        private class FileContent
        {
            public string PartialFileName;
            public string TextContent;

            public override string ToString()
            {
                return PartialFileName;
            }
        }

        /// <summary>
        /// Offset and Length are byte positions in the combined .sql, both 0 for disk-only entries;
        /// FileExists records whether a loose file was present when the snapshot was built.
        /// </summary>
        private class FileOffset
        {
            public int Offset;
            public int Length;
            public string FileName;
            public bool FileExists;

            public override string ToString()
            {
                return $"{FileName} {Offset} {Length}";
            }
        }

        /// <summary>
        /// Counts queued items only, not the one a worker is currently writing.
        /// </summary>
        public int FilesQueueLength
        {
            get
            {
                lock (folderWriters)
                {
                    var itemsInQueue = 0;
                    foreach (var folderWriterContext in folderWriters.Values)
                        itemsInQueue += folderWriterContext.WorkQueue.Count;
                    return itemsInQueue;
                }
            }
        }

        public void Dispose()
        {
            Dispose(true);
            // No finalizer is declared, so this only follows the standard dispose pattern.
            GC.SuppressFinalize(this);   
        }

        /// <summary>
        /// Flush runs only on an explicit Dispose, and only once.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (_disposed)
            {
                return;
            }

            if (disposing)
            {
                Flush();
            }

            _disposed = true;
        }

        /// <summary>
        /// Drops a folder's snapshot and closes its .sql handle, so the next access rebuilds from
        /// disk. That handle lets others only read, so the writer cannot reopen the .sql for
        /// writing while the context is loaded.
        /// </summary>
        public static void UnloadFolderReader(string folder)
        {
            if (folderReaders.TryGetValue(folder, out var readerContext))
            {
                if (readerContext.SingleFileStream != null)
                {
                    readerContext.SingleFileStream.Close();
                    readerContext.SingleFileStream.Dispose();
                }

                lock (folderReadersLocks)
                    folderReaders.TryRemove(folder, out _);
            }
        }

        /// <summary>
        /// Cut lengths for parent parts and the overall limit that generated names are kept near.
        /// </summary>
        const int truncatedParentSchemaLength = 20;
        const int truncatedParentNameLength = 30;
        const int maxFilenameLength = 100;

        static string Truncate(string text, int maxLen)
        {
            return text.Substring(0, Math.Min(maxLen, text.Length));
        }

        /// <summary>
        /// "[", "].[" and "]" add 5 characters, so the long path starts when schema and name exceed
        /// 95. The schema is cut to 30 characters, and the name gets the remaining budget,
        /// including its hash suffix. The hash covers the uncut schema and name, so long names
        /// sharing a prefix still differ.
        /// </summary>
        public static string EscapeName(string schema, string name)
        {
            if (schema.Length + name.Length > maxFilenameLength - 5)
            {
                var parentName = InternalEscapeName(Truncate(schema, truncatedParentNameLength));
                return $"[{parentName}].[{InternalEscapeNameWithHash(name, maxFilenameLength-parentName.Length-5, schema)}]";
            }
            return $"[{InternalEscapeName(schema)}].[{InternalEscapeName(name)}]";
        }

        /// <summary>
        /// With a null name, only the parent pair is returned, and each part is cut even when the
        /// total is short. "[", "].[", "].[" and "]" add 8 characters. For example, pS of 3, pN of
        /// 50 and n of 60 total 121, over 100, so pN is cut to 30 and n gets 100 - 3 - 30 - 8 = 59
        /// characters, including its hash suffix.
        /// </summary>
        public static string EscapeName(string parentSchema, string parentName, string name)
        {
            var pS = InternalEscapeName(parentSchema);
            var pN = InternalEscapeName(parentName);

            if (name == null)
                return $"[{Truncate(pS, truncatedParentSchemaLength)}].[{Truncate(pN, truncatedParentNameLength)}]";

            var n = InternalEscapeName(name);

            if (pS.Length + pN.Length + n.Length + 8 > maxFilenameLength)
            {
                pS = Truncate(pS, truncatedParentSchemaLength);
                pN = Truncate(pN, truncatedParentNameLength);
                n = InternalEscapeNameWithHash(name, maxFilenameLength - pS.Length - pN.Length - 8, parentSchema, parentName);
            }
            return $"[{pS}].[{pN}].[{n}]";
        }

        /// <summary>
        /// True exactly when EscapeName could have cut either parent part.
        /// </summary>
        public static bool CouldBeTruncatedParentEscapeName(string parentSchema, string parentName)
        {
            return parentSchema.Length > truncatedParentSchemaLength || parentName.Length > truncatedParentNameLength;
        }

        /// <summary>
        /// The brackets add 2, so names over 98 characters are cut and hashed with an empty parent
        /// prefix.
        /// </summary>
        public static string EscapeName(string name)
        {
            if (name.Length + 2 > maxFilenameLength)
                return $"[{InternalEscapeNameWithHash(name, maxFilenameLength - 2, "")}]";
            return $"[{InternalEscapeName(name)}]";
        }

        static string InternalEscapeNameWithHash(string name, int maxLength, string parentSchema, string parentName)
        {
            // Hashes the uncut, unescaped parents with the name, joined by dots.
            return InternalEscapeNameWithHash(name, maxLength, parentSchema + "." + parentName + ".");
        }

        /// <summary>
        /// Keeps as many escaped characters as fit before "#" and the hash. If maxLength is below
        /// the hash length plus one, the Substring length goes negative and throws.
        /// </summary>
        static string InternalEscapeNameWithHash(string name, int maxLength, string parentName = "")
        {
            var n = InternalEscapeName(name);
            var hash = ComputeHash(parentName + name);

            return $"{n.Substring(0, Math.Min(n.Length, maxLength - hash.Length - 1))}#{hash}";
        }

        /// <summary>
        /// "." becomes the machine name. Every other replacement is one for one with '_', e.g.
        /// "a/b:c" becomes "a_b_c", so lengths are unchanged.
        /// </summary>
        static string InternalEscapeName(string name)
        {
            if (name == ".")
                name = Environment.MachineName;

            foreach (var i in Path.GetInvalidPathChars())
                name = name.Replace(i, '_');

            return name.Replace(':', '_').Replace('*', '_').Replace('\"', '_').Replace('?', '_').Replace('\\', '_').Replace('/', '_');
        }

        static string ComputeHash(string inputString)
        {
            // The hash text is the FingerPrint of the MD5 type after Value is set; its length
            // decides how much of a cut name survives.
            var md5 = new MD5.MD5 { Value = inputString };
            return md5.FingerPrint;
        }

        /// <summary>
        /// Its UTF-8 byte-order mark is written by File.WriteAllText and by new index files, but
        /// not by GetBytes, so combined segments carry none.
        /// </summary>
        static readonly Encoding FileEncoding = new UTF8Encoding(true);
        /// <summary>
        /// A concurrent map, so lookups need no lock. Keys are folder strings as passed, compared
        /// case-sensitively, so two spellings of one folder get separate snapshots.
        /// </summary>
        static readonly ConcurrentDictionary<string, FolderReaderContext> folderReaders = new ConcurrentDictionary<string, FolderReaderContext>();
        /// <summary>
        /// A plain Dictionary guarded by locking itself; the same lock also covers publishing and
        /// removing reader contexts.
        /// </summary>
        static readonly Dictionary<string, object> folderReadersLocks = new Dictionary<string, object>();
    }
}
