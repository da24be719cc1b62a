/*
 * Reads a device's library from the cloud over HTTP GET and turns the JSON answers into the same
 * result types the local library returns. Every request address comes from GetUrl, built from the
 * server, category, action, device and token, and every fetch goes through Get with a 60-second
 * limit. Times arrive as UTC text in TimeFormat. Browse parses them into UTC DateTime values,
 * while GetProperties rewrites them as local text. The object holds only its three constructor
 * values, so its calls need no particular order.
 */
using System;
using System.Globalization;
using System.Text.Json;
using DeviceHub.Common;
using DeviceHub.Content;

namespace DeviceHub.Cloud
{
    // The cloud's copy of a device's library, read over the cloud's library API.
    public class CloudContentProvider : IContentProvider
    {
        /// <summary>
        /// Used both to parse the server's UTC times and to write local times in GetProperties, so
        /// both directions share one layout.
        /// </summary>
        private const string TimeFormat = "yyyy-MM-dd HH:mm:ss";

        private string serverUrl;
        private string token;
        private string deviceId;

        public CloudContentProvider(string serverUrl, string token, string deviceId)
        {
            this.serverUrl = serverUrl;
            this.token = token;
            this.deviceId = deviceId;
        }

        public ContentResultSet Browse(ContentCategory category, string path, int start, int count)
        {
            // Only path is escaped; for example path "/all/", start 0 and count 20 give
            // "&path=%2Fall%2F&start=0&count=20".
            string query = string.Format("&path={0}&start={1}&count={2}", Uri.EscapeDataString(path), start, count);
            using (JsonDocument doc = JsonDocument.Parse(Get(GetUrl(category, "browse", query))))
            {
                JsonElement root = doc.RootElement;
                ContentResultSet rs = new ContentResultSet();
                // Each property read with GetProperty is required; a missing one throws
                // KeyNotFoundException and the whole call fails.
                rs.TotalContainerCount = root.GetProperty("total_container_count").GetInt32();
                rs.TotalItemCount = root.GetProperty("total_item_count").GetInt32();

                foreach (JsonElement jcontainer in root.GetProperty("containers").EnumerateArray())
                {
                    rs.Containers.Add(new ContentContainer
                    {
                        ID = jcontainer.GetProperty("id").GetString(),
                        TotalItemCount = jcontainer.GetProperty("total_item_count").GetInt32(),
                        TotalContainerCount = jcontainer.GetProperty("total_container_count").GetInt32()
                    });
                }

                foreach (JsonElement jitem in root.GetProperty("items").EnumerateArray())
                {
                    ContentItem item;
                    // The category decides which time keys an item must carry: music needs
                    // import_datetime, video and photo also need taken_datetime, and any other
                    // category needs neither.
                    switch (category)
                    {
                        case ContentCategory.Music:
                            item = new MusicItem { ImportTime = GetTime(jitem, "import_datetime") };
                            break;
                        case ContentCategory.Video:
                            item = new VideoItem { TakenTime = GetTime(jitem, "taken_datetime"), ImportTime = GetTime(jitem, "import_datetime") };
                            break;
                        case ContentCategory.Photo:
                            item = new PhotoItem { TakenTime = GetTime(jitem, "taken_datetime"), ImportTime = GetTime(jitem, "import_datetime") };
                            break;
                        default:
                            item = new ContentItem();
                            break;
                    }

                    item.ID = jitem.GetProperty("id").GetString();
                    JsonElement mimetype;
                    // mimetype is the only optional item key; without it Mimetype stays null.
                    item.Mimetype = jitem.TryGetProperty("mimetype", out mimetype) ? mimetype.GetString() : null;
                    item.Modified = GetTime(jitem, "modified_datetime");
                    rs.Items.Add(item);
                }

                return rs;
            }
        }

        public byte[] GetThumbnail(ContentCategory category, string id, int sizeKind)
        {
            return Get(GetThumbnailUrl(category, id, sizeKind));
        }

        public string GetThumbnailUrl(ContentCategory category, string id, int sizeKind)
        {
            return GetUrl(category, "thumbnail", string.Format("&id={0}&size_kind={1}", Uri.EscapeDataString(id), sizeKind));
        }

        // The item's properties, times as local text as the library gives them.
        public ContentProperties GetProperties(ContentCategory category, string id)
        {
            using (JsonDocument doc = JsonDocument.Parse(Get(GetContentUrl(category, id))))
            {
                ContentProperties prop = new ContentProperties();
                foreach (JsonProperty jprop in doc.RootElement.EnumerateObject())
                {
                    // Every detail value must be a JSON string, since GetString throws for
                    // numbers, objects and other kinds.
                    string value = jprop.Value.GetString();
                    if (Constants.METADATA_DATETIME_KEYS.Contains(jprop.Name))
                    {
                        // Turns UTC text into local text in the same layout, matching
                        // ContentLibrary.GetProperties; at a local offset of +2 hours, a time of
                        // 10:00:00 becomes 12:00:00.
                        value = ParseUTC(value).ToLocalTime().ToString(TimeFormat, CultureInfo.InvariantCulture);
                    }

                    prop[jprop.Name] = value;
                }

                return prop;
            }
        }

        /// <summary>
        /// The detail address, which is also the one GetProperties fetches.
        /// </summary>
        public string GetContentUrl(ContentCategory category, string id)
        {
            return GetUrl(category, "detail", "&id=" + Uri.EscapeDataString(id));
        }

        private string GetUrl(ContentCategory category, string action, string query)
        {
            // For example, category Music and action "browse" give serverUrl +
            // "/music/browse?device_id=" followed by the device, the query and then the lpsust
            // value; query must begin with "&" because it is appended directly after device_id.
            return string.Format("{0}/{1}/{2}?device_id={3}{4}&lpsust={5}",
                this.serverUrl, ContentHelper.ContentCategoryToString(category), action, this.deviceId, query, this.token);
        }

        private static byte[] Get(string url)
        {
            // A GET with no body, headers or cancel handle and a 60-second limit; Http.Req throws
            // on a non-success status or on timeout.
            return Http.Req(url, "GET", null, 0, 0, 60, null, null, null, Http.ProxyUsage.Auto);
        }

        private static DateTime GetTime(JsonElement jitem, string key)
        {
            return ParseUTC(jitem.GetProperty(key).GetString());
        }

        private static DateTime ParseUTC(string text)
        {
            // AssumeUniversal reads the text as UTC and AdjustToUniversal keeps the result in UTC,
            // so the value has Kind Utc; text not in TimeFormat throws FormatException.
            return DateTime.ParseExact(text, TimeFormat, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal);
        }
    }
}
