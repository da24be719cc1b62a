/*
 * Exposes only the message event raised for each HTTP request.
 */
using System;

namespace DeviceHub
{
    public interface IDeviceServer
    {
        event EventHandler<MessageEventArgs> MessageEvent;
    }
}
