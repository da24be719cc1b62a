/*
 * Keeps a device's local content library in step with a cloud library service on a timer, then
 * checks what the cloud holds against the local copy. Start waits, arms a repeating timer and runs
 * one pass at once. Each pass gets a fresh cloud token, then calls PrepareSync, SyncMetadata,
 * SyncThumbnail, SyncData and Verify in that order on one cancellation token. The upload steps
 * read items from the library by sync state, send them in fixed-size JSON batches and move them to
 * the next state only after the server returns result 0. That state chain is NotSynced, then
 * MetadataSynced, then a thumbnail state. Verify browses both providers, normalizes the results,
 * and writes any mismatches to log files under local application data.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

using DeviceHub.Common;
using DeviceHub.Common.Diagnostics;
using DeviceHub.Content;


namespace DeviceHub.Cloud
{
    /// <summary>
    /// Runs as a server component: Start and Stop drive the timer and the cancellation source. One
    /// shared static flag keeps sync passes from overlapping.
    /// </summary>
    public class ContentSync : ServerBase
    {
        /// <summary>
        /// Base address handed to ContentProviderFactory for the remote provider in Verify. Uploads
        /// build their URLs from serverPath instead.
        /// </summary>
        public static string ServerURL = "http://dcfapi.example/dcfapi/v1/library";

        private static readonly string LogTag = "ContentSync";
        /// <summary>
        /// Both values are in milliseconds: 300000 ms is a five-minute timer period, and 30000 ms
        /// is the 30-second wait inside Start.
        /// </summary>
        private static readonly int SYNC_INTERVAL = 300000;
        private static readonly int FIRST_START_DELAY = 30000;

        /// <summary>
        /// Upper bounds on the IDs per request: 1000 deletions, 200 metadata updates, 50
        /// thumbnails. Thumbnail batches are smaller because each entry carries a whole base64
        /// image.
        /// </summary>
        private static readonly int DeletionBatchSize = 1000;
        private static readonly int MetadataBatchSize = 200;
        private static readonly int ThumbnailBatchSize = 50;

        /// <summary>
        /// Static, so every ContentSync instance shares it. Once one instance marks a pass as
        /// running, Sync returns early for all instances until the pass ends.
        /// </summary>
        private static bool isSyncing = false;
        private static readonly object objSyncLock = new object();

        /// <summary>
        /// Created only by Start and disposed by Stop. A non-null timer is how Start tells that the
        /// service is already running.
        /// </summary>
        private System.Timers.Timer timer;
        private ContentLibrary cl;
        private DeviceServer deviceServer;
        private string deviceID = string.Empty;
        /// <summary>
        /// Cloud token placed in every upload URL and passed to the remote provider. RefreshLPSUST
        /// rewrites it, and Sync stops a pass before it starts while it is null or empty.
        /// </summary>
        private string lpsust = string.Empty;
        /// <summary>
        /// One source per run. Stop cancels it, and Start swaps in a new one, because a cancelled
        /// source cannot be reset.
        /// </summary>
        private CancellationTokenSource cts = new CancellationTokenSource();

        /// <summary>
        /// Raised on a thread-pool thread every SYNC_INTERVAL. If the previous pass is still
        /// running, the IsSyncing check inside Sync drops this tick.
        /// </summary>
        private void timer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            Sync();
        }

        /// <summary>
        /// Reads and writes the static flag under objSyncLock. The check in Sync and the later set
        /// to true are separate locked calls, not one atomic step.
        /// </summary>
        private bool IsSyncing
        {
            get
            {
                lock (objSyncLock)
                {
                    return isSyncing;
                }
            }
            set
            {
                lock (objSyncLock)
                {
                    isSyncing = value;
                }
            }
        }


        /// <summary>
        /// Base of the metadata and thumbnail upload URLs, for example
        /// "{serverPath}/metadata/{category}?reset=..&amp;lpsust=..".
        /// </summary>
        public string serverPath = "http://dcfapi.example/dcfapi/v1";

        /// <summary>
        /// Stores the library and reads the local device ID once here. That ID goes into every
        /// upload body, so it will not change for the life of the instance.
        /// </summary>
        public ContentSync(ContentLibrary cl)
        {
            this.cl = cl;
            this.deviceServer = DeviceServer.Instance;

            this.deviceID = deviceServer.GetLocalDevice().Info.DeviceId;
        }

        /// <summary>
        /// Holds objSyncLock for the whole start-up, including the sleep. A concurrent Stop
        /// therefore waits until the timer exists. A second Start while the timer is set does
        /// nothing.
        /// </summary>
        public override void Start()
        {
            lock (objSyncLock)
            {
                if (this.timer == null)
                {
                    // After a Stop the old source stays cancelled, so without this swap every pass
                    // after a restart would throw OperationCanceledException at its first check.
                    if (cts.IsCancellationRequested)
                    {
                        cts = new CancellationTokenSource();
                    }

                    // Blocks the calling thread for 30 seconds before any sync is scheduled.
                    Thread.Sleep(FIRST_START_DELAY);

                    this.timer = new System.Timers.Timer(SYNC_INTERVAL);
                    this.timer.Elapsed += new System.Timers.ElapsedEventHandler(this.timer_Elapsed);
                    this.timer.Enabled = true;
                    this.timer.Start();

                    // The first pass runs now on a background thread instead of waiting for the
                    // first five-minute tick. Being a background thread, it does not keep the
                    // process alive.
                    new Thread(() => { this.Sync(); }) { IsBackground = true }.Start();
                }
            }
        }

        /// <summary>
        /// Timer teardown and cancellation happen under the lock. A pass that is already running
        /// stops at its next ThrowIfCancellationRequested, or when the HTTP wait handle is
        /// signalled.
        /// </summary>
        public override void Stop()
        {
            lock (objSyncLock)
            {
                if (this.timer != null)
                {
                    this.timer.Stop();
                    this.timer.Dispose();
                    this.timer = null;
                }

                if (!cts.IsCancellationRequested)
                {
                    cts.Cancel();
                }
            }

            // Clears the shared flag at once, without waiting for the running pass to unwind. The
            // finally block in Sync sets it to false again when that pass ends.
            if (this.IsSyncing)
            {
                this.IsSyncing = false;
            }
        }

        /// <summary>
        /// Runs one full pass. OperationCanceledException ends it silently. Any other exception
        /// from PrepareSync, SyncMetadata, SyncThumbnail or SyncData is logged, and Verify is then
        /// skipped for that pass. The shared flag is always cleared in finally.
        /// </summary>
        private void Sync()
        {
            if (this.IsSyncing)
            {
                return;
            }

            // refresh lpsust
            RefreshLPSUST();
            // No token means no request can be authorized, so the pass is abandoned before the
            // flag is set. The next timer tick tries again.
            if (string.IsNullOrEmpty(lpsust))
            {
                return;
            }

            // begin sync
            try
            {
                this.IsSyncing = true;

                // The order matters. Thumbnails are read from items already in MetadataSynced
                // state, so running SyncThumbnail before SyncMetadata would find nothing newly
                // marked.
                PrepareSync(cts.Token);
                SyncMetadata(cts.Token);
                SyncThumbnail(ThumbnailKind.Zero, cts.Token);
                SyncData(cts.Token);

                // Runs only when every upload step above returned without throwing.
                Verify(cts.Token);
            }
            catch (OperationCanceledException)
            {
                // Cancellation is expected after Stop, so it is not logged here. The finally block
                // still clears the flag.
                return;
            }
            catch (Exception ex)
            {
                Log(ex);
            }
            finally
            {
                this.IsSyncing = false;
            }
        }

        /// <summary>
        /// Logs around the library's own preparation step. It passes the token from the current cts
        /// field.
        /// </summary>
        private void PrepareSync(CancellationToken ct)
        {
            Log("Prepare sync started");
            cl.PrepareSync(cts.Token);
            Log("Prepare sync ended");
        }

        /// <summary>
        /// For each ContentCategory, sends pending deletions and NotSynced updates in paired
        /// batches. Each batch is then applied locally. Any server result other than 0 or 108
        /// throws, which ends the whole pass.
        /// </summary>
        private void SyncMetadata(CancellationToken ct)
        {
            // sync by category
            foreach (string cat in Enum.GetNames(typeof(ContentCategory)))
            {
                ct.ThrowIfCancellationRequested();
                ContentCategory category = ContentHelper.GetContentCategory(cat);

                // Read once per category, before any batch. The URL in UploadMetadata reads the
                // setting again on each call. So after the first successful batch clears it, later
                // batches send reset=0.
                bool isReset = GetResetFlag(category);

                // get deleted, updated ids
                List<string> deletedIDs = cl.ListDeletedItems(category);
                // Items come from the library still in NotSynced state. Once uploaded they move to
                // MetadataSynced, which is where SyncThumbnail picks them up.
                List<string> updateIDs = cl.ListItemsBySyncState(category, (int)SyncState.NotSynced);

                Log(category, "Current metadata <{0}> to be deleted, <{1}> to be updated", deletedIDs.Count, updateIDs.Count);
                // Example: 2500 deletions give ceil(2500/1000) = 3 batches, and 450 updates give
                // ceil(450/200) = 3. With 100 updates instead there is 1 update batch. The loop
                // then runs 3 times, and the last two send deletions only.
                int deleteBatchCount = (int)Math.Ceiling((double)deletedIDs.Count / DeletionBatchSize);
                int updateBatchCount = (int)Math.Ceiling((double)updateIDs.Count / MetadataBatchSize);

                // upload metadata by batch
                for (int i = 0; i < Math.Max(deleteBatchCount, updateBatchCount); i++)
                {
                    // Checked per batch, so a Stop never interrupts the local delete and state
                    // update that follow a successful upload.
                    ct.ThrowIfCancellationRequested();

                    List<string> subDeletedIDs = new List<string>();
                    List<string> subUpdateIDs = new List<string>();
                    // A list past its last batch stays empty. A request can therefore carry only
                    // deletions or only updates.
                    if (deleteBatchCount > i)
                    {
                        // The count shrinks on the last batch. With 2500 IDs, batch 2 is
                        // GetRange(2000, Min(1000, 500)), which is 500 IDs.
                        subDeletedIDs = deletedIDs.GetRange(i * DeletionBatchSize, Math.Min(DeletionBatchSize, deletedIDs.Count - i * DeletionBatchSize));
                    }
                    if (updateBatchCount > i)
                    {
                        subUpdateIDs = updateIDs.GetRange(i * MetadataBatchSize, Math.Min(MetadataBatchSize, updateIDs.Count - i * MetadataBatchSize));
                    }

                    bool uploadSucceed = false;
                    JsonResult result = new JsonResult();
                    // Loops until result 0. On 108 it refreshes the token and posts the same batch
                    // again, with no retry limit. Any other result, or an exception, is logged,
                    // the token is refreshed and the exception is rethrown.
                    while (!uploadSucceed || result.Result == 108)
                    {
                        try
                        {
                            result = UploadMetadata(this.deviceID, category, subDeletedIDs, subUpdateIDs, ct);
                            if (result.Result == 0)
                            {
                                // Clearing the flag after the first accepted batch means only that
                                // batch asks the server for a reset.
                                if (isReset)
                                {
                                    SetResetFlag(category, false);
                                }

                                uploadSucceed = true;

                                Log(category, "Current metadata upload index: <{0}>, Deletes: <{1}>, Updates: <{2}>",
                                    i, deletedIDs.Count, subUpdateIDs.Count);
                            }
                            else if (result.Result == 108)
                            {
                                // Refreshing updates lpsust, so the retry builds its URL with the
                                // new token.
                                RefreshLPSUST();
                                Log(category, "Current token timeout in metadata sync");
                            }
                            else
                            {
                                Log(category, result.ToString());
                                // Thrown inside the try so the general catch below also refreshes
                                // the token before the error leaves the method.
                                throw new InvalidOperationException(result.ToString());
                            }
                        }
                        catch (OperationCanceledException oce)
                        {
                            Log(oce);
                            throw;
                        }
                        catch (Exception e)
                        {
                            // The token is refreshed before rethrowing, so the next pass does not
                            // start with one the server may have rejected.
                            Log(e);
                            RefreshLPSUST();
                            throw;
                        }
                    }

                    ct.ThrowIfCancellationRequested();

                    // Local deletion and state changes happen only after the server accepted this
                    // batch. A failed upload leaves the items pending, and a later pass sends them
                    // again.
                    cl.DeleteItemsPermanently(category, subDeletedIDs);
                    Log(category, "Delete metadata <{0}> items on local", subDeletedIDs.Count);

                    ct.ThrowIfCancellationRequested();
                    // mark items metadata synced
                    cl.SetItemsSyncState(category, subUpdateIDs, (int)SyncState.MetadataSynced);
                    Log(category, "Update metadata <{0}> items on local with state <{1}>", subUpdateIDs.Count, SyncState.MetadataSynced);
                }
            }
        }

        /// <summary>
        /// Uploads one thumbnail size for every category except Document, for items in
        /// MetadataSynced state. It batches 50 at a time and retries in the same way as
        /// SyncMetadata. Each batch then moves to the sync state that matches the size.
        /// </summary>
        private void SyncThumbnail(ThumbnailKind sizeKind, CancellationToken ct)
        {
            // thumbnial only for Music, Video, Photo
            foreach (string cat in Enum.GetNames(typeof(ContentCategory)))
            {
                ct.ThrowIfCancellationRequested();
                ContentCategory category = (ContentCategory)Enum.Parse(typeof(ContentCategory), cat);
                // Document items never get a thumbnail upload, so their sync state stays at
                // MetadataSynced.
                if (category == ContentCategory.Document)
                {
                    continue;
                }

                // Only items that reached MetadataSynced in this or an earlier pass are picked up.
                // Items that already reached a thumbnail state are not listed again.
                List<string> updateIDs = cl.ListItemsBySyncState(category, (int)SyncState.MetadataSynced);
                int thumbnailBatchCount = (int)Math.Ceiling((double)updateIDs.Count / ThumbnailBatchSize);
                Log(category, "Current thumbnail <{0}> to be updated", updateIDs.Count);

                for (int i = 0; i < thumbnailBatchCount; i++)
                {
                    ct.ThrowIfCancellationRequested();

                    // Example: 120 items make 3 batches of 50, 50 and 20. The last is
                    // GetRange(100, Min(50, 20)).
                    List<string> subUpdateIDs = updateIDs.GetRange(i * ThumbnailBatchSize, Math.Min(ThumbnailBatchSize, updateIDs.Count - i * ThumbnailBatchSize));

                    bool uploadSucceed = false;
                    JsonResult result = new JsonResult();
                    // Same rule as the metadata loop: 0 ends it, 108 refreshes the token and
                    // retries, and anything else is rethrown and ends the pass.
                    while (!uploadSucceed || result.Result == 108)
                    {
                        try
                        {
                            result = UploadThumbnail(this.deviceID, category, subUpdateIDs, (int)sizeKind, ct);
                            if (result.Result == 0)
                            {
                                uploadSucceed = true;

                                Log(category, "Current metadata thumbnail index: <{0}>, Updates: <{1}>", i, subUpdateIDs.Count);
                            }
                            else if (result.Result == 108)
                            {
                                Log(category, "Current token timeout in thumbnail sync");
                                RefreshLPSUST();
                            }
                            else
                            {
                                Log(category, result.ToString());
                                throw new InvalidOperationException(result.ToString());
                            }
                        }
                        catch (OperationCanceledException oce)
                        {
                            Log(oce);
                            throw;
                        }
                        catch (Exception e)
                        {
                            Log(e);
                            RefreshLPSUST();
                            throw;
                        }
                    }

                    ct.ThrowIfCancellationRequested();
                    // mark items thumbnail synced
                    SyncState state = this.ThumbnailKindToSyncState(sizeKind);
                    cl.SetItemsSyncState(category, subUpdateIDs, (int)state);
                    Log(category, "Update thumbnail <{0}> items on local with state <{1}>", subUpdateIDs.Count, state);
                }
            }
        }

        /// <summary>
        /// Only writes a log line. No item data is sent in this step.
        /// </summary>
        private void SyncData(CancellationToken ct)
        {
            Log("Item data synced");
        }

        /// <summary>
        /// Builds a single request with one actions array. Delete entries for each deleted ID come
        /// first, then add_or_update entries that copy every property of the item. It posts the
        /// request and parses the response into a JsonResult.
        /// </summary>
        private JsonResult UploadMetadata(
            string deviceID,
            ContentCategory category,
            IEnumerable<string> deletedIDs,
            IEnumerable<string> updateIDs,
            CancellationToken ct)
        {
            ct.ThrowIfCancellationRequested();
            // url
            string catAPI = ContentHelper.ContentCategoryToString(category);
            // reset is 1 when the stored flag is missing or "1", otherwise 0. The token goes in as
            // a query parameter.
            string url = string.Format("{0}/metadata/{1}?reset={2}&lpsust={3}",
                this.serverPath, catAPI, GetResetFlag(category) ? 1 : 0, lpsust);

            // json body
            JsonObject jobj = new JsonObject();

            jobj["device_id"] = new JsonValue(deviceID);

            JsonArray actionArray = new JsonArray();
            // deleted ids
            foreach (string deletedID in deletedIDs)
            {
                JsonObject jobjDeletedID = new JsonObject();
                jobjDeletedID["op"] = new JsonValue("delete");
                jobjDeletedID["id"] = new JsonValue(deletedID);

                actionArray.Add(jobjDeletedID);
            }

            // updated metadata
            foreach (string id in updateIDs)
            {
                JsonObject jobjUpdateMetadata = new JsonObject();
                jobjUpdateMetadata["op"] = new JsonValue("add_or_update");

                // Properties are read from the library at upload time, so the server gets the
                // values current now, not those from when the item was marked NotSynced.
                ContentProperties prop = cl.GetProperties(category, id);

                // convert value type of '_datetime' keys to string
                foreach (string key in prop.Keys)
                {
                    string value = prop[key];
                    // Values under the datetime keys are parsed with Convert.ToDateTime and
                    // rewritten by ContentHelper.DateTimeToUTC. A value that does not parse throws
                    // and aborts this batch.
                    if (Constants.METADATA_DATETIME_KEYS.Contains(key))
                    {
                        value = ContentHelper.DateTimeToUTC(Convert.ToDateTime(prop[key]));
                    }

                    jobjUpdateMetadata[key] = new JsonValue(value);
                }

                actionArray.Add(jobjUpdateMetadata);
            }

            jobj["actions"] = actionArray;

            // http upload
            string res = DeviceHub.Common.Http.Post(url, jobj.ToString(), 900, null, ct.WaitHandle);
            // The cancellation wait handle is passed to the HTTP call so a Stop can interrupt a
            // request in progress.
            return JsonResult.Parse(res);
        }

        /// <summary>
        /// Sends one update action per ID. Each action holds the size kind, the item ID and the
        /// library's thumbnail bytes as base64. The whole batch goes in a single JSON post.
        /// </summary>
        private JsonResult UploadThumbnail(
            string deviceID,
            ContentCategory category,
            IEnumerable<string> ids,
            int sizeKind,
            CancellationToken ct)
        {
            ct.ThrowIfCancellationRequested();
            // url
            string catAPI = ContentHelper.ContentCategoryToString(category);
            string url = string.Format("{0}/thumbnail/{1}?lpsust={2}",
                this.serverPath, catAPI, lpsust);

            // json body
            JsonObject jobj = new JsonObject();

            jobj["device_id"] = new JsonValue(deviceID);

            JsonArray actionArray = new JsonArray();

            foreach (string id in ids)
            {
                JsonObject jobjThumbnail = new JsonObject();
                jobjThumbnail["op"] = new JsonValue("update");
                jobjThumbnail["size_kind"] = new JsonValue(sizeKind);
                jobjThumbnail["item_id"] = new JsonValue(id);
                // The bytes for every item in the batch are loaded and encoded in memory before
                // the post. This is why ThumbnailBatchSize is small.
                jobjThumbnail["thumbnail"] = new JsonValue(Convert.ToBase64String(cl.GetThumbnail(category, id, sizeKind)));
                actionArray.Add(jobjThumbnail);
            }

            jobj["actions"] = actionArray;

            // http upload
            string res = DeviceHub.Common.Http.Post(url, jobj.ToString(), 900, null, ct.WaitHandle);
            return JsonResult.Parse(res);
        }

        /// <summary>
        /// Reads the per-category setting "Cloud_&lt;enum name&gt;_Reset_Flag". A missing or empty
        /// value counts as set, so a category never synced before starts with reset=1.
        /// </summary>
        private bool GetResetFlag(ContentCategory category)
        {
            string flag = Common.AppSetting.Get(string.Format("Cloud_{0}_Reset_Flag", category.ToString()));
            return string.IsNullOrEmpty(flag) || flag == "1";
        }

        /// <summary>
        /// Stores "1" or "0". Only SyncMetadata calls this, to clear the flag after an accepted
        /// batch.
        /// </summary>
        private void SetResetFlag(ContentCategory category, bool value)
        {
            Common.AppSetting.Set(string.Format("Cloud_{0}_Reset_Flag", category.ToString()), value ? "1" : "0");
        }

        /// <summary>
        /// Asks the device server for a token for the cloud access realm. If that call throws, the
        /// error is swallowed and lpsust keeps its previous value.
        /// </summary>
        private void RefreshLPSUST()
        {
            Log("Getting token...");
            try
            {
                this.lpsust = this.deviceServer.GetCloudToken(DeviceHub.Common.Consts.CLOUD_ACCESS_REALM);
            }
            catch
            {

            }

            // Logs only whether a token is present, never the token itself.
            Log("Token received: {0}", !string.IsNullOrEmpty(this.lpsust));
        }

        /// <summary>
        /// Maps each thumbnail size to its matching sync state, for example One to Thumbnail1.
        /// </summary>
        private SyncState ThumbnailKindToSyncState(ThumbnailKind sizeKind)
        {
            switch (sizeKind)
            {
                case ThumbnailKind.Zero:
                    return SyncState.Thumbnail0;
                case ThumbnailKind.One:
                    return SyncState.Thumbnail1;
                case ThumbnailKind.Two:
                    return SyncState.Thumbnail2;
                case ThumbnailKind.Three:
                    return SyncState.Thumbnail3;
                default:
                    throw new NotSupportedException();
            }
        }

        #region Log
        /// <summary>
        /// Logs the innermost exception's message with the outer exception's stack trace. For a
        /// wrapped error this shows the root cause and where the outer exception was raised.
        /// </summary>
        private void Log(Exception e)
        {
            Exception inner = e;
            while (inner.InnerException != null)
            {
                inner = inner.InnerException;
            }

            string msg = "\r\t" + inner.Message + "\n" + e.StackTrace;
            Logger.E(LogTag, msg);
        }

        private void Log(string message)
        {
            message = "\r\t" + message;
            Logger.I(LogTag, message);
        }

        /// <summary>
        /// Prefixes messages with "&lt;&lt;Category&gt;&gt;" so log lines from the per-category
        /// loops can be told apart.
        /// </summary>
        private void Log(ContentCategory category, string message)
        {
            message = "\r\t<<" + category.ToString() + ">>" + message;
            Logger.I(LogTag, message);
        }

        private void Log(string format, params object[] args)
        {
            format = "\r\t" + format;
            Logger.I(LogTag, format, args);
        }

        private void Log(ContentCategory category, string format, params object[] args)
        {
            format = "\r\t<<" + category.ToString() + ">>" + format;
            Logger.I(LogTag, format, args);
        }

        /// <summary>
        /// Writes the expected (local) and actual (remote) strings to a pair of text files named
        /// from the category and path under a Cloud\Log folder in local application data. Any I/O
        /// error is swallowed. VerifyDetail passes an item ID in place of a path.
        /// </summary>
        private void Log(ContentCategory category, string path, string expected, string actual)
        {
            FileStream fsExpected = null;
            FileStream fsActual = null;

            try
            {
                string logPath = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"Evritra\Cloud\Log");
                if (!System.IO.Directory.Exists(logPath))
                {
                    System.IO.Directory.CreateDirectory(logPath);
                }

                // Removes every character that is not a letter, digit or underscore, so
                // "/album/trip/" becomes "albumtrip" and can be used in a file name.
                path = Regex.Replace(path, "[^\\w\\d]", "");
                string catString = ContentHelper.ContentCategoryToString(category);
                // OpenOrCreate opens an existing file without truncating it. ClearCloudLog
                // removing the folder at the start of Verify is what keeps each pass's files
                // separate.
                fsExpected = new FileStream(string.Format("{2}\\{0}_{1}Expected.txt", catString, path, logPath), FileMode.OpenOrCreate, FileAccess.ReadWrite);
                fsExpected.Write(System.Text.Encoding.UTF8.GetBytes(expected), 0, System.Text.Encoding.UTF8.GetBytes(expected).Length);
                fsExpected.Flush();

                fsActual = new FileStream(string.Format("{2}\\{0}_{1}Actual.txt", catString, path, logPath), FileMode.OpenOrCreate, FileAccess.ReadWrite);
                fsActual.Write(System.Text.Encoding.UTF8.GetBytes(actual), 0, System.Text.Encoding.UTF8.GetBytes(actual).Length);
                fsActual.Flush();
            }
            catch
            {

            }
            finally
            {
                if (fsExpected != null)
                {
                    fsExpected.Close();
                }

                if (fsActual != null)
                {
                    fsActual.Close();
                }
            }
        }

        /// <summary>
        /// Writes one exception record, with category, ID, innermost message and URL, to Log\Ex.
        /// The file name holds the time to the second, so records from the same second share a
        /// file.
        /// </summary>
        private void Log(ContentCategory category, string id, Exception e, string url)
        {
            FileStream fs = null;

            try
            {
                string logPath = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"Evritra\Cloud\Log\Ex");
                if (!System.IO.Directory.Exists(logPath))
                {
                    System.IO.Directory.CreateDirectory(logPath);
                }

                string catString = ContentHelper.ContentCategoryToString(category);

                Exception inner = e;
                while (inner.InnerException != null)
                {
                    inner = inner.InnerException;
                }

                string exInfo = string.Format("Category<{0}>, id<{1}>, {2}\r\n{3}", catString, id, inner.Message, url);
                fs = new FileStream(string.Format("{2}\\Exception_{0}_{1}.txt", catString, DateTime.Now.ToString("HHmmss"), logPath), FileMode.OpenOrCreate, FileAccess.ReadWrite);
                fs.Write(System.Text.Encoding.UTF8.GetBytes(exInfo), 0, System.Text.Encoding.UTF8.GetBytes(exInfo).Length);
                fs.Flush();
            }
            catch
            {

            }
            finally
            {
                if (fs != null)
                {
                    fs.Close();
                }
            }
        }

        /// <summary>
        /// Deletes the whole log folder recursively, including the Ex subfolder.
        /// </summary>
        private void ClearCloudLog()
        {
            string logPath = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"Evritra\Cloud\Log");
            if (System.IO.Directory.Exists(logPath))
            {
                System.IO.Directory.Delete(logPath, true);
            }
        }
        #endregion

        #region Verify

        /// <summary>
        /// Compares what the cloud reports with the local library in three independent steps. Each
        /// step has its own try, so one failing, including by cancellation, is logged and the next
        /// still runs.
        /// </summary>
        private void Verify(CancellationToken ct)
        {
            IContentProvider remoteProvider = ContentProviderFactory.Get(ServerURL, lpsust, deviceID);
            // With all-null arguments the factory returns the provider used here as the local side
            // of each comparison.
            IContentProvider localProvider = ContentProviderFactory.Get(null, null, null);

            try
            {
                // Clearing happens first so the files written by this pass are not mixed with an
                // earlier pass's files. If it throws, metadata verification is skipped but the
                // other two steps still run.
                ClearCloudLog();
                VerifyMetadata(remoteProvider, localProvider, ct);
            }
            catch (Exception ex)
            {
                Log(ex);
            }

            try
            {
                VerifyThumbnail(remoteProvider, localProvider, ct);
            }
            catch (Exception ex)
            {
                Log(ex);
            }

            try
            {
                VerifyDetail(remoteProvider, localProvider, ct);
            }
            catch (Exception ex)
            {
                Log(ex);
            }
        }

        /// <summary>
        /// Starts a recursive comparison at the root path "/" of every category.
        /// </summary>
        private void VerifyMetadata(IContentProvider remoteProvider, IContentProvider localProvider, CancellationToken ct)
        {
            Log("Verify metadata started!");

            foreach (string cat in Enum.GetNames(typeof(ContentCategory)))
            {
                ct.ThrowIfCancellationRequested();
                ContentCategory category = ContentHelper.GetContentCategory(cat);
                const string path = "/";

                VerifyMetadataDiff(remoteProvider, localProvider, category, path);
            }

            Log("Verify metadata compeleted!");
        }

        /// <summary>
        /// Browses one path on both providers and removes the differences the cloud is expected to
        /// have. It sorts both sides, compares their JSON forms and writes any mismatch to file,
        /// then recurses into each local container by its ID.
        /// </summary>
        private void VerifyMetadataDiff(IContentProvider remoteProvider, IContentProvider localProvider, ContentCategory category, string path)
        {
            // All children are requested at once, from offset 0 with count int.MaxValue, so no
            // paging is done.
            ContentResultSet localRs = localProvider.Browse(category, path, 0, int.MaxValue);

            // special case for cloud.
            if (category == ContentCategory.Video && localRs.TotalItemCount == 0)
            {
                // An empty local Video library is not compared at all.
                return;
            }
            // Skips Music when the first local container has no items. The check on
            // TotalContainerCount keeps Containers[0] from being read on an empty list.
            if (category == ContentCategory.Music && localRs.TotalContainerCount != 0 && localRs.Containers[0].TotalItemCount == 0)
            {
                return;
            }
            // special case end.

            // special case for cloud.
            if (category == ContentCategory.Photo)
            {
                // For Photo, the remote side is browsed under a different path. Nested album IDs
                // become "/album/<text after the last backslash>/" and date IDs are reformatted as
                // "/date/yyyy-MM/". The root "/album/" and "/date/" stay as they are.
                if (path.Contains("/album/"))
                {
                    if (path != "/album/")
                    {
                        string albumPath = path.TrimStart("/album/".ToCharArray()).Trim(@"/".ToCharArray());
                        path = string.Format("/album/{0}/", albumPath.Substring(albumPath.LastIndexOf('\\') + 1));
                    }
                }
                else if (path.Contains("/date/"))
                {
                    if (path != "/date/")
                    {
                        string dateValue = path.TrimStart("/date/".ToCharArray()).Trim(@"/".ToCharArray());
                        path = string.Format("/date/{0}/", Convert.ToDateTime(dateValue.Replace("/", "-")).ToString("yyyy-MM"));
                    }
                }
            }
            // special case end.

            ContentResultSet remoteRs = remoteProvider.Browse(category, path, 0, int.MaxValue);

            // special case for cloud.
            if (category != ContentCategory.Document)
            {
                // Local containers keep their child counts for the recursion below, but these
                // counts are zeroed before the JSON is compared.
                localRs.Containers.ForEach(p =>
                {
                    p.TotalContainerCount = 0;
                });
            }

            // At the Music root the playlist container exists only locally and the remote root
            // items are not compared, so both are removed before serializing.
            if (category == ContentCategory.Music && path == "/")
            {
                localRs.Containers.RemoveAll(p => p.ID == "/playlist/");
                // Decrements by one for the removed container, so the recursion loop bound matches
                // the shorter list.
                localRs.TotalContainerCount = localRs.TotalContainerCount - 1;
                remoteRs.Items.Clear();
            }

            if (category == ContentCategory.Document)
            {
                // Empty local document folders are dropped and the count is reset to match.
                // Recursion then never visits them.
                localRs.Containers = localRs.Containers.Where(p => p.TotalItemCount != 0 || p.TotalContainerCount != 0).ToList<ContentContainer>();
                localRs.TotalContainerCount = localRs.Containers.Count;
                // Remote document MIME types are blanked before the comparison.
                remoteRs.Items.ForEach(p =>
                {
                    p.Mimetype = "";
                });
            }

            // Rebuilds each local timestamp from its year through second, which drops fractions of
            // a second. The DateTime constructor used also gives Unspecified kind.
            localRs.Items.ForEach(p =>
            {
                p.Modified = new DateTime(p.Modified.Year, p.Modified.Month, p.Modified.Day, p.Modified.Hour, p.Modified.Minute, p.Modified.Second);
            });

            // Does the same second-level truncation on the category-specific times. The casts
            // assume every item in a category has that category's item type.
            switch (category)
            {
                case ContentCategory.Video:
                    localRs.Items.ForEach(p =>
                    {
                        ((VideoItem)p).TakenTime = new DateTime(((VideoItem)p).TakenTime.Year, ((VideoItem)p).TakenTime.Month, ((VideoItem)p).TakenTime.Day, ((VideoItem)p).TakenTime.Hour, ((VideoItem)p).TakenTime.Minute, ((VideoItem)p).TakenTime.Second);
                    });
                    localRs.Items.ForEach(p =>
                    {
                        ((VideoItem)p).ImportTime = new DateTime(((VideoItem)p).ImportTime.Year, ((VideoItem)p).ImportTime.Month, ((VideoItem)p).ImportTime.Day, ((VideoItem)p).ImportTime.Hour, ((VideoItem)p).ImportTime.Minute, ((VideoItem)p).ImportTime.Second);
                    });
                    break;
                case ContentCategory.Music:
                    localRs.Items.ForEach(p =>
                    {
                        ((MusicItem)p).ImportTime = new DateTime(((MusicItem)p).ImportTime.Year, ((MusicItem)p).ImportTime.Month, ((MusicItem)p).ImportTime.Day, ((MusicItem)p).ImportTime.Hour, ((MusicItem)p).ImportTime.Minute, ((MusicItem)p).ImportTime.Second);
                    });
                    break;
                case ContentCategory.Photo:
                    localRs.Items.ForEach(p =>
                    {
                        ((PhotoItem)p).TakenTime = new DateTime(((PhotoItem)p).TakenTime.Year, ((PhotoItem)p).TakenTime.Month, ((PhotoItem)p).TakenTime.Day, ((PhotoItem)p).TakenTime.Hour,
                         ((PhotoItem)p).TakenTime.Minute, ((PhotoItem)p).TakenTime.Second);
                    });
                    localRs.Items.ForEach(p =>
                    {
                        ((PhotoItem)p).ImportTime = new DateTime(((PhotoItem)p).ImportTime.Year, ((PhotoItem)p).ImportTime.Month, ((PhotoItem)p).ImportTime.Day, ((PhotoItem)p).ImportTime.Hour,
                            ((PhotoItem)p).ImportTime.Minute, ((PhotoItem)p).ImportTime.Second);
                    });
                    break;
            }

            // Sort.
            localRs.Containers = localRs.Containers.OrderBy(p => p.ID).ToList<ContentContainer>();
            // Sorting both sides by ID makes the JSON text independent of the order each provider
            // returns.
            remoteRs.Containers = remoteRs.Containers.OrderBy(p => p.ID).ToList<ContentContainer>();
            localRs.Items = localRs.Items.OrderBy(p => p.ID).ToList<ContentItem>();
            remoteRs.Items = remoteRs.Items.OrderBy(p => p.ID).ToList<ContentItem>();

            // Both result sets are serialized with the same ContentServer routine, so only content
            // differences change the text.
            string expected = ContentServer.GetContentResultSetJsonObject(localRs).ToString();
            string actual = ContentServer.GetContentResultSetJsonObject(remoteRs).ToString();
            // The Photo "/album/" root is never written to file, even when it differs.
            if (expected.GetHashCode() != actual.GetHashCode() && path != "/album/")
            {
                Log(category, path, expected, actual);
            }

            // Recursion follows the local tree only. Containers that exist only remotely are never
            // visited.
            for (int i = 0; i < localRs.TotalContainerCount; i++)
            {
                VerifyMetadataDiff(remoteProvider, localProvider, category, localRs.Containers[i].ID);
            }
        }

        /// <summary>
        /// Checks size-0 thumbnails by comparing base64 text. Music and Video are checked for the
        /// items at the remote root. Photo is checked per remote album container, and Document is
        /// skipped.
        /// </summary>
        private void VerifyThumbnail(IContentProvider remoteProvider, IContentProvider localProvider, CancellationToken ct)
        {
            Log("Verify thumbnail started!");

            foreach (string cat in Enum.GetNames(typeof(ContentCategory)))
            {
                ct.ThrowIfCancellationRequested();

                ContentCategory category = ContentHelper.GetContentCategory(cat);

                // Items come from the remote browse, so a thumbnail that exists only locally is
                // never checked.
                if (category == ContentCategory.Music || category == ContentCategory.Video)
                {
                    ContentResultSet remoteRs = remoteProvider.Browse(category, "/", 0, int.MaxValue);

                    remoteRs.Items.ForEach(p =>
                    {
                        ct.ThrowIfCancellationRequested();
                        try
                        {
                            // If either side fails, the catch writes an exception file with the
                            // thumbnail URL and moves on to the next item.
                            string expected = Convert.ToBase64String(localProvider.GetThumbnail(category, p.ID, 0));
                            string actual = Convert.ToBase64String(remoteProvider.GetThumbnail(category, p.ID, 0));
                            if (expected != actual)
                            {
                                Log(category, string.Format("!!!{0} thumbnail is not correct! Url: {1}", p.ID, remoteProvider.GetThumbnailUrl(category, p.ID, 0)));
                                Log(category, "!!!expected: " + expected);
                                Log(category, "!!!actual: " + actual);
                            }
                        }
                        catch (Exception e)
                        {
                            Log(category, p.ID, e, remoteProvider.GetThumbnailUrl(category, p.ID, 0));
                        }
                    });
                }
                else if (category == ContentCategory.Photo)
                {
                    // Photo items are reached through the containers listed at the remote
                    // "/album/" path.
                    ContentResultSet remoteRs = remoteProvider.Browse(category, "/album/", 0, int.MaxValue);

                    // special check for cloud.
                    remoteRs.Containers.ForEach(p =>
                    {
                        ct.ThrowIfCancellationRequested();

                        // Reworks each container ID in the same way VerifyMetadataDiff does. If
                        // the ID is "/album/" or matches neither pattern, the path stays empty.
                        string path = string.Empty;
                        if (category == ContentCategory.Photo)
                        {
                            if (p.ID.Contains("/album/"))
                            {
                                if (p.ID != "/album/")
                                {
                                    string albumPath = p.ID.TrimStart("/album/".ToCharArray()).Trim(@"/".ToCharArray());
                                    path = string.Format("/album/{0}/", albumPath.Substring(albumPath.LastIndexOf('\\') + 1));
                                }
                            }
                            else if (p.ID.Contains("/date/"))
                            {
                                if (p.ID != "/date/")
                                {
                                    string dateValue = p.ID.TrimStart("/date/".ToCharArray()).Trim(@"/".ToCharArray());
                                    path = string.Format("/date/{0}/", Convert.ToDateTime(dateValue.Replace("/", "-")).ToString("yyyy-MM"));
                                }
                            }
                        }

                        // All items under the rewritten path are compared one by one. A failure on
                        // one item is logged to an exception file and does not stop the rest.
                        ContentResultSet list = remoteProvider.Browse(category, path, 0, int.MaxValue);
                        list.Items.ForEach(q =>
                            {
                                ct.ThrowIfCancellationRequested();
                                try
                                {
                                    string expected = Convert.ToBase64String(localProvider.GetThumbnail(category, q.ID, 0));
                                    string actual = Convert.ToBase64String(remoteProvider.GetThumbnail(category, q.ID, 0));
                                    if (expected != actual)
                                    {
                                        Log(category, string.Format("!!!{0} thumbnail is not correct! Url: {1}", p.ID, remoteProvider.GetThumbnailUrl(category, p.ID, 0)));
                                        Log(category, "!!!expected: " + expected);
                                        Log(category, "!!!actual: " + actual);
                                    }
                                }
                                catch (Exception e)
                                {
                                    Log(category, p.ID, e, remoteProvider.GetThumbnailUrl(category, q.ID, 0));
                                }
                            });
                    });
                    // end
                }
            }

            Log("Verify thumbnail compeleted!");
        }

        /// <summary>
        /// Compares item detail properties using the same browse paths as VerifyThumbnail: remote
        /// root items for Music and Video, and remote album containers for Photo.
        /// </summary>
        private void VerifyDetail(IContentProvider remoteProvider, IContentProvider localProvider, CancellationToken ct)
        {
            Log("Verify detail started!");

            foreach (string cat in Enum.GetNames(typeof(ContentCategory)))
            {
                ct.ThrowIfCancellationRequested();

                ContentCategory category = ContentHelper.GetContentCategory(cat);
                // Document is not checked here.
                if (category == ContentCategory.Music || category == ContentCategory.Video)
                {
                    ContentResultSet remoteRs = remoteProvider.Browse(category, "/", 0, int.MaxValue);

                    remoteRs.Items.ForEach(p =>
                    {
                        ct.ThrowIfCancellationRequested();
                        try
                        {
                            ContentProperties expected = localProvider.GetProperties(category, p.ID);
                            ContentProperties actual = remoteProvider.GetProperties(category, p.ID);

                            string sExpected = ContentServer.GetContentDetailJsonObject(expected).ToString();
                            string sActual = ContentServer.GetContentDetailJsonObject(actual).ToString();

                            // Only the lengths of the two detail JSON strings are compared. When
                            // they differ, both strings go to the expected/actual files named
                            // after the item ID.
                            if (sExpected.Length != sActual.Length)
                            {
                                Log(category, p.ID, sExpected, sActual);
                            }
                        }
                        catch (Exception e)
                        {
                            Log(category, p.ID, e, remoteProvider.GetContentUrl(category, p.ID));
                        }
                    });
                }
                else if (category == ContentCategory.Photo)
                {
                    // Photo details are reached through the remote "/album/" containers, with the
                    // same path rewrite as in VerifyThumbnail.
                    ContentResultSet remoteRs = remoteProvider.Browse(category, "/album/", 0, int.MaxValue);

                    remoteRs.Containers.ForEach(p =>
                    {
                        ct.ThrowIfCancellationRequested();

                        string path = string.Empty;
                        if (category == ContentCategory.Photo)
                        {
                            if (p.ID.Contains("/album/"))
                            {
                                if (p.ID != "/album/")
                                {
                                    string albumPath = p.ID.TrimStart("/album/".ToCharArray()).Trim(@"/".ToCharArray());
                                    path = string.Format("/album/{0}/", albumPath.Substring(albumPath.LastIndexOf('\\') + 1));
                                }
                            }
                            else if (p.ID.Contains("/date/"))
                            {
                                if (p.ID != "/date/")
                                {
                                    string dateValue = p.ID.TrimStart("/date/".ToCharArray()).Trim(@"/".ToCharArray());
                                    path = string.Format("/date/{0}/", Convert.ToDateTime(dateValue.Replace("/", "-")).ToString("yyyy-MM"));
                                }
                            }
                        }

                        // Browses the rewritten path and compares each item's details by length,
                        // logging per item.
                        ContentResultSet list = remoteProvider.Browse(category, path, 0, int.MaxValue);
                        list.Items.ForEach(q =>
                        {
                            ct.ThrowIfCancellationRequested();
                            try
                            {
                                ContentProperties expected = localProvider.GetProperties(category, q.ID);
                                ContentProperties actual = remoteProvider.GetProperties(category, q.ID);

                                string sExpected = ContentServer.GetContentDetailJsonObject(expected).ToString();
                                string sActual = ContentServer.GetContentDetailJsonObject(actual).ToString();

                                if (sExpected.Length != sActual.Length)
                                {
                                    Log(category, q.ID, sExpected, sActual);
                                }
                            }
                            catch (Exception e)
                            {
                                Log(category, p.ID, e, remoteProvider.GetContentUrl(category, q.ID));
                            }
                        });
                    });
                    // end
                }
            }

            Log("Verify detail compeleted!");
        }
        #endregion
    }
}
