/*
 * Holds a shared string constant naming the cloud access realm.
 */
namespace DeviceHub.Common
{
    public static class Consts
    {
        public const string CLOUD_ACCESS_REALM = "cloud_access";
    }
}
