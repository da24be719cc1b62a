/*
 * Holds one browse answer; TotalItemCount counts everything at or below the path, so it can exceed
 * the number of Items on this page.
 */
using System.Collections.Generic;

namespace DeviceHub.Content
{
    public class ContentResultSet
    {
        public List<ContentContainer> Containers { get; set; } = new List<ContentContainer>();

        public List<ContentItem> Items { get; set; } = new List<ContentItem>();

        public int TotalContainerCount { get; set; }

        public int TotalItemCount { get; set; }
    }
}
