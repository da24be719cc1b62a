/*
 * Sync progress values; 1 through 0x20 are distinct bits, so states can be OR-combined.
 */
namespace DeviceHub.Cloud
{
	public enum SyncState
	{
		NotSynced = 0,
		MetadataSynced = 1,
		Thumbnail0 = 2,
		Thumbnail1 = 4,
		Thumbnail2 = 8,
		Thumbnail3 = 0x10,
		DataSynced = 0x20
	}
}
