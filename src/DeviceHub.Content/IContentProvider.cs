/*
 * Contract for reading content by category: paged browsing from a start index and count,
 * thumbnails as bytes or URL by size kind, properties and content URLs.
 */
namespace DeviceHub.Content
{
    public interface IContentProvider
    {
        ContentResultSet Browse(ContentCategory category, string path, int start, int count);

        byte[] GetThumbnail(ContentCategory category, string id, int sizeKind);

        string GetThumbnailUrl(ContentCategory category, string id, int sizeKind);

        ContentProperties GetProperties(ContentCategory category, string id);

        string GetContentUrl(ContentCategory category, string id);
    }
}
