/*
 * Holds the device id that GetLocalDevice reads or generates.
 */
namespace DeviceHub
{
    public class DeviceInfo
    {
        public string DeviceId { get; set; }
    }
}
