// Stand-in for CefSharp (the Chromium browser control), which no registry serves here.
// It renders nothing and runs no page script: it keeps what the program hands it (the page,
// the bound objects, the scripts it evaluates, the cookies) so that the program's code runs.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows.Forms;
using CefSharp.Enums;

namespace CefSharp.Enums {
	[Flags] public enum DragOperationsMask : uint { None = 0, Copy = 1, Link = 2, Generic = 4, Private = 8, Move = 16, Delete = 32, Every = uint.MaxValue }
	public enum CursorType { Pointer = 0, Cross, Hand, IBeam, Wait, Help }
}

namespace CefSharp.Structs {
	public struct Size { public int Width; public int Height; }
	public struct CursorInfo { public IntPtr Buffer; }
}

namespace CefSharp.Internals {
	public interface IJavascriptCallback { }
}

namespace CefSharp {
	[Flags] public enum CefEventFlags : uint { None = 0, CapsLockOn = 1, ShiftDown = 2, ControlDown = 4, AltDown = 8 }
	public enum KeyType { RawKeyDown = 0, KeyDown, KeyUp, Char }
	public enum CefFocusSource { FocusSourceNavigation = 0, FocusSourceSystem }

	public interface IRequestContext { }
	public interface IBeforeDownloadCallback { }
	public interface IDownloadItemCallback { }
	public interface IRequestHandler { }
	public class DownloadItem { public bool IsCancelled { get; set; } }
	public class DraggableRegion { }
	public class JavascriptResponse { public bool Success { get; set; } }
	public class Cookie { public string Name { get; set; } public string Value { get; set; } public string Domain { get; set; } public string Path { get; set; } }

	public class AddressChangedEventArgs : EventArgs {
		public AddressChangedEventArgs(string address) { Address = address; }
		public string Address { get; }
	}
	public class LoadingStateChangedEventArgs : EventArgs {
		public LoadingStateChangedEventArgs(bool isLoading) { IsLoading = isLoading; }
		public bool IsLoading { get; }
	}
	public class ConsoleMessageEventArgs : EventArgs { public string Message { get; set; } }
	public class StatusMessageEventArgs : EventArgs { public string Value { get; set; } }
	public class TitleChangedEventArgs : EventArgs { public string Title { get; set; } }

	public interface IWebBrowser { }

	/// <summary>A frame: the scripts evaluated in it are kept in order and written to the console.</summary>
	public interface IFrame {
		Task<JavascriptResponse> EvaluateScriptAsync(string script);
	}
	public class Frame : IFrame {
		public readonly List<string> Scripts = new List<string>();
		/// <summary>
		/// Unlike CefSharp, which runs the script in the page and returns its result, this stub
		/// only records and prints the script and always answers Success = true.
		/// </summary>
		public Task<JavascriptResponse> EvaluateScriptAsync(string script) {
			lock (Scripts) Scripts.Add(script);
			Console.WriteLine("[Page] " + script);
			return Task.FromResult(new JavascriptResponse { Success = true });
		}
	}
	public interface IBrowser {
		bool IsPopup { get; }
		List<string> GetFrameIdentifiers();
		IFrame GetFrame(string identifier);
	}
	internal class Browser : IBrowser {
		public readonly Frame MainFrame = new Frame();
		/// <summary>
		/// IsPopup is fixed to false and a single frame, "main", is listed, where CefSharp reports
		/// the real popup state and every frame of the page.
		/// </summary>
		public bool IsPopup => false;
		public List<string> GetFrameIdentifiers() { return new List<string> { "main" }; }
		public IFrame GetFrame(string identifier) { return identifier == "main" ? MainFrame : null; }
	}

	public interface IDragData { IList<string> FileNames { get; } }
	public class DragData : IDragData {
		public DragData(params string[] files) { FileNames = new List<string>(files); }
		public IList<string> FileNames { get; }
	}

