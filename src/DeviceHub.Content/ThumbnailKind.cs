/*
 * Four thumbnail kinds with implicit values 0 through 3, in declaration order.
 */
namespace DeviceHub.Cloud
{
	public enum ThumbnailKind
	{
		Zero,
		One,
		Two,
		Three
	}
}
