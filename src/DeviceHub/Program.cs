/*
 * Wires the hub together: Create builds the content library, configures the shared DeviceServer
 * and the cloud URLs, and returns the servers. Main starts them in order, blocks until Ctrl+C or
 * SIGTERM, then stops them in reverse order.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using DeviceHub.Cloud;
using DeviceHub.Content;

namespace DeviceHub
{
    public class Program
    {
        // Usage: DeviceHub <shared folder> <cloud URL> <message port>
        public static void Main(string[] args)
        {
            // Needs three arguments; too few throws IndexOutOfRangeException, and a non-numeric
            // port throws FormatException.
            ServerBase[] servers = Create(args[0], args[1], Convert.ToInt32(args[2]));

            ManualResetEvent stopped = new ManualResetEvent(false);
            Console.CancelKeyPress += (sender, e) =>
            {
                // Cancelling the default termination lets Main fall through to the orderly
                // shutdown below.
                e.Cancel = true;
                stopped.Set();
            };
            using (PosixSignalRegistration.Create(PosixSignal.SIGTERM, context =>
            {
                context.Cancel = true;
                stopped.Set();
            }))
            {
                foreach (ServerBase server in servers)
                {
                    server.Start();
                }

                stopped.WaitOne();
            }

            // Reverse order stops ContentSync first and DeviceServer last.
            for (int i = servers.Length - 1; i >= 0; i--)
            {
                servers[i].Stop();
            }
        }

        // The hub's parts joined for the given shared folder, cloud and message port, in the order they start.
        public static ServerBase[] Create(string sharedFolder, string cloudUrl, int port)
        {
            // Trimming makes both "x/" and "x" give "x/token" and "x/library".
            cloudUrl = cloudUrl.TrimEnd('/');

            ContentLibrary library = new ContentLibrary(sharedFolder);
            Factory.Set("ContentLibrary", library);
            // Registered by name so they can be fetched through Factory.Get.
            Factory.Set("DeviceServer", DeviceServer.Instance);

            DeviceServer.Instance.Port = port;
            DeviceServer.Instance.SignInURL = cloudUrl + "/token";
            ContentSync.ServerURL = cloudUrl + "/library";

            return new ServerBase[]
            {
                DeviceServer.Instance,
                new CloudAccessServer(new CloudAccess(library, null)),
                new ContentSync(library) { serverPath = cloudUrl }
            };
        }
    }
}
