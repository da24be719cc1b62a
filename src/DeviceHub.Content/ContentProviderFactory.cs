using DeviceHub.Cloud;

namespace DeviceHub.Content
{
    public static class ContentProviderFactory
    {
        // The library registered in Factory when serverUrl is null, else the cloud's copy of it.
        public static IContentProvider Get(string serverUrl, string token, string deviceId)
        {
            if (serverUrl == null)
            {
                return (IContentProvider)Factory.Get("ContentLibrary");
            }

            return new CloudContentProvider(serverUrl, token, deviceId);
        }
    }
}