	public interface IKeyboardHandler {
		bool OnKeyEvent(IWebBrowser chromiumWebBrowser, IBrowser browser, KeyType type, int windowsKeyCode, int nativeKeyCode, CefEventFlags modifiers, bool isSystemKey);
		bool OnPreKeyEvent(IWebBrowser chromiumWebBrowser, IBrowser browser, KeyType type, int windowsKeyCode, int nativeKeyCode, CefEventFlags modifiers, bool isSystemKey, ref bool isKeyboardShortcut);
	}
	public interface IDownloadHandler {
		bool CanDownload(IWebBrowser chromiumWebBrowser, IBrowser browser, string url, string requestMethod);
		void OnBeforeDownload(IWebBrowser chromiumWebBrowser, IBrowser browser, DownloadItem downloadItem, IBeforeDownloadCallback callback);
		void OnDownloadUpdated(IWebBrowser chromiumWebBrowser, IBrowser browser, DownloadItem downloadItem, IDownloadItemCallback callback);
	}
	public interface IDragHandler {
		bool OnDragEnter(IWebBrowser chromiumWebBrowser, IBrowser browser, IDragData dragData, DragOperationsMask mask);
		void OnDraggableRegionsChanged(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, IList<DraggableRegion> regions);
	}
	public interface IDisplayHandler {
		void OnAddressChanged(IWebBrowser chromiumWebBrowser, AddressChangedEventArgs addressChangedArgs);
		bool OnAutoResize(IWebBrowser chromiumWebBrowser, IBrowser browser, CefSharp.Structs.Size newSize);
		void OnTitleChanged(IWebBrowser chromiumWebBrowser, TitleChangedEventArgs titleChangedArgs);
		void OnFaviconUrlChange(IWebBrowser chromiumWebBrowser, IBrowser browser, IList<string> urls);
		void OnFullscreenModeChange(IWebBrowser chromiumWebBrowser, IBrowser browser, bool fullscreen);
		void OnLoadingProgressChange(IWebBrowser chromiumWebBrowser, IBrowser browser, double progress);
		bool OnTooltipChanged(IWebBrowser chromiumWebBrowser, ref string text);
		void OnStatusMessage(IWebBrowser chromiumWebBrowser, StatusMessageEventArgs statusMessageArgs);
		bool OnConsoleMessage(IWebBrowser chromiumWebBrowser, ConsoleMessageEventArgs consoleMessageArgs);
		bool OnCursorChange(IWebBrowser chromiumWebBrowser, IBrowser browser, IntPtr cursor, CursorType type, CefSharp.Structs.CursorInfo customCursorInfo);
	}
	public interface IFocusHandler {
		void OnGotFocus(IWebBrowser chromiumWebBrowser, IBrowser browser);
		bool OnSetFocus(IWebBrowser chromiumWebBrowser, IBrowser browser, CefFocusSource source);
		void OnTakeFocus(IWebBrowser chromiumWebBrowser, IBrowser browser, bool next);
	}

	public class JavascriptBindingSettings { public bool LegacyBindingEnabled { get; set; } }
	/// <summary>Keeps each bound object under its name.</summary>
	public class JavascriptObjectRepository {
		public readonly Dictionary<string, object> Objects = new Dictionary<string, object>();
		public JavascriptBindingSettings Settings { get; } = new JavascriptBindingSettings();
		/// <summary>
		/// isAsync is ignored and the object is only stored, so nothing is exposed to page script
		/// as it is in CefSharp.
		/// </summary>
		public void Register(string name, object objectToBind, bool isAsync) { Objects[name] = objectToBind; }
	}

