/*
 * Names the four kinds of library content; ContentLibrary saves them as their integer values.
 */
namespace DeviceHub.Content
{
    public enum ContentCategory
    {
        Music,
        Video,
        Photo,
        Document
    }
}
