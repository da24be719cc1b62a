/*
 * Listens for "upload" messages from the device server while started, and runs each one through
 * the ICloudAccess on its own background thread. The ICloudAccess shares one
 * CancellationTokenSource with this server, so Stop cancels uploads that are still running. Start
 * replaces a source that was already cancelled, so later uploads do not start out cancelled.
 */
using System;
using System.Threading;
using DeviceHub.Content;

namespace DeviceHub.Cloud
{
	public class CloudAccessServer: ServerBase
	{
		private ICloudAccess _ca;
		private CancellationTokenSource cts = new CancellationTokenSource();

		public CloudAccessServer(ICloudAccess ca)
		{
			_ca = ca;
			_ca.SetCancellationToken(cts.Token);
		}

		private void CloudAccessServer_MessageEvent(object sender, MessageEventArgs e)
		{
			switch(e.Action)
			{
				case "upload":
					var str_type = e.Parameters["type"];
					string itemId = e.Parameters["id"];
					// These conversions run on the event thread before the upload thread starts,
					// so bad numbers fail here.
					int offset = Convert.ToInt32(e.Parameters["offset"]);
					int size = Convert.ToInt32(e.Parameters["size"]);
					string remoteUri = e.Parameters["temp_url"];

					var category = ContentHelper.GetContentCategory(str_type);

					new Thread(() =>
					{
						_ca.Upload(remoteUri, category, itemId, offset, size);
					}){ IsBackground = true }.Start();
					break;
			}
		}

		public override void Start()
		{
			if (cts.IsCancellationRequested)
			{
				cts = new CancellationTokenSource();
				_ca.SetCancellationToken(cts.Token);
			}

			IDeviceServer ds = (DeviceServer)Factory.Get("DeviceServer");
			ds.MessageEvent += CloudAccessServer_MessageEvent;
		}

		public override void Stop()
		{
			IDeviceServer ds = (DeviceServer)Factory.Get("DeviceServer");
			ds.MessageEvent -= CloudAccessServer_MessageEvent;
			cts.Cancel();
		}
	}
}
