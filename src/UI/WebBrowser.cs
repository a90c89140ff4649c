/*
 * Builds a CefSharp Chromium control for WinForms whose handlers refuse every download, let a
 * subscriber accept or cancel file drags and decide when the page may take focus. The full
 * constructor exposes the form's bridge object to script as "Native" before loading HTML, and the
 * getters cast handlers back to their concrete types.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

using VALSANO;
using VALSANO.Utils;
using VALSANO.Helper;
using VALSANO.Net;
using VALSANO.Net.Data;
using VALSANO.Net.Data.Models;
using CefSharp;
using CefSharp.Enums;
using CefSharp.WinForms;

namespace VALSANO.UI {
	public class WebBrowserDownloadHandler : IDownloadHandler {
		public void OnBeforeDownload(IWebBrowser browserControl, IBrowser browser, DownloadItem downloadItem, IBeforeDownloadCallback callback) {
			// Cancelled before it starts; the callback is never continued, so nothing is saved.
			downloadItem.IsCancelled = true;
		}
		public void OnDownloadUpdated(IWebBrowser browserControl, IBrowser browser, DownloadItem downloadItem, IDownloadItemCallback callback) {

		}
		/// <summary>
		/// Returning false refuses a download for any URL and request method.
		/// </summary>
		bool IDownloadHandler.CanDownload(IWebBrowser chromiumWebBrowser, IBrowser browser, string url, string requestMethod) {
			return false;
		}
	}
	public class WebBrowserDragHandler : IDragHandler {
		/// <summary>
		/// A handler returns true to accept the dragged file paths.
		/// </summary>
		public delegate bool OnDragEnterHandler(string[] files);

		public event OnDragEnterHandler OnDragBegin;

		public bool OnDragEnter(IWebBrowser browserControl, IBrowser browser, IDragData dragData, DragOperationsMask mask) {
			// The file names are copied into an array so subscribers get a plain string[].
			string[] files = new string[dragData.FileNames.Count];
			dragData.FileNames.CopyTo(files, 0);
			// CEF cancels the drag on true: a subscriber returning true gives false and the drag
			// proceeds, false gives true and cancels; with no subscriber, null falls to "?? true"
			// and cancels.
			return !OnDragBegin?.Invoke(files) ?? true;
		}

		public void OnDraggableRegionsChanged(IWebBrowser browserControl, IBrowser browser, IList<DraggableRegion> regions) {
			Console.WriteLine("OnDraggableRegionsChanged");
		}

		void IDragHandler.OnDraggableRegionsChanged(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, IList<DraggableRegion> regions) {
		}
	}

	public class WebBrowserDisplayHandler : IDisplayHandler {
		public void OnAddressChanged(IWebBrowser browserControl, AddressChangedEventArgs addressChangedArgs) {

		}

		public bool OnAutoResize(IWebBrowser browserControl, IBrowser browser, CefSharp.Structs.Size newSize) {
			return false;
		}

		/// <summary>
		/// Returning true marks the message handled, keeping it out of the default console output.
		/// </summary>
		public bool OnConsoleMessage(IWebBrowser browserControl, ConsoleMessageEventArgs consoleMessageArgs) {
			return true;
		}

		public void OnFaviconUrlChange(IWebBrowser browserControl, IBrowser browser, IList<string> urls) {
		}

		public void OnFullscreenModeChange(IWebBrowser browserControl, IBrowser browser, bool fullscreen) {
		}

		public void OnLoadingProgressChange(IWebBrowser chromiumWebBrowser, IBrowser browser, double progress) {
		}

		public void OnStatusMessage(IWebBrowser browserControl, StatusMessageEventArgs statusMessageArgs) {
		}

		public void OnTitleChanged(IWebBrowser browserControl, TitleChangedEventArgs titleChangedArgs) {
		}

		public bool OnTooltipChanged(IWebBrowser browserControl, string text) {
			return false;
		}

		public bool OnTooltipChanged(IWebBrowser browserControl, ref string text) {
			return false;
		}

		bool IDisplayHandler.OnCursorChange(IWebBrowser chromiumWebBrowser, IBrowser browser, IntPtr cursor, CursorType type, CefSharp.Structs.CursorInfo customCursorInfo) {
			// Returning true reports the cursor change as handled, so CEF applies no cursor of its
			// own.
			return true;
		}
	}
	public class WebBrowserFocusHandler : IFocusHandler {
		public void OnGotFocus(IWebBrowser chromiumWebBrowser, IBrowser browser) {
		}

		/// <summary>
		/// CEF cancels focus on true: popups may always take focus, other browsers refuse it when
		/// navigation asks and accept it from other sources.
		/// </summary>
		public bool OnSetFocus(IWebBrowser chromiumWebBrowser, IBrowser browser, CefFocusSource source) {
			if(browser.IsPopup)
				return false;
			return source == CefFocusSource.FocusSourceNavigation;
		}

		public void OnTakeFocus(IWebBrowser chromiumWebBrowser, IBrowser browser, bool next) {
		}
	}
	public class WebBrowser : ChromiumWebBrowser {
		/// <summary>
		/// The base starts on an empty address; content comes later from LoadHtml, which shows html
		/// under url as its address.
		/// </summary>
		public WebBrowser(string url, string html, HTMLForm form) : base("", null) {
			BackColor = Color.White;

			SetStyle(ControlStyles.Selectable, false);

			// Legacy binding exposes registered objects without a bind call from script, so
			// "Native" is registered before any page loads.
			JavascriptObjectRepository.Settings.LegacyBindingEnabled = true;
			JavascriptObjectRepository.Register("Native", form.GetJSBridge(), false);

			KeyboardHandler = new WebBrowserKeyboardHandler();
			DisplayHandler = new WebBrowserDisplayHandler();
			DragHandler = new WebBrowserDragHandler();
			FocusHandler = new WebBrowserFocusHandler();
			DownloadHandler = new WebBrowserDownloadHandler();
			RequestHandler = new WebBrowserRequestHandler();

			AllowDrop = false;

			this.LoadHtml(html, url);
		}
		/// <summary>
		/// No bridge object and no display, drag, focus, keyboard or download handler are set here.
		/// </summary>
		public WebBrowser(string url, HTMLForm form) : base("", null) {
			RequestHandler = new WebBrowserRequestHandler();
			LoadUrl(url);
		}
		/// <summary>
		/// The cast throws if DragHandler has been replaced by a different type.
		/// </summary>
		public WebBrowserDragHandler getDragHandler() {
			return (WebBrowserDragHandler)DragHandler;
		}
		public WebBrowserKeyboardHandler getKeyboardHandler() {
			return (WebBrowserKeyboardHandler)KeyboardHandler;
		}
		/// <summary>
		/// Paired with the non-selectable style, this keeps focus rectangles from being drawn.
		/// </summary>
		protected override bool ShowFocusCues => false;
	}
}
