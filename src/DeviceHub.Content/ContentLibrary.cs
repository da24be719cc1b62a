/*
 * Tracks the files below a shared folder whose extension has a known MIME type and serves them as
 * browsable items by category. Entries are keyed by a hash of the full file path. They are loaded
 * from a tab-separated data file at construction and rewritten whole by Save after each change.
 * PrepareSync rescans the folder, marking new or changed files NotSynced and vanished ones
 * deleted; callers then list items by state, set states, and purge deleted ones with
 * DeleteItemsPermanently. Browse builds virtual container paths from each entry's folder or month.
 * One lock guards the table and the file.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using DeviceHub.Cloud;
using DeviceHub.Common;

namespace DeviceHub.Content
{
    // The local library: the files below the shared folder whose type is known, kept with their sync states
    // in a data file beside the settings.
    public class ContentLibrary : IContentProvider
    {
        /// <summary>
        /// One tracked file; deleted entries stay in the table, hidden from browsing and lookup,
        /// until they are removed permanently.
        /// </summary>
        private class Entry
        {
            public string ID;
            public ContentCategory Category;
            public int State;
            public bool Deleted;
            public long Size;
            /// <summary>
            /// UTC last write time; together with Size it detects changes, and it also serves as
            /// the taken time.
            /// </summary>
            public DateTime Modified;
            public DateTime Imported;
            public string FilePath;
        }

        private readonly object objLock = new object();
        private readonly string sharedFolder;
        private readonly string dataPath = Path.Combine(AppSetting.Folder, "library.txt");
        private readonly Dictionary<string, Entry> entries = new Dictionary<string, Entry>();

        public ContentLibrary(string sharedFolder)
        {
            // Stored as a full path so that the paths from Directory.EnumerateFiles, and the IDs
            // hashed from them, do not depend on how the folder was given; null or empty means no
            // shared folder.
            this.sharedFolder = string.IsNullOrEmpty(sharedFolder) ? null : Path.GetFullPath(sharedFolder);

            if (File.Exists(this.dataPath))
            {
                // Each line holds ID, category number, state, deleted flag, size, modified ticks,
                // import ticks and path, separated by tabs in the order Save writes them; ticks
                // are read back as UTC.
                foreach (string line in File.ReadAllLines(this.dataPath))
                {
                    string[] fields = line.Split('\t');
                    this.entries[fields[0]] = new Entry
                    {
                        ID = fields[0],
                        Category = (ContentCategory)int.Parse(fields[1]),
                        State = int.Parse(fields[2]),
                        Deleted = fields[3] == "1",
                        Size = long.Parse(fields[4]),
                        Modified = new DateTime(long.Parse(fields[5]), DateTimeKind.Utc),
                        Imported = new DateTime(long.Parse(fields[6]), DateTimeKind.Utc),
                        FilePath = fields[7]
                    };
                }
            }
        }

        // Rescans the shared folder: a new or changed file is NotSynced, a file that is gone is deleted.
        public void PrepareSync(CancellationToken ct)
        {
            lock (this.objLock)
            {
                HashSet<string> present = new HashSet<string>();
                foreach (string file in Directory.EnumerateFiles(this.sharedFolder, "*", SearchOption.AllDirectories))
                {
                    // Cancelling throws before Save, so the data file keeps its earlier contents
                    // while the changes already made in memory remain.
                    ct.ThrowIfCancellationRequested();

                    // Files whose extension has no known type are skipped, so they count as absent
                    // when entries are marked deleted below.
                    string mimetype = ContentTypeHelper.Instance().GetType(Path.GetExtension(file));
                    if (mimetype == null)
                    {
                        continue;
                    }

                    FileInfo info = new FileInfo(file);
                    // The ID is the lowercase hex MD5 of the full path, so renaming or moving a
                    // file creates a new entry and marks the old one deleted.
                    string id = Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(file))).ToLowerInvariant();
                    present.Add(id);

                    Entry entry;
                    // A new path, or a deleted entry whose file has reappeared, gets a fresh entry
                    // with a new import time; an unchanged size and write time leave the entry and
                    // its state untouched.
                    if (!this.entries.TryGetValue(id, out entry) || entry.Deleted)
                    {
                        entry = new Entry { ID = id, Category = GetCategory(mimetype), Imported = DateTime.UtcNow, FilePath = file };
                        this.entries[id] = entry;
                    }
                    else if (entry.Size == info.Length && entry.Modified == info.LastWriteTimeUtc)
                    {
                        continue;
                    }

                    entry.Size = info.Length;
                    entry.Modified = info.LastWriteTimeUtc;
                    entry.State = (int)SyncState.NotSynced;
                }

                // Any entry not seen during this scan is marked deleted.
                foreach (Entry entry in this.entries.Values.Where(e => !present.Contains(e.ID)))
                {
                    entry.Deleted = true;
                }

                Save();
            }
        }

        public List<string> ListDeletedItems(ContentCategory category)
        {
            lock (this.objLock)
            {
                return this.entries.Values.Where(e => e.Deleted && e.Category == category).Select(e => e.ID).ToList();
            }
        }

        public List<string> ListItemsBySyncState(ContentCategory category, int state)
        {
            lock (this.objLock)
            {
                return Present(category).Where(e => e.State == state).Select(e => e.ID).ToList();
            }
        }

        public void DeleteItemsPermanently(ContentCategory category, IEnumerable<string> ids)
        {
            lock (this.objLock)
            {
                // The category is not checked, and IDs that are not in the table are ignored.
                foreach (string id in ids)
                {
                    this.entries.Remove(id);
                }

                Save();
            }
        }

        public void SetItemsSyncState(ContentCategory category, IEnumerable<string> ids, int state)
        {
            lock (this.objLock)
            {
                foreach (string id in ids)
                {
                    // Each ID must be in the table, or the indexer throws KeyNotFoundException
                    // before Save runs.
                    this.entries[id].State = state;
                }

                Save();
            }
        }

        public ContentResultSet Browse(ContentCategory category, string path, int start, int count)
        {
            lock (this.objLock)
            {
                return Browse(Present(category), category, path, start, count);
            }
        }

        public ContentProperties GetProperties(ContentCategory category, string id)
        {
            Entry entry = Find(category, id);

            ContentProperties prop = new ContentProperties();
            prop["id"] = entry.ID;
            // Title is the file name without its extension, and folder is the name of the file's
            // immediate parent directory.
            prop["title"] = Path.GetFileNameWithoutExtension(entry.FilePath);
            prop["mimetype"] = ContentTypeHelper.Instance().GetType(Path.GetExtension(entry.FilePath));
            prop["size"] = entry.Size.ToString(CultureInfo.InvariantCulture);
            prop["folder"] = GetFolder(entry);
            // Times are local text in the same layout CloudContentProvider.GetProperties produces,
            // which ContentServer turns back into UTC.
            prop["modified_datetime"] = ToLocalText(entry.Modified);
            prop["import_datetime"] = ToLocalText(entry.Imported);
            if (category == ContentCategory.Photo || category == ContentCategory.Video)
            {
                // No separate taken time is kept, so photos and videos report their modification
                // time.
                prop["taken_datetime"] = ToLocalText(entry.Modified);
            }

            return prop;
        }

        public byte[] GetThumbnail(ContentCategory category, string id, int sizeKind)
        {
            return ThumbnailRenderer.Render(Find(category, id).FilePath, sizeKind);
        }

        public string GetThumbnailUrl(ContentCategory category, string id, int sizeKind)
        {
            // For local items the thumbnail URL is the file path itself.
            return Find(category, id).FilePath;
        }

        public string GetContentUrl(ContentCategory category, string id)
        {
            // Content can only be reached when the library was built with a shared folder.
            if (this.sharedFolder == null)
            {
                throw new SharedFolderEmptyException();
            }

            return Find(category, id).FilePath;
        }

        private ContentResultSet Browse(List<Entry> present, ContentCategory category, string path, int start, int count)
        {
            // Music always has "/all/" and "/playlist/", and photos always have "/album/" and
            // "/date/", even when they are empty; videos and documents get containers only from
            // their items.
            string[] fixedContainers = category == ContentCategory.Music ? new[] { "/all/", "/playlist/" }
                : category == ContentCategory.Photo ? new[] { "/album/", "/date/" } : new string[0];

            ContentResultSet rs = new ContentResultSet();
            // Candidates are the fixed containers plus every path of every present entry, with
            // duplicates removed, in ordinal order.
            foreach (string id in fixedContainers.Concat(present.SelectMany(GetPaths)).Distinct().OrderBy(p => p, StringComparer.Ordinal))
            {
                // Keeps only direct children of path: for "/", the candidate "/album/" qualifies
                // because its next "/" after index 1 is its last character, while "/album/Trip/"
                // does not; for "/album/", "/album/Trip/" does qualify.
                if (id.Length > path.Length && id.StartsWith(path, StringComparison.Ordinal) && id.IndexOf('/', path.Length) == id.Length - 1)
                {
                    // Counts for each child come from a recursive Browse with count 0, which
                    // returns no items.
                    ContentResultSet sub = Browse(present, category, id, 0, 0);
                    rs.Containers.Add(new ContentContainer { ID = id, TotalItemCount = sub.TotalItemCount, TotalContainerCount = sub.TotalContainerCount });
                }
            }

            rs.TotalContainerCount = rs.Containers.Count;
            // Counts each entry once if any of its paths lies at or below path, so a photo listed
            // under both an album and a month counts once at "/".
            rs.TotalItemCount = present.Count(e => GetPaths(e).Any(p => p.StartsWith(path, StringComparison.Ordinal)));
            // Only entries listed directly at path become items, paged by start and count in
            // file-path order; containers are never paged.
            rs.Items = present.Where(e => GetPaths(e).Contains(path)).Skip(start).Take(count).Select(ToItem).ToList();
            return rs;
        }

        // The containers that list the entry's item directly.
        private string[] GetPaths(Entry entry)
        {
            switch (entry.Category)
            {
                case ContentCategory.Music:
                    return new[] { "/all/" };
                case ContentCategory.Video:
                    return new[] { "/" };
                case ContentCategory.Photo:
                    // A photo appears under its folder's album and under its UTC month, taken from
                    // the first seven characters of the UTC text.
                    return new[] { "/album/" + GetFolder(entry) + "/", "/date/" + ContentHelper.DateTimeToUTC(entry.Modified).Substring(0, 7) + "/" };
                default:
                    // Documents are grouped by folder name, so documents in different folders with
                    // the same name share one container.
                    return new[] { "/" + GetFolder(entry) + "/" };
            }
        }

        private ContentItem ToItem(Entry entry)
        {
            // Items carry local times, unlike the UTC values stored in entries.
            DateTime modified = entry.Modified.ToLocalTime();
            DateTime imported = entry.Imported.ToLocalTime();

            ContentItem item;
            switch (entry.Category)
            {
                case ContentCategory.Music:
                    item = new MusicItem { ImportTime = imported };
                    break;
                case ContentCategory.Video:
                    item = new VideoItem { TakenTime = modified, ImportTime = imported };
                    break;
                case ContentCategory.Photo:
                    item = new PhotoItem { TakenTime = modified, ImportTime = imported };
                    break;
                default:
                    item = new ContentItem();
                    break;
            }

            item.ID = entry.ID;
            // Documents report an empty MIME type, while other categories look it up from the
            // extension.
            item.Mimetype = entry.Category == ContentCategory.Document ? "" : ContentTypeHelper.Instance().GetType(Path.GetExtension(entry.FilePath));
            item.Modified = modified;
            return item;
        }

        private Entry Find(ContentCategory category, string id)
        {
            lock (this.objLock)
            {
                Entry entry;
                // An unknown, deleted or other-category ID throws FileNotFoundException, which
                // every per-item call passes on.
                if (!this.entries.TryGetValue(id, out entry) || entry.Deleted || entry.Category != category)
                {
                    throw new FileNotFoundException("No such item", id);
                }

                return entry;
            }
        }

        private List<Entry> Present(ContentCategory category)
        {
            // Callers hold the lock; ordering by path gives Browse a stable order for paging.
            return this.entries.Values.Where(e => !e.Deleted && e.Category == category).OrderBy(e => e.FilePath, StringComparer.Ordinal).ToList();
        }

        private void Save()
        {
            Directory.CreateDirectory(AppSetting.Folder);
            // Rewrites every entry, deleted ones included, in the layout the constructor reads;
            // callers hold the lock.
            File.WriteAllLines(this.dataPath, this.entries.Values.Select(e => string.Join("\t", e.ID, (int)e.Category, e.State,
                e.Deleted ? 1 : 0, e.Size, e.Modified.Ticks, e.Imported.Ticks, e.FilePath)));
        }

        private static ContentCategory GetCategory(string mimetype)
        {
            // With the known types, audio/ gives Music, video/ gives Video, image/ gives Photo,
            // and text/ and application/ fall through to Document.
            if (mimetype.StartsWith("audio/"))
            {
                return ContentCategory.Music;
            }
            if (mimetype.StartsWith("video/"))
            {
                return ContentCategory.Video;
            }
            if (mimetype.StartsWith("image/"))
            {
                return ContentCategory.Photo;
            }

            return ContentCategory.Document;
        }

        private static string GetFolder(Entry entry)
        {
            // For a file at share/Trip/a.jpg this gives "Trip"; a file directly in the shared
            // folder gets the shared folder's own name.
            return Path.GetFileName(Path.GetDirectoryName(entry.FilePath));
        }

        private static string ToLocalText(DateTime utc)
        {
            return utc.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
        }
    }
}