	public interface ICookieVisitor : IDisposable {
		bool Visit(Cookie cookie, int count, int total, ref bool deleteCookie);
	}
	/// <summary>One cookie list shared by every browser.</summary>
	public class CookieManager {
		private readonly List<KeyValuePair<string, Cookie>> cookies = new List<KeyValuePair<string, Cookie>>();
		/// <summary>
		/// The cookie is kept under the given URL without checks and true comes back at once, where
		/// CefSharp sets it asynchronously and can refuse an invalid one.
		/// </summary>
		public bool SetCookie(string url, Cookie cookie) {
			lock (cookies) cookies.Add(new KeyValuePair<string, Cookie>(url, cookie));
			return true;
		}
		/// <summary>
		/// Cookies match when their stored URL is a prefix of url, and Domain, Path,
		/// includeHttpOnly and deleteCookie are ignored. The visitor runs on the caller's thread,
		/// where CefSharp matches by domain and path and visits on its own thread.
		/// </summary>
		public bool VisitUrlCookies(string url, bool includeHttpOnly, ICookieVisitor visitor) {
			List<Cookie> found;
			lock (cookies) found = cookies.FindAll(c => url.StartsWith(c.Key, StringComparison.OrdinalIgnoreCase)).ConvertAll(c => c.Value);
			bool delete = false;
			for (int i = 0; i < found.Count && visitor.Visit(found[i], i, found.Count, ref delete); i++) { }
			visitor.Dispose();
			return true;
		}
	}
	public static class Cef {
		private static readonly CookieManager cookieManager = new CookieManager();
		public static CookieManager GetGlobalCookieManager() { return cookieManager; }
	}
}

namespace CefSharp.Handler {
	public class RequestHandler : IRequestHandler { }
}

namespace CefSharp.WinForms {
	/// <summary>
	/// The browser control. Loading sets the address and raises AddressChanged and
	/// LoadingStateChanged; a key pressed in the control reaches the keyboard handler.
	/// </summary>
	public class ChromiumWebBrowser : Control, IWebBrowser {
		private readonly Browser browser = new Browser();
		public ChromiumWebBrowser(string address, IRequestContext requestContext) { Address = address; }
		public string Address { get; private set; }
		public string Html { get; private set; }
		public JavascriptObjectRepository JavascriptObjectRepository { get; } = new JavascriptObjectRepository();
		public IKeyboardHandler KeyboardHandler { get; set; }
		public IDisplayHandler DisplayHandler { get; set; }
		public IDragHandler DragHandler { get; set; }
		public IFocusHandler FocusHandler { get; set; }
		public IDownloadHandler DownloadHandler { get; set; }
		public IRequestHandler RequestHandler { get; set; }
		public event EventHandler<AddressChangedEventArgs> AddressChanged;
		public event EventHandler<LoadingStateChangedEventArgs> LoadingStateChanged;

		public IBrowser GetBrowser() { return browser; }
		public void LoadHtml(string html, string url) { Html = html; LoadUrl(url); }
		/// <summary>
		/// Nothing is loaded and the events fire synchronously on the caller's thread, where
		/// CefSharp navigates asynchronously and raises them from its own threads.
		/// </summary>
		public void LoadUrl(string url) {
			Address = url;
			LoadingStateChanged?.Invoke(this, new LoadingStateChangedEventArgs(true));
			AddressChanged?.Invoke(this, new AddressChangedEventArgs(url));
			DisplayHandler?.OnAddressChanged(this, new AddressChangedEventArgs(url));
			LoadingStateChanged?.Invoke(this, new LoadingStateChangedEventArgs(false));
		}
		/// <summary>
		/// Only OnPreKeyEvent is called, with native code 0 and isSystemKey false, where CefSharp
		/// also calls OnKeyEvent.
		/// </summary>
		protected override void OnKeyDown(KeyEventArgs e) {
			base.OnKeyDown(e);
			var modifiers = (e.Control ? CefEventFlags.ControlDown : 0) | (e.Alt ? CefEventFlags.AltDown : 0) | (e.Shift ? CefEventFlags.ShiftDown : 0);
			bool shortcut = false;
			e.Handled = KeyboardHandler != null && KeyboardHandler.OnPreKeyEvent(this, browser, KeyType.RawKeyDown, (int)e.KeyCode, 0, modifiers, false, ref shortcut);
		}
	}
}
