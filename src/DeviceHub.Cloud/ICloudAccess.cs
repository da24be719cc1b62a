/*
 * Declares an upload operation that can also be cancelled through the inherited ICancellable
 * contract.
 */
using DeviceHub.Content;

namespace DeviceHub.Cloud
{
    public interface ICloudAccess : ICancellable
    {
        void Upload(string remoteUri, ContentCategory category, string itemID, int offset, int size);
    }
}
