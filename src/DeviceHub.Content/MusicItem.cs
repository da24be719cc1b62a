/*
 * A ContentItem that adds an import time.
 */
using System;

namespace DeviceHub.Content
{
    public class MusicItem : ContentItem
    {
        public DateTime ImportTime { get; set; }
    }
}
