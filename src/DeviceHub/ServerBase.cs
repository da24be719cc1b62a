/*
 * Start and stop contract; Main starts servers in order and stops them in reverse.
 */
namespace DeviceHub
{
    public abstract class ServerBase
    {
        public abstract void Start();

        public abstract void Stop();
    }
}
