/*
 * Wraps a DeviceInfo; GetLocalDevice builds one holding the stored id.
 */
namespace DeviceHub
{
    public class Device
    {
        public DeviceInfo Info { get; set; }
    }
}
