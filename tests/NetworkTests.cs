/*
 * Runs the bridge's network methods against an HttpListener on a free loopback port. Its Serve
 * routes give fixed answers and log every request in seen. Download results are read one at a time
 * from the recorded onDownload call. The tests cover the bearer token, failures and checksums,
 * cancelling, uploads, server tracking, and a challenge browser that a 403 opens.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using CefSharp;
using VALSANO;
using Xunit;

namespace Tests {
	public class NetworkTests : IDisposable {
		readonly Window w = Window.Start();
		readonly HttpListener listener = new HttpListener();
		readonly string url = "http://127.0.0.1:" + FreePort() + "/";
		// What the server saw: "METHOD /path | authorization | cookie | body"
		readonly ConcurrentQueue<string> seen = new ConcurrentQueue<string>();

		/// <summary>
		/// Port 0 lets the system pick a free port, which is released at once so the HttpListener
		/// can take it.
		/// </summary>
		static int FreePort() {
			var l = new TcpListener(IPAddress.Loopback, 0);
			l.Start();
			var port = ((IPEndPoint)l.LocalEndpoint).Port;
			l.Stop();
			return port;
		}

		public NetworkTests() {
			listener.Prefixes.Add(url);
			listener.Start();
			Task.Run(() => {
				while (listener.IsListening) {
					HttpListenerContext ctx;
					// GetContext throws once Dispose closes the listener, and that ends the accept
					// loop.
					try { ctx = listener.GetContext(); } catch (Exception) { return; }
					// Each request gets its own task, so a /slow request doesn't hold up the
					// others.
					Task.Run(() => Serve(ctx));
				}
			});
			w.Boot();
			w.Clear();
		}

		void Serve(HttpListenerContext ctx) {
			var req = ctx.Request;
			var res = ctx.Response;
			seen.Enqueue(req.HttpMethod + " " + req.Url.AbsolutePath + " | " + req.Headers["Authorization"] + " | " + req.Headers["Cookie"] + " | " + new StreamReader(req.InputStream).ReadToEnd());
			string body = "";
			switch (req.Url.AbsolutePath) {
			// /jwt answers with a JSON string, and later requests must carry it as a Bearer token.
			case "/jwt": body = "\"tok123\""; break;
			case "/data": body = new string('x', 5000); break;
			case "/fail": res.StatusCode = 500; body = "oops"; break;
			// /slow answers with an empty 200 only after five seconds, which leaves time to cancel
			// it.
			case "/slow": System.Threading.Thread.Sleep(5000); break;
			// Announces a length of 2^60 bytes, then closes without sending a body.
			case "/huge": res.ContentLength64 = 1L << 60; res.Close(); return;
			// Gives 403 unless the request carries exactly the cookie cf=ok.
			case "/guarded": if (req.Headers["Cookie"] != "cf=ok") res.StatusCode = 403; body = "guarded"; break;
			}
			var bytes = Encoding.UTF8.GetBytes(body);
			// Writing can throw once the client has dropped the request, as cancelled requests do;
			// the error is ignored.
			try { res.ContentLength64 = bytes.Length; res.OutputStream.Write(bytes, 0, bytes.Length); res.Close(); } catch (Exception) { }
		}

		public void Dispose() {
			w.Dispose();
			listener.Close();
		}

		/// <summary>
		/// Reads the first recorded onDownload argument and clears the record, so results are read
		/// in turn.
		/// </summary>
		Dictionary<string, object> Received() {
			var data = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>((string)w.Args("onDownload")[0]);
			w.Clear();
			return data;
		}

		[Fact]
		public void DownloadAnswersThePageAndCarriesTheJwt() {
			var js = w.Bridge;
			Assert.True(js.download(url + "jwt", 0, "u0"));
			var data = Received();
			Assert.Equal(0, data["id"]);
			Assert.Equal("u0", data["userData"]);
			Assert.Equal(200, data["status"]);
			Assert.Equal(true, data["complete"]);
			Assert.Equal("\"tok123\"", data["text"]);
			js.download(url + "data", 5, "u5", 25);
			Assert.Contains("\"total\":5000", (string)w.Args("onDownloadProgress")[0]);
			Assert.Equal(5000, ((string)Received()["text"]).Length);
			Assert.Contains(seen, s => s.StartsWith("GET /data | Bearer tok123 |"));
			js.download(url + "fail", 6, "");
			data = Received();
			Assert.Equal(new object[] { 500, false, "oops" }, new[] { data["status"], data["complete"], data["text"] });
			// A closed port gives status 0 and an error entry rather than an exception.
			js.download("http://127.0.0.1:" + FreePort() + "/", 7, "");
			data = Received();
			Assert.Equal(0, data["status"]);
			Assert.NotNull(data["error"]);
		}

		[Fact]
		public void DownloadFileKeepsOnlyAMatchingFile() {
			var js = w.Bridge;
			var dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
			File.WriteAllText(Path.Combine(Path.GetTempPath(), "expected.txt"), "\"tok123\"");
			var checksum = js.fingerprintFile(Path.Combine(Path.GetTempPath(), "expected.txt"));
			// The checksum is the SHA-256 of the text that /jwt serves, so only the first download
			// matches it.
			js.downloadFile(url + "jwt", 8, dir, "ok.txt", "f", checksum);
			Assert.Equal(true, Received()["complete"]);
			Assert.Equal("\"tok123\"", File.ReadAllText(Path.Combine(dir, "ok.txt")));
			js.downloadFile(url + "fail", 9, dir, "bad.txt", "f", checksum);
			Assert.Equal(500, Received()["status"]);
			js.downloadFile(url + "data", 10, dir, "other.txt", "f", checksum);
			var data = Received();
			Assert.Equal(new object[] { false, "checksum mismatch" }, new[] { data["complete"], data["error"] });
			Assert.False(File.Exists(Path.Combine(dir, "other.txt")));
			// A 2^60-byte Content-Length makes downloadLargeFile return false, while the small
			// /jwt body downloads.
			Assert.False(js.downloadLargeFile("/", url + "huge", 11, dir, "huge.bin", ""));
			Assert.True(js.downloadLargeFile("/", url + "jwt", 12, dir, "small.txt", ""));
			Assert.Equal(true, Received()["complete"]);
			Directory.Delete(dir, true);
		}

		[Fact]
		public void CancelStopsTheRequest() {
			var js = w.Bridge;
			js.download(url + "slow", 13, "a");
			js.download(url + "slow", 14, "b");
			// Cancelling 13 answers with id 13 and error cancelled; 14 is answered only after
			// cancelAllDownloads.
			js.cancelDownload(13, "a");
			var data = Received();
			Assert.Equal(new object[] { 13, "cancelled" }, new[] { data["id"], data["error"] });
			js.cancelAllDownloads();
			Assert.Equal(14, Received()["id"]);
		}

		[Fact]
		public void UploadPostsTheBody() {
			Assert.True(w.Bridge.upload(url + "collect", "{\"event\":\"start\"}"));
			Assert.Contains(seen, s => s.StartsWith("POST /collect |") && s.EndsWith("| {\"event\":\"start\"}"));
			Assert.False(w.Bridge.upload("http://127.0.0.1:" + FreePort() + "/", "{}"));
		}

		[Fact]
		public void ServerTrackingTellsThePageOfChanges() {
			w.Bridge.initialize("{\"server\":\"http://127.0.0.1:" + FreePort() + "/\"}");
			Assert.NotNull(w.Sent("onServerUnreachable"));
			// A 500 answer still counts as reachable.
			w.Bridge.initialize("{\"server\":\"" + url + "fail\"}");
			Assert.NotNull(w.Sent("onServerReachable"));
			w.Bridge.stopServerTracking();
			Assert.True(IPAddress.TryParse(w.Bridge.getIPAddress(), out _));
		}

		[Fact]
		public void ChallengeCookiesReachLaterRequests() {
			Assert.True(Task.Run(() => w.Form.LoadCookies()).Wait(5000));
			w.Bridge.download(url + "guarded", 15, "");
			Assert.Equal(403, Received()["status"]);
			Assert.True(SpinWait.SpinUntil(() => Window.UI(() => w.Form.challenge?.Address) == url + "guarded", 5000));
			Assert.False(w.Form.browser.Visible);
			Cef.GetGlobalCookieManager().SetCookie("https://store.example", new CefSharp.Cookie { Name = "cf", Value = "ok", Domain = "127.0.0.1", Path = "/" });
			Window.UI(() => w.Form.challenge.LoadUrl(url + "guarded"));
			// Once the cookie is set, reloading the challenge closes it and shows the browser
			// again, and the next request gets 200.
			Assert.True(SpinWait.SpinUntil(() => Window.UI(() => w.Form.challenge == null && w.Form.browser.Visible), 5000));
			w.Bridge.download(url + "guarded", 16, "");
			Assert.Equal(200, Received()["status"]);
		}
	}
}
