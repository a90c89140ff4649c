/*
 * Runs web requests for the app through WebClientEx and reports them to one IDelegate. Start
 * builds an AsyncRequestData for each request and records it in the shared requests list.
 * OnProgress passes on download progress in quantised steps, and Finish removes the request,
 * disposes its client, fills in status, text or error, and hands it to OnNetworkDataReceived.
 * Cancels find requests in that list by id and user data. Server tracking polls one URL on a timer
 * and reports only changes of reachability; the list's lock also guards that state.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using VALSANO.Utils;
using Timer = System.Timers.Timer;

namespace VALSANO {
	/// <summary>
	/// One request: its id (Type), what the page gave with it, and how it went.
	/// </summary>
	public class AsyncRequestData {
		/// <summary>
		/// The caller's own id for the request; CancelDownload matches on it.
		/// </summary>
		public int Type;
		public string URL;
		public string UserData;
		public string Path;
		public int StatusCode;
		public string Error;
		public long Received;
		public long Total;
		/// <summary>
		/// Set by Start and disposed by Finish.
		/// </summary>
		internal WebClientEx Client;
		internal string Text = "";
		/// <summary>
		/// Progress is reported once per this many percent. LastStep starts at -1 so that the first
		/// progress event is always reported.
		/// </summary>
		internal int Quantisation = 1;
		internal long LastStep = -1;

		public AsyncRequestData(int type, string url, string userData) {
			Type = type;
			URL = url;
			UserData = userData;
		}

		/// <summary>
		/// An HTTP error keeps its status code but also sets Error, so 404 is not complete; a
		/// cancelled request keeps status 0.
		/// </summary>
		public bool isComplete() {
			return Error == null && StatusCode >= 200 && StatusCode < 300;
		}

		public string getText() {
			return Text;
		}

		public string exportData() {
			return new JavaScriptSerializer().Serialize(new Dictionary<string, object> {
				{ "id", Type }, { "url", URL }, { "userData", UserData }, { "status", StatusCode },
				{ "complete", isComplete() }, { "error", Error }, { "path", Path }, { "text", Text }
			});
		}

		/// <summary>
		/// TotalBytesToReceive is -1 when the length is unknown, so Total &gt; 0 keeps progress at
		/// 0 then.
		/// </summary>
		public string exportProgress() {
			return new JavaScriptSerializer().Serialize(new Dictionary<string, object> {
				{ "id", Type }, { "url", URL }, { "userData", UserData }, { "received", Received }, { "total", Total },
				{ "progress", Total > 0 ? (double)Received / Total : 0 }
			});
		}

		public override string ToString() {
			return "#" + Type + " " + URL + " " + StatusCode + (Error != null ? " " + Error : "") + "\n" + Text;
		}
	}

	/// <summary>
	/// Downloads, uploads and server tracking; every request goes through WebClientEx so that the
	/// cookies of SetCookies reach it.
	/// </summary>
	public class Network {
		public interface IDelegate {
			void OnNetworkDataProgress(AsyncRequestData data);
			void OnNetworkDataReceived(AsyncRequestData data);
			void OnServerReachabilityChanged(bool mode);
		}

		private const int TrackingInterval = 10000;
		private readonly IDelegate Delegate;
		private readonly List<AsyncRequestData> requests = new List<AsyncRequestData>();
		private Timer tracker;
		private string trackedServer;
		private bool? reachable;

		public Network(IDelegate obj) {
			Delegate = obj;
		}

		public static void SetCookies(CookieContainer cookies) {
			WebClientEx.Cookies = cookies;
		}

		#region Requests
		/// <summary>
		/// The request goes into the list before it starts, so a cancel can reach it at once. A
		/// Bearer header is added only when a jwt is given.
		/// </summary>
		private AsyncRequestData Start(string url, int id, string userData, string jwt) {
			var data = new AsyncRequestData(id, url, userData) { Client = new WebClientEx { Encoding = Encoding.UTF8 } };
			if (jwt != null) {
				data.Client.Headers[HttpRequestHeader.Authorization] = "Bearer " + jwt;
			}
			data.Client.DownloadProgressChanged += (sender, e) => OnProgress(data, e);
			lock (requests) requests.Add(data);
			return data;
		}

		private void OnProgress(AsyncRequestData data, DownloadProgressChangedEventArgs e) {
			data.Received = e.BytesReceived;
			data.Total = e.TotalBytesToReceive;
			// With Quantisation 10, percentages 0 to 9 are step 0 and 10 to 19 are step 1, so
			// there are at most 11 reports. Math.Max turns 0 or a negative value into 1.
			long step = e.ProgressPercentage / Math.Max(1, data.Quantisation);
			if (step != data.LastStep) {
				data.LastStep = step;
				Delegate.OnNetworkDataProgress(data);
			}
		}

		/// <summary>
		/// Removal happens under the lock before Dispose, so CancelDownload does not reach this
		/// client afterwards. On an HTTP error the body is read into Text and the real status is
		/// kept. Other errors prefer the inner exception's message and leave the status at 0.
		/// Success is recorded as 200 whatever the server sent.
		/// </summary>
		private void Finish(AsyncRequestData data, AsyncCompletedEventArgs e) {
			lock (requests) requests.Remove(data);
			data.Client.Dispose();
			if (e.Cancelled) {
				data.Error = "cancelled";
			} else if (e.Error is WebException we && we.Response is HttpWebResponse response) {
				data.StatusCode = (int)response.StatusCode;
				using (var reader = new StreamReader(response.GetResponseStream())) {
					data.Text = reader.ReadToEnd();
				}
				data.Error = we.Message;
			} else if (e.Error != null) {
				data.Error = (e.Error.InnerException ?? e.Error).Message;
			} else {
				data.StatusCode = 200;
			}
			Delegate.OnNetworkDataReceived(data);
		}

		/// <summary>
		/// Always returns true; the outcome arrives only through OnNetworkDataReceived, with Text
		/// set only on success.
		/// </summary>
		public bool GetRequest(string url, int id, string userData, int quantisation, string jwt) {
			var data = Start(url, id, userData, jwt);
			data.Quantisation = quantisation;
			data.Client.DownloadStringCompleted += (sender, e) => {
				if (e.Error == null && !e.Cancelled) data.Text = e.Result;
				Finish(data, e);
			};
			data.Client.DownloadStringAsync(new Uri(url));
			return true;
		}

		/// <summary>
		/// Downloads to path/name; with a checksum that the file does not match, it is not kept.
		/// </summary>
		public bool DownloadFile(string url, int id, string path, string name, string userData, string jwt, string checksum = null) {
			var data = Start(url, id, userData, jwt);
			data.Path = System.IO.Path.Combine(FileSystem.ExpandPath(path), name);
			FileSystem.PrepareFile(data.Path);
			data.Client.DownloadFileCompleted += (sender, e) => {
				if (e.Error == null && !e.Cancelled && !string.IsNullOrEmpty(checksum)
					&& !string.Equals(checksum, FingerPrint.GetFileHash(data.Path), StringComparison.OrdinalIgnoreCase)) {
					FileSystem.Delete(data.Path);
					data.Error = "checksum mismatch";
				}
				Finish(data, e);
			};
			data.Client.DownloadFileAsync(new Uri(url), data.Path);
			return true;
		}

		/// <summary>
		/// Refuses a file larger than the room left on the drive.
		/// </summary>
		public bool DownloadLargeFile(string drive, string url, int id, string path, string name, string userData) {
			long length = -1;
			try {
				var request = (HttpWebRequest)WebRequest.Create(url);
				request.Method = "HEAD";
				request.CookieContainer = WebClientEx.Cookies;
				using (var response = request.GetResponse()) {
					length = response.ContentLength;
				}
			} catch (WebException) {
			}
			if (length > new DriveInfo(drive).AvailableFreeSpace) {
				return false;
			}
			return DownloadFile(url, id, path, name, userData, null);
		}

		/// <summary>
		/// An empty data cancels every request with the id; otherwise only those with matching user
		/// data are cancelled. Each then finishes through Finish with Error set to "cancelled".
		/// </summary>
		public void CancelDownload(int id, string data) {
			lock (requests) {
				foreach (var request in requests.FindAll(r => r.Type == id && (string.IsNullOrEmpty(data) || data == r.UserData))) {
					request.Client.CancelAsync();
				}
			}
		}

		public void CancelAllDownloads() {
			lock (requests) {
				foreach (var request in requests.ToArray()) {
					request.Client.CancelAsync();
				}
			}
		}

		/// <summary>
		/// A synchronous JSON POST; only a WebException gives false.
		/// </summary>
		public bool Upload(string url, string body) {
			try {
				using (var client = new WebClientEx { Encoding = Encoding.UTF8 }) {
					client.Headers[HttpRequestHeader.ContentType] = "application/json";
					client.UploadString(url, "POST", body);
				}
				return true;
			} catch (WebException) {
				return false;
			}
		}
		#endregion

		#region Server tracking
		/// <summary>
		/// Checks the server now and then every few seconds; the delegate hears of each change.
		/// </summary>
		public void StartServerTracking(string server) {
			StopServerTracking();
			trackedServer = server;
			tracker = new Timer(TrackingInterval);
			tracker.Elapsed += (sender, e) => CheckServer(server);
			tracker.Start();
			Task.Run(() => CheckServer(server));
		}

		/// <summary>
		/// reachable goes back to null, so the next tracking always reports its first result.
		/// </summary>
		public void StopServerTracking() {
			tracker?.Dispose();
			tracker = null;
			trackedServer = null;
			reachable = null;
		}

		/// <summary>
		/// Any HTTP response, even an error status, counts as reachable; only no response, as on a
		/// timeout, counts as down. A result for a server no longer tracked, or one that matches
		/// the last result, is dropped. The delegate is called outside the lock.
		/// </summary>
		private void CheckServer(string server) {
			bool mode;
			try {
				var request = WebRequest.Create(server);
				request.Timeout = 5000;
				using (request.GetResponse()) {
				}
				mode = true;
			} catch (WebException e) {
				mode = e.Response != null;
				e.Response?.Dispose();
			}
			lock (requests) {
				if (server != trackedServer || mode == reachable) {
					return;
				}
				reachable = mode;
			}
			Delegate.OnServerReachabilityChanged(mode);
		}
		#endregion

		public string getIPAddress() {
			foreach (var ni in NetworkInterface.GetAllNetworkInterfaces()) {
				if (ni.OperationalStatus == OperationalStatus.Up && ni.NetworkInterfaceType != NetworkInterfaceType.Loopback) {
					foreach (var address in ni.GetIPProperties().UnicastAddresses) {
						if (address.Address.AddressFamily == AddressFamily.InterNetwork) {
							return address.Address.ToString();
						}
					}
				}
			}
			return IPAddress.Loopback.ToString();
		}
	}
}
