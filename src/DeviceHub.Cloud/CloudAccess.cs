/*
 * Uploads a byte range of a locally stored content item to a remote URI by HTTP POST, using a
 * cloud token fetched from the device server on each call. The cancellation token given to
 * SetCancellationToken both ends the request wait and closes the file. If the file or its lookup
 * fails, it posts a ret=104 report to the same URI instead, retrying that report on failure.
 */
using System;
using System.IO;
using System.Security;
using System.Threading;
using DeviceHub.Common;
using DeviceHub.Common.Diagnostics;
using DeviceHub.Content;

namespace DeviceHub.Cloud
{
	public class CloudAccess: ICloudAccess, ICancellable
	{
		private const int RETRY_INIT_TIME = 0;
		/// <summary>
		/// Counting from RETRY_INIT_TIME 0, the report is tried at most three times: attempts 0, 1
		/// and 2.
		/// </summary>
		private const int RETRY_MAX_TIMES = 2;
		private const string TAG = "CloudAccess";
		private string _token;
		private CancellationToken ct;
		private ContentLibrary _cl;

		public CloudAccess(ContentLibrary cl, string token)
		{
			_cl = cl;
			_token = token;
		}

		public void Upload(string remoteUri, ContentCategory category, string itemID, int offset, int size)
		{
			string url = string.Empty;
			try
			{
				// The token is stored in the field so that SendNotFound reuses the freshly fetched
				// token.
				_token = ((DeviceServer)Factory.Get("DeviceServer")).GetCloudToken(Consts.CLOUD_ACCESS_REALM);
				url = string.Format("{0}&lpsust={1}", remoteUri, _token);

				var localPath = _cl.GetContentUrl(category, itemID);
				var extension = Path.GetExtension(localPath);
				var fsStream = new FileStream(localPath, FileMode.Open, FileAccess.Read);
				// Closing the stream on cancellation makes any pending read fail, so the upload
				// stops.
				ct.Register(() =>
				{
					fsStream.Close();
				});

				Http.Req(url, "POST", fsStream,
					offset, size, 15 * 60, null, ContentTypeHelper.Instance().GetType(extension),
					ct.WaitHandle, Http.ProxyUsage.Auto);
				fsStream.Close();
			}
			catch(IOException ex)
			{
				SendNotFound(remoteUri, RETRY_INIT_TIME);
				Logger.E(TAG, ex.Message);
			}
			catch(ArgumentException ex)
			{
				SendNotFound(remoteUri, RETRY_INIT_TIME);
				Logger.E(TAG, ex.Message);
			}
			catch(NotSupportedException ex)
			{
				SendNotFound(remoteUri, RETRY_INIT_TIME);
				Logger.E(TAG, ex.Message);
			}
			catch(SecurityException ex)
			{
				SendNotFound(remoteUri, RETRY_INIT_TIME);
				Logger.E(TAG, ex.Message);
			}
			catch(UnauthorizedAccessException ex)
			{
				SendNotFound(remoteUri, RETRY_INIT_TIME);
				Logger.E(TAG, ex.Message);
			}
			catch (SharedFolderEmptyException ex)
			{
				SendNotFound(remoteUri, RETRY_INIT_TIME);
				Logger.E(TAG, ex.Message);
			}
			catch(OperationCanceledException)
			{
				// NOTING
			}
			catch(Exception ex)
			{
				// Other failures are only logged, with no report sent to the remote URI.
				Logger.E(TAG, ex.Message);
			}
		}

		public void SetCancellationToken(CancellationToken ct)
		{
			this.ct = ct;
		}

		private void SendNotFound(string remoteUri, int retryTime)
		{
			string url = string.Format("{0}&ret=104&lpsust={1}", remoteUri, _token);
			try
			{
				Http.Post(url, null, 900, null, ct.WaitHandle);
			}
			catch(Exception ex)
			{
				Logger.E(TAG, ex.Message);
				if(retryTime < RETRY_MAX_TIMES)
				{
					// Each retry happens only after the previous attempt has failed, and uses the
					// incremented count.
					SendNotFound(remoteUri, ++retryTime);
				}
			}
		}

	}
}
