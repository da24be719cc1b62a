/*
 * Tests for the hub's content library, its sync to the cloud and its upload endpoint, run against
 * the in-process CloudStandIn on a free loopback port. The constructor builds a fresh tree of
 * seven seeded files and points XDG_DATA_HOME at a data folder. The tests then either drive a
 * ContentLibrary directly or build the servers with Program.Create. ContentSync's non-public Sync,
 * Verify and SyncMetadata are called by reflection, so each runs synchronously on the test thread.
 * Parallel runs are turned off because every test rewrites the process-wide XDG_DATA_HOME and
 * reaches static state through Factory and DeviceServer.Instance.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using CloudServer;
using DeviceHub;
using DeviceHub.Cloud;
using DeviceHub.Content;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DeviceHub.Tests
{
    // Each test has its own shared folder and its own settings folder (XDG_DATA_HOME) under a new temporary folder.
    public class HubTests
    {
        private static readonly HttpClient client = new HttpClient();

        private readonly string dataFolder;
        private readonly string shared;
        private readonly string cloudUrl = "http://127.0.0.1:" + FreePort();

        public HubTests()
        {
            string root = Directory.CreateTempSubdirectory("hub").FullName;
            this.dataFolder = Path.Combine(root, "data");
            this.shared = Path.Combine(root, "shared");
            Directory.CreateDirectory(this.dataFolder);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", this.dataFolder);

            // The seed gives two music files, one video and two photos in different folders, which
            // make two albums. It adds one .txt and one .xyz file, and the tests expect only one
            // of these two to be listed as a document.
            AddFile("Music/one.mp3", 300);
            AddFile("Music/two.flac", 200);
            AddFile("Videos/clip.mp4", 400);
            AddFile("Trip/p1.jpg", 100);
            AddFile("Holiday/p2.png", 120);
            AddFile("Docs/notes.txt", 10);
            AddFile("Docs/notes.xyz", 10);
        }

        [Fact]
        public void RescanMarksNewChangedAndRemovedFiles()
        {
            // On a first scan every item is NotSynced; music and video are then moved to
            // Thumbnail0 so the rescan can show which states survive.
            ContentLibrary library = new ContentLibrary(this.shared);
            library.PrepareSync(CancellationToken.None);
            List<string> music = library.ListItemsBySyncState(ContentCategory.Music, (int)SyncState.NotSynced);
            List<string> videos = library.ListItemsBySyncState(ContentCategory.Video, (int)SyncState.NotSynced);
            Assert.Equal(2, music.Count);
            Assert.Single(library.ListItemsBySyncState(ContentCategory.Document, (int)SyncState.NotSynced));
            library.SetItemsSyncState(ContentCategory.Music, music, (int)SyncState.Thumbnail0);
            library.SetItemsSyncState(ContentCategory.Video, videos, (int)SyncState.Thumbnail0);

            // Appending changes one.mp3's size, and two.flac is deleted; a new ContentLibrary over
            // the same folder rescans them.
            File.AppendAllText(Path.Combine(this.shared, "Music/one.mp3"), "more");
            File.Delete(Path.Combine(this.shared, "Music/two.flac"));
            library = new ContentLibrary(this.shared);
            library.PrepareSync(CancellationToken.None);

            // Untouched videos keep Thumbnail0, while the changed track drops back to NotSynced.
            Assert.Equal(videos, library.ListItemsBySyncState(ContentCategory.Video, (int)SyncState.Thumbnail0));
            string changed = Assert.Single(library.ListItemsBySyncState(ContentCategory.Music, (int)SyncState.NotSynced));
            Assert.EndsWith("one.mp3", library.GetContentUrl(ContentCategory.Music, changed));
            // The removed file is listed as deleted, and asking for its content URL throws
            // FileNotFoundException.
            string removed = Assert.Single(library.ListDeletedItems(ContentCategory.Music));
            Assert.Throws<FileNotFoundException>(() => library.GetContentUrl(ContentCategory.Music, removed));
            Assert.Empty(library.ListItemsBySyncState(ContentCategory.Music, (int)SyncState.Thumbnail0));

            // A permanent delete empties the deleted list.
            library.DeleteItemsPermanently(ContentCategory.Music, new List<string> { removed });
            Assert.Empty(library.ListDeletedItems(ContentCategory.Music));
        }

        [Fact]
        public void BrowseListsTheLibraryLayout()
        {
            ContentLibrary library = new ContentLibrary(this.shared);
            library.PrepareSync(CancellationToken.None);

            ContentResultSet music = library.Browse(ContentCategory.Music, "/", 0, int.MaxValue);
            // The music root holds no items, only /all/ with both tracks and an empty /playlist/;
            // entries are formatted "id:itemcount".
            Assert.Equal(new[] { "/all/:2", "/playlist/:0" }, music.Containers.Select(c => c.ID + ":" + c.TotalItemCount));
            Assert.Equal(2, music.TotalItemCount);
            Assert.Empty(music.Items);
            Assert.All(library.Browse(ContentCategory.Music, "/all/", 0, int.MaxValue).Items, item => Assert.IsType<MusicItem>(item));
            // Start 1 and count 5 over two tracks skip the first and leave one.
            Assert.Single(library.Browse(ContentCategory.Music, "/all/", 1, 5).Items);
            Assert.IsType<VideoItem>(Assert.Single(library.Browse(ContentCategory.Video, "/", 0, int.MaxValue).Items));

            ContentResultSet photos = library.Browse(ContentCategory.Photo, "/", 0, int.MaxValue);
            // Formatted "id:items:containers": /album/ has both photos in two album containers
            // (Holiday, Trip), and /date/ has both photos in a single month container.
            Assert.Equal(new[] { "/album/:2:2", "/date/:2:1" }, photos.Containers.Select(c => c.ID + ":" + c.TotalItemCount + ":" + c.TotalContainerCount));
            ContentResultSet albums = library.Browse(ContentCategory.Photo, "/album/", 0, int.MaxValue);
            // Albums come back in ordinal order, so Holiday precedes Trip.
            Assert.Equal(new[] { "/album/Holiday/", "/album/Trip/" }, albums.Containers.Select(c => c.ID));
            Assert.Single(library.Browse(ContentCategory.Photo, "/album/Trip/", 0, int.MaxValue).Items);
            // The month folder is taken from p1.jpg's UTC last-write time, and p2.png, written in
            // the same run, is expected in the same month.
            string month = "/date/" + File.GetLastWriteTimeUtc(Path.Combine(this.shared, "Trip/p1.jpg")).ToString("yyyy-MM") + "/";
            Assert.Equal(2, library.Browse(ContentCategory.Photo, month, 0, int.MaxValue).Items.Count);

            ContentResultSet documents = library.Browse(ContentCategory.Document, "/", 0, int.MaxValue);
            Assert.Equal("/Docs/", Assert.Single(documents.Containers).ID);
            // The library gives documents an empty Mimetype.
            Assert.Equal("", Assert.Single(library.Browse(ContentCategory.Document, "/Docs/", 0, int.MaxValue).Items).Mimetype);
        }

        [Fact]
        public void SyncUploadsTheLibraryAndVerifiesTheCloudCopy()
        {
            CloudStandIn cloud = StartCloud();
            // servers[2] is the ContentSync instance, since Invoke calls ContentSync's methods on
            // it.
            ServerBase[] servers = Program.Create(this.shared, this.cloudUrl, FreePort());
            ContentLibrary library = (ContentLibrary)Factory.Get("ContentLibrary");
            IContentProvider copy = ContentProviderFactory.Get(ContentSync.ServerURL, "", DeviceServer.Instance.GetLocalDevice().Info.DeviceId);

            Invoke(servers[2], "Sync");

            Assert.Equal(2, copy.Browse(ContentCategory.Music, "/all/", 0, int.MaxValue).Items.Count);
            // After one sync, photos stand at Thumbnail0, but the single document goes no further
            // than MetadataSynced.
            Assert.Equal(2, library.ListItemsBySyncState(ContentCategory.Photo, (int)SyncState.Thumbnail0).Count);
            Assert.Single(library.ListItemsBySyncState(ContentCategory.Document, (int)SyncState.MetadataSynced));
            string photo = library.ListItemsBySyncState(ContentCategory.Photo, (int)SyncState.Thumbnail0)[0];
            // The cloud's thumbnail bytes and properties must equal the local ones for the same
            // id.
            Assert.Equal(library.GetThumbnail(ContentCategory.Photo, photo, 0), copy.GetThumbnail(ContentCategory.Photo, photo, 0));
            Assert.Equal(library.GetProperties(ContentCategory.Photo, photo), copy.GetProperties(ContentCategory.Photo, photo));
            // Verify wrote no difference files, so the cloud copy matched.
            Assert.Empty(DifferenceFiles());

            // A file deleted locally must disappear from the cloud on the next sync.
            File.Delete(Path.Combine(this.shared, "Music/two.flac"));
            Invoke(servers[2], "Sync");
            Assert.Single(copy.Browse(ContentCategory.Music, "/all/", 0, int.MaxValue).Items);
            Assert.Empty(DifferenceFiles());

            // started again after a stop, it syncs 30 s later
            servers[2].Stop();
            AddFile("Music/three.mp3", 50);
            servers[2].Start();
            // This polls up to 100 times at 100 ms, about 10 s in all, and stops early once the
            // cloud lists a second track.
            for (int i = 0; i < 100 && copy.Browse(ContentCategory.Music, "/all/", 0, int.MaxValue).Items.Count == 1; i++)
            {
                Thread.Sleep(100);
            }

            servers[2].Stop();
            Assert.Equal(2, copy.Browse(ContentCategory.Music, "/all/", 0, int.MaxValue).Items.Count);
            cloud.Stop();
        }

        [Fact]
        public async Task RestartedCloudIsSeenByVerifyAndSyncFetchesANewTokenButGivesUpWhenTheCloudIsDown()
        {
            CloudStandIn cloud = StartCloud();
            ServerBase[] servers = Program.Create(this.shared, this.cloudUrl, FreePort());
            ContentLibrary library = (ContentLibrary)Factory.Get("ContentLibrary");
            Invoke(servers[2], "Sync");

            // the restarted cloud holds nothing and knows no token
            cloud.Stop();
            cloud = StartCloud();
            Invoke(servers[2], "Verify", CancellationToken.None);
            Assert.Contains(DifferenceFiles(), name => name.EndsWith("music_Expected.txt"));

            AddFile("Music/three.mp3", 50);
            library.PrepareSync(CancellationToken.None);
            // WaitAsync caps the call at 30 s so a retry loop cannot hang the test.
            await Task.Run(() => Invoke(servers[2], "SyncMetadata", CancellationToken.None)).WaitAsync(TimeSpan.FromSeconds(30));
            IContentProvider copy = ContentProviderFactory.Get(ContentSync.ServerURL, "", DeviceServer.Instance.GetLocalDevice().Info.DeviceId);
            Assert.Single(copy.Browse(ContentCategory.Music, "/all/", 0, int.MaxValue).Items);

            // with the cloud down the sync gives up, and the new item waits for the next one
            cloud.Stop();
            AddFile("Music/four.mp3", 60);
            library.PrepareSync(CancellationToken.None);
            // Reflection wraps whatever SyncMetadata throws in TargetInvocationException.
            await Assert.ThrowsAsync<TargetInvocationException>(() => Task.Run(() => Invoke(servers[2], "SyncMetadata", CancellationToken.None)).WaitAsync(TimeSpan.FromSeconds(30)));
            // four.mp3 stays NotSynced for the next sync.
            Assert.Single(library.ListItemsBySyncState(ContentCategory.Music, (int)SyncState.NotSynced));
        }

        [Fact]
        public async Task UploadMessagePostsTheByteRangeOrReportsNotFound()
        {
            CloudStandIn cloud = StartCloud();
            int port = FreePort();
            // The port given to Program.Create is the one SendUpload calls for /upload.
            ServerBase[] servers = Program.Create(this.shared, this.cloudUrl, port);
            ContentLibrary library = (ContentLibrary)Factory.Get("ContentLibrary");
            library.PrepareSync(CancellationToken.None);
            string id = library.ListItemsBySyncState(ContentCategory.Music, (int)SyncState.NotSynced)
                .First(i => library.GetContentUrl(ContentCategory.Music, i).EndsWith("one.mp3"));
            // The upload path needs servers[0] and servers[1] running; servers[2] is not started
            // here.
            servers[0].Start();
            servers[1].Start();
            // a cloud access server started again after a stop
            servers[1].Stop();
            servers[1].Start();
            try
            {
                await SendUpload(port, id, this.cloudUrl + "/temp/1?key=a");
                HttpResponseMessage response = await WaitForTemp(this.cloudUrl + "/temp/1");
                // offset=10 and size=100 select bytes 10 through 109 of the 300-byte one.mp3.
                byte[] expected = File.ReadAllBytes(Path.Combine(this.shared, "Music/one.mp3")).Skip(10).Take(100).ToArray();
                Assert.Equal(expected, await response.Content.ReadAsByteArrayAsync());

                await SendUpload(port, "missing", this.cloudUrl + "/temp/2?key=b");
                response = await WaitForTemp(this.cloudUrl + "/temp/2");
                Assert.Equal(HttpStatusCode.NotFound, response.StatusCode);
                Assert.Equal("ret=104", await response.Content.ReadAsStringAsync());
            }
            finally
            {
                servers[1].Stop();
                servers[0].Stop();
                cloud.Stop();
            }
        }

        private void AddFile(string name, int size)
        {
            string path = Path.Combine(this.shared, name);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // Byte i is i*7 plus the name's length, wrapping at 256, so "Music/one.mp3" (13
            // characters) starts 13, 20, 27. Files with different name lengths therefore differ.
            File.WriteAllBytes(path, Enumerable.Range(0, size).Select(i => (byte)(i * 7 + name.Length)).ToArray());
        }

        private CloudStandIn StartCloud()
        {
            CloudStandIn cloud = new CloudStandIn(this.cloudUrl);
            cloud.Start();
            return cloud;
        }

        // Verify's difference files land in LocalApplicationData with backslashes in their names.
        private IEnumerable<string> DifferenceFiles()
        {
            return Directory.GetFiles(this.dataFolder).Select(Path.GetFileName).Where(name => name.StartsWith(@"Evritra\Cloud\Log\"));
        }

        private static void Invoke(ServerBase sync, string method, params object[] args)
        {
            // Only non-public instance methods are looked up. args must match the method's
            // parameters, and an exception inside it surfaces as TargetInvocationException.
            typeof(ContentSync).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(sync, args);
        }

        private static async Task SendUpload(int port, string id, string tempUrl)
        {
            // temp_url is escaped so its own query (key=a) stays inside that one parameter instead
            // of becoming parameters of the hub's request.
            string url = string.Format("http://127.0.0.1:{0}/upload?type=music&id={1}&offset=10&size=100&temp_url={2}", port, id, Uri.EscapeDataString(tempUrl));
            (await client.GetAsync(url)).EnsureSuccessStatusCode();
        }

        // What the cloud holds for a temp URL, once the hub has posted to it.
        private static async Task<HttpResponseMessage> WaitForTemp(string url)
        {
            for (int i = 0; i < 100; i++)
            {
                HttpResponseMessage response = await client.GetAsync(url);
                if (await response.Content.ReadAsStringAsync() != "not found")
                {
                    return response;
                }

                await Task.Delay(100);
            }

            // After 100 tries at 100 ms, about 10 s, the URL is reported as timed out.
            throw new TimeoutException(url);
        }

        private static int FreePort()
        {
            // Port 0 makes the system choose a free port, which is read back and released for the
            // caller to bind.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }
    }
}
