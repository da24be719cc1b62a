/*
 * Describes one browsable container by its path ID and the item and container counts beneath it.
 */
namespace DeviceHub.Content
{
    public class ContentContainer
    {
        public string ID { get; set; }

        public int TotalItemCount { get; set; }

        public int TotalContainerCount { get; set; }
    }
}
