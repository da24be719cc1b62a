/*
 * Runs an HTTP listener on a background thread and turns each request into a MessageEvent carrying
 * the trimmed URL path and query string, then closes the response. Program sets Port and SignInURL
 * on the single Instance before Start, and Stop closes the listener, which ends the loop. It also
 * supplies a device id kept in AppSetting.
 */
using System;
using System.Net;
using System.Threading;
using DeviceHub.Common;
using DeviceHub.Common.Diagnostics;

namespace DeviceHub
{
    public class DeviceServer : ServerBase, IDeviceServer
    {
        public static readonly DeviceServer Instance = new DeviceServer();

        private static readonly string LogTag = "DeviceServer";

        private HttpListener listener;

        public event EventHandler<MessageEventArgs> MessageEvent;

        public int Port { get; set; }

        public string SignInURL { get; set; }

        public Device GetLocalDevice()
        {
            string deviceId = AppSetting.Get("DeviceId");
            // A missing or empty id gets a new GUID, which is written back to AppSetting.
            if (string.IsNullOrEmpty(deviceId))
            {
                deviceId = Guid.NewGuid().ToString();
                AppSetting.Set("DeviceId", deviceId);
            }

            return new Device { Info = new DeviceInfo { DeviceId = deviceId } };
        }

        public string GetCloudToken(string realm)
        {
            string url = string.Format("{0}?realm={1}&device_id={2}", this.SignInURL, realm, GetLocalDevice().Info.DeviceId);
            return Http.Post(url, null, 60, null, null);
        }

        public override void Start()
        {
            this.listener = new HttpListener();
            this.listener.Prefixes.Add(string.Format("http://*:{0}/", this.Port));
            this.listener.Start();

            // The thread keeps the listener it was started with, even if a later Start replaces
            // the field.
            HttpListener current = this.listener;
            new Thread(() => { this.Listen(current); }) { IsBackground = true }.Start();
        }

        public override void Stop()
        {
            this.listener.Close();
        }

        private void Listen(HttpListener current)
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = current.GetContext();
                }
                catch (Exception)
                {
                    // GetContext throws once the listener is closed, so this is how Stop ends the
                    // thread.
                    return;
                }

                try
                {
                    // Handlers run on this thread one request at a time; a path of "/browse/"
                    // gives the action "browse".
                    MessageEvent?.Invoke(this, new MessageEventArgs
                    {
                        Action = context.Request.Url.AbsolutePath.Trim('/'),
                        Parameters = context.Request.QueryString
                    });
                }
                catch (Exception ex)
                {
                    Logger.E(LogTag, ex.Message);
                    context.Response.StatusCode = 400;
                }

                // Every response is closed, with the default 200 unless a handler threw.
                context.Response.Close();
            }
        }
    }
}
