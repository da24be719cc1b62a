/*
 * Turns browse results and item details into JSON objects with the same keys CloudContentProvider
 * reads, writing every date-time as UTC text. Browse items may carry local times from the local
 * library or UTC times from the cloud. DateTimeToUTC handles both through the value's Kind. Detail
 * times arrive as local text and are parsed back before conversion.
 */
using System;
using DeviceHub.Common;

namespace DeviceHub.Content
{
    // The JSON forms of browse results and item details, times as UTC text.
    public static class ContentServer
    {
        public static JsonObject GetContentResultSetJsonObject(ContentResultSet resultSet)
        {
            JsonObject jobj = new JsonObject();
            jobj["total_container_count"] = new JsonValue(resultSet.TotalContainerCount);
            jobj["total_item_count"] = new JsonValue(resultSet.TotalItemCount);

            JsonArray containers = new JsonArray();
            foreach (ContentContainer container in resultSet.Containers)
            {
                JsonObject jcontainer = new JsonObject();
                jcontainer["id"] = new JsonValue(container.ID);
                jcontainer["total_item_count"] = new JsonValue(container.TotalItemCount);
                jcontainer["total_container_count"] = new JsonValue(container.TotalContainerCount);
                containers.Add(jcontainer);
            }
            jobj["containers"] = containers;

            JsonArray items = new JsonArray();
            foreach (ContentItem item in resultSet.Items)
            {
                JsonObject jitem = new JsonObject();
                jitem["id"] = new JsonValue(item.ID);
                jitem["mimetype"] = new JsonValue(item.Mimetype);
                jitem["modified_datetime"] = Time(item.Modified);
                // The item's runtime type decides which extra time keys are written, matching the
                // keys CloudContentProvider.Browse requires for each category.
                if (item is MusicItem music)
                {
                    jitem["import_datetime"] = Time(music.ImportTime);
                }
                else if (item is VideoItem video)
                {
                    jitem["taken_datetime"] = Time(video.TakenTime);
                    jitem["import_datetime"] = Time(video.ImportTime);
                }
                else if (item is PhotoItem photo)
                {
                    jitem["taken_datetime"] = Time(photo.TakenTime);
                    jitem["import_datetime"] = Time(photo.ImportTime);
                }
                items.Add(jitem);
            }
            jobj["items"] = items;

            return jobj;
        }

        public static JsonObject GetContentDetailJsonObject(ContentProperties properties)
        {
            JsonObject jobj = new JsonObject();
            foreach (string key in properties.Keys)
            {
                string value = properties[key];
                if (Constants.METADATA_DATETIME_KEYS.Contains(key))
                {
                    // Convert.ToDateTime parses with the current culture and yields an unspecified
                    // Kind, which DateTimeToUTC treats as local; at a local offset of +2 hours, a
                    // time of 12:00:00 becomes 10:00:00.
                    value = ContentHelper.DateTimeToUTC(Convert.ToDateTime(value));
                }

                jobj[key] = new JsonValue(value);
            }

            return jobj;
        }

        private static JsonValue Time(DateTime dateTime)
        {
            return new JsonValue(ContentHelper.DateTimeToUTC(dateTime));
        }
    }
}
