/*
 * Holds an item's ID, MIME type and modification time, the fields that every browse item shares.
 */
using System;

namespace DeviceHub.Content
{
    public class ContentItem
    {
        public string ID { get; set; }

        public string Mimetype { get; set; }

        public DateTime Modified { get; set; }
    }
}
