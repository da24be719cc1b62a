/*
 * A ContentItem that adds taken and import times.
 */
using System;

namespace DeviceHub.Content
{
    public class PhotoItem : ContentItem
    {
        public DateTime TakenTime { get; set; }

        public DateTime ImportTime { get; set; }
    }
}
