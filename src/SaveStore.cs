/*
 * Keeps one RunSave as indented JSON in a RunSaves folder under the BepInEx config path, and
 * copies the replaced file to save.prev.json first. Write serializes on the caller's thread,
 * caches the object and hands the JSON to a single background writer task. Read serves that cache
 * while a write is pending or while the file's timestamp is unchanged, and otherwise parses the
 * file. Delete drops pending JSON and moves the current file into the backup.
 */
using System;
using System.IO;
using System.Text.Json;

namespace RunSaves
{
    internal static class SaveStore
    {
        private static string Dir => Path.Combine(BepInEx.Paths.ConfigPath, "RunSaves");
        private static string FilePath => Path.Combine(Dir, "save.json");
        private static string PrevPath => Path.Combine(Dir, "save.prev.json");
        internal static bool Exists => File.Exists(FilePath);

        private static readonly JsonSerializerOptions Options = new JsonSerializerOptions
        {
            WriteIndented = true
        };

        /// <summary>
        /// A cachedStamp of DateTime.MaxValue marks cached as newer than anything on disk.
        /// Otherwise it holds the file's last-write time from when cached was parsed.
        /// </summary>
        private static RunSave cached;
        private static DateTime cachedStamp;

        private static readonly object writeLock = new object();
        private static string pendingJson;
        private static bool writerRunning;

        /// <summary>
        /// Several calls made while a disk write is in progress coalesce, because each call only
        /// replaces pendingJson. With three saves during one write, only the last is written next.
        /// </summary>
        internal static void Write(RunSave save)
        {
            string json = JsonSerializer.Serialize(save, Options);
            cached = save;
            cachedStamp = DateTime.MaxValue;
            lock (writeLock)
            {
                pendingJson = json;
                if (writerRunning) return;
                writerRunning = true;
            }
            // The writerRunning flag is set under the lock before the task starts, so at most one
            // WriterLoop runs at a time.
            System.Threading.Tasks.Task.Run(WriterLoop);
        }

        /// <summary>
        /// The empty-queue check and the clearing of writerRunning happen in one lock. A Write that
        /// comes later therefore either sees the flag still set, and its JSON is taken on the next
        /// pass, or sees it cleared and starts a new task.
        /// </summary>
        private static void WriterLoop()
        {
            while (true)
            {
                string json;
                lock (writeLock)
                {
                    json = pendingJson;
                    pendingJson = null;
                    if (json == null)
                    {
                        writerRunning = false;
                        return;
                    }
                }
                try
                {
                    Directory.CreateDirectory(Dir);
                    // The JSON goes to a .tmp file first, so a failed write leaves save.json as it
                    // was.
                    string temp = FilePath + ".tmp";
                    File.WriteAllText(temp, json);
                    if (File.Exists(FilePath)) File.Copy(FilePath, PrevPath, true);
                    File.Copy(temp, FilePath, true);
                    File.Delete(temp);
                }
                catch (Exception e)
                {
                    Plugin.Log.LogError($"Writing the save failed: {e.Message}");
                }
            }
        }

        /// <summary>
        /// Returns null on a missing file or on any read or parse error, and logs the error. The
        /// file is parsed again only when its last-write time differs from the one recorded at the
        /// last parse.
        /// </summary>
        internal static RunSave Read()
        {
            try
            {
                // A write still pending is returned before looking at the file, which the writer
                // may not have made yet.
                if (cached != null && cachedStamp == DateTime.MaxValue) return cached;
                if (!File.Exists(FilePath)) { cached = null; return null; }
                var stamp = File.GetLastWriteTimeUtc(FilePath);
                if (cached != null && stamp == cachedStamp)
                    return cached;
                cached = JsonSerializer.Deserialize<RunSave>(File.ReadAllText(FilePath));
                cachedStamp = stamp;
                return cached;
            }
            catch (Exception e)
            {
                Plugin.Log.LogError($"Couldn't read the saved run: {e.Message}");
                return null;
            }
        }

        /// <summary>
        /// Clearing pendingJson first stops a queued write from recreating the file after deletion.
        /// The current file is copied to save.prev.json before it is removed, and cached is cleared
        /// only if these file operations succeed.
        /// </summary>
        internal static void Delete()
        {
            lock (writeLock) pendingJson = null;
            try
            {
                if (File.Exists(FilePath))
                {
                    File.Copy(FilePath, PrevPath, true);
                    File.Delete(FilePath);
                }
                cached = null;
            }
            catch (Exception e)
            {
                Plugin.Log.LogError($"Couldn't delete the saved run: {e.Message}");
            }
        }
    }
}
