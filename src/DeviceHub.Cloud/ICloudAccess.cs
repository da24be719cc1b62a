using DeviceHub.Content;
using DeviceHub.DeviceServer;

namespace DeviceHub.Cloud
{
    public interface ICloudAccess : ICancellable
    {
        void Upload(string remoteUri, ContentCategory category, string itemID, int offset, int size);
    }
}
