/*
 * Lets an object receive a CancellationToken through a setter call.
 */
using System.Threading;

namespace DeviceHub
{
    public interface ICancellable
    {
        void SetCancellationToken(CancellationToken ct);
    }
}
