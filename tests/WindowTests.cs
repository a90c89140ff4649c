/*
 * Drives the main window through the bridge, its WinForms controls and the browser's handlers,
 * then checks what reaches the page, the settings store and the registry. Each test opens a window
 * with Window.Start and usually calls Boot to play the page's startup. It then reads the scripts
 * sent to the frame with Sent or Args, which poll until a timeout. Because the window lives on a
 * single UI thread, control state is read and changed through Window.UI, and SpinWait polls on
 * that thread. Tests run one at a time because they share settings, console output and registry
 * keys.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using CefSharp;
using Microsoft.Win32;
using VALSANO;
using Xunit;
using Settings = com.garnofen.updater.Properties.Settings;

namespace Tests {
	public class WindowTests {
		/// <summary>
		/// Takes the argument as an object because Args yields objects; nested JSON strings such as
		/// identifiers need a second decoding pass.
		/// </summary>
		static Dictionary<string, object> Json(object str) {
			return new JavaScriptSerializer().Deserialize<Dictionary<string, object>>((string)str);
		}

		[Fact]
		public void StartLoadsThePageRegistersTheBridgeAndTheScheme() {
			// Console output is captured so the trace written under -debug can be checked after
			// the window closes; the finally block restores it and turns debugging off for later
			// tests.
			var output = new StringWriter();
			var stdout = Console.Out;
			Console.SetOut(output);
			try {
				using (var w = Window.Start("-debug")) {
					var page = File.ReadAllText(Path.Combine(FileSystem.ResPath, "page.html"));
					Assert.Contains("const BRIDGE_VERSION = 1;", w.Form.browser.Html);
					Assert.Contains("<div id='ks_debug'", w.Form.browser.Html);
					// The shown page equals page.html with two changes: BRIDGE_VERSION goes from 0
					// to 1, and a debug block is inserted just before ks_win_top, which is cut out
					// here by its position.
					Assert.Equal(page.Replace("const BRIDGE_VERSION = 0;", "const BRIDGE_VERSION = 1;"), w.Form.browser.Html.Replace(w.Form.browser.Html.Substring(w.Form.browser.Html.IndexOf("<div id='ks_debug'"), w.Form.browser.Html.IndexOf("<div id='ks_win_top'") - w.Form.browser.Html.IndexOf("<div id='ks_debug'")), ""));
					Assert.Same(w.Bridge, w.Form.browser.JavascriptObjectRepository.Objects["Native"]);
					Assert.True(w.Form.browser.Parent.Visible);
					Assert.NotNull(w.Form.MainMenuStrip);
					foreach (var name in new[] { "closeButton", "minimizeButton", "maximizeButton" }) Assert.NotNull(w.Find(name));
				}
			} finally {
				Console.SetOut(stdout);
				FileSystem.DebugLevel = FileSystem.DebugTarget.NONE;
			}
			Assert.Contains("[UI] Adding to Form", output.ToString());
			// Starting also registers the updater URL scheme for the current user; its open
			// command runs this executable with the URL as the quoted first argument.
			var command = FileSystem.ReadRegistryKey("Software\\Classes\\updater\\shell\\open\\command", "", FileSystem.RegistryDomain.USER);
			Assert.Equal("\"" + Application.ExecutablePath + "\" \"%1\"", command);
		}

		[Fact]
		public void PageBootSendsInitAndRevealsTheWindow() {
			// With an empty stored Version, this start is reported as firstLaunch.
			Settings.Default["Version"] = "";
			using (var w = Window.Start()) {
				Assert.False(w.Form.isVisible());
				w.Boot("{\"version\":1}");
				var init = Json(w.Args("onInit")[0]);
				Assert.Equal(1, init["version"]);
				Assert.Equal(true, init["firstLaunch"]);
				// Equal compares two booleans: a non-empty user name must give a 32-character user
				// identifier, and an empty name must not.
				Assert.Equal(Environment.UserName.Length > 0, Json(init["identifiers"])["user"].ToString().Length == 32);
				Assert.True(w.Form.isVisible());
			}
			var stored = Settings.Default["JSON"];
			// Settings stored encrypted with the flag false are read on the next start;
			// hasStatusItem together with -login leaves the window hidden after boot.
			Settings.Default["JSON"] = FileSystem.Encrypt("{\"hasStatusItem\":true}", false);
			try {
				using (var w = Window.Start("-login")) {
					w.Boot();
					Assert.True(w.Form.hasStatusItem());
					Assert.False(w.Form.isVisible());
				}
			} finally {
				// The saved settings are put back even when an assert fails, so later tests start
				// from the same store.
				Settings.Default["JSON"] = stored;
			}
		}

		[Fact]
		public void UrlEventsWaitUntilThePageEnablesThem() {
			// The URL carries Base64 JSON after the scheme; onURLEvent receives the scheme and the
			// decoded JSON.
			using (var w = Window.Start("updater:" + Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes("{\"id\":7}")))) {
				w.Boot();
				// The event is held back, not dropped: it arrives only once
				// setURLEventsEnabled(true) is called.
				Assert.Null(w.Sent("onURLEvent", 300));
				w.Bridge.setURLEventsEnabled(true);
				Assert.Equal(new object[] { "updater", "{\"id\":7}" }, w.Args("onURLEvent"));
			}
			using (var w = Window.Start("C:\\Users\\me\\file.zip")) {
				w.Boot();
				Window.UI(() => w.Bridge.setURLEventsEnabled(true));
				var args = w.Args("onURLEvent");
				Assert.Equal("arguments", args[0]);
				// A plain file path arrives as an arguments event, with its backslashes turned
				// into forward slashes.
				Assert.Equal(new object[] { "C:/Users/me/file.zip" }, ((System.Collections.ArrayList)Json(args[1])["args"]).ToArray());
			}
		}

		[Fact]
		public void StoredSettingsAreEncryptedAndComeBackOnInit() {
			using (var w = Window.Start()) {
				w.Bridge.storeSettings("{\"theme\":\"blue\"}");
				var stored = (string)Settings.Default["JSON"];
				// The stored value hides the plain text, yet Decrypt with false restores it
				// exactly; the next window hands it to the page as the settings field of onInit.
				Assert.DoesNotContain("blue", stored);
				Assert.Equal("{\"theme\":\"blue\"}", FileSystem.Decrypt(stored, false));
			}
			using (var w = Window.Start()) {
				w.Boot();
				Assert.Equal("{\"theme\":\"blue\"}", Json(w.Args("onInit")[0])["settings"]);
			}
		}

		[Fact]
		public void TitleBarButtonsAndWindowCalls() {
			using (var w = Window.Start()) {
				w.Boot();
				var screen = Screen.PrimaryScreen.Bounds.Size;
				// A left double click (click count 2) on the title bar makes the window fill the
				// primary screen.
				Window.UI(() => Window.Raise(w.Find("titleBar"), "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 2, 5, 5, 0)));
				Assert.True(SpinWait(() => w.Form.Size == screen));
				Window.UI(() => ((Button)w.Find("minimizeButton")).PerformClick());
				Assert.True(SpinWait(() => w.Form.WindowState == FormWindowState.Minimized));
				Assert.False(w.Bridge.isWindowVisible());
				Window.UI(() => ((Button)w.Find("maximizeButton")).PerformClick());
				// The maximize button brings a minimized window back at full-screen size.
				Assert.True(SpinWait(() => w.Form.WindowState != FormWindowState.Minimized && w.Form.Size == screen));
				Window.UI(() => w.Bridge.hideWindow());
				Assert.True(SpinWait(() => !w.Bridge.isWindowVisible()));
				Window.UI(() => w.Bridge.showWindow());
				Assert.True(SpinWait(() => w.Bridge.isWindowVisible()));
				Window.UI(() => w.Bridge.busy(true));
				Assert.True(w.Bridge.IsBusy);
				// Answer is queued before alert because alert opens a modal box that blocks the UI
				// call until OK is clicked.
				Window.Answer("OK");
				Window.UI(() => w.Bridge.alert("Saved"));
				// With a status item shown, the close button leaves the form hidden instead of
				// ending the app.
				Window.UI(() => { w.Form.setStatusItemVisible(true); ((Button)w.Find("closeButton")).PerformClick(); });
				Assert.False(w.Form.Visible);
			}
		}

		[Fact]
		public void KeysInTheBrowserReachTheMenu() {
			using (var w = Window.Start()) {
				w.Boot();
				var keys = w.Form.browser.getKeyboardHandler();
				bool shortcut = false;
				Window.UI(() => w.Form.Activate());
				Window.UI(() => w.Bridge.appendToLog("line one"));
				// Ctrl+Shift+D is consumed, because the handler returns true, and exports the log
				// as the argument of help_exportDebugData.
				Assert.True(Window.UI(() => keys.OnPreKeyEvent(w.Form.browser, null, KeyType.RawKeyDown, (int)Keys.D, 0, CefEventFlags.ControlDown | CefEventFlags.ShiftDown, false, ref shortcut)));
				Assert.Equal("line one\n", w.Args("help_exportDebugData")[0]);
				Window.UI(() => keys.OnPreKeyEvent(w.Form.browser, null, KeyType.RawKeyDown, (int)Keys.Oemcomma, 0, CefEventFlags.ControlDown, false, ref shortcut));
				Assert.NotNull(w.Sent("openPreferences"));
				var file = (ToolStripMenuItem)w.Form.MainMenuStrip.Items[0];
				Window.UI(() => file.ShowDropDown());
				// Escape closes an open menu; a click in the page body closes it too, but
				// asynchronously, hence the SpinWait.
				Window.UI(() => keys.OnPreKeyEvent(w.Form.browser, null, KeyType.RawKeyDown, (int)Keys.Escape, 0, 0, false, ref shortcut));
				Assert.False(file.DropDown.Visible);
				Window.UI(() => file.ShowDropDown());
				w.Bridge.onBodyClick();
				Assert.True(SpinWait(() => !file.DropDown.Visible));
				w.Form.AutoHideMenu = true;
				// With AutoHideMenu set, deactivating the menu hides the whole menu strip.
				Window.UI(() => w.Form.menuStrip1_MenuDeactivate(null, null));
				Assert.False(w.Form.MainMenuStrip.Visible);
			}
		}

		/// <summary>
		/// Polls the condition on the UI thread for up to five seconds and returns false on
		/// timeout, so the assert fails.
		/// </summary>
		static bool SpinWait(Func<bool> condition) {
			return System.Threading.SpinWait.SpinUntil(() => Window.UI(condition), 5000);
		}

		[Fact]
		public void ThemeAndAccentColourComeFromTheRegistry() {
			// AppsUseLightTheme 0 means dark; ColorPrevalence 1 turns the accent colour on.
			using (var key = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize"))
				key.SetValue("AppsUseLightTheme", 0, RegistryValueKind.DWord);
			using (var key = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\DWM")) {
				key.SetValue("AccentColor", unchecked((int)0xFF332211), RegistryValueKind.DWord);
				key.SetValue("ColorPrevalence", 1, RegistryValueKind.DWord);
			}
			try {
				using (var w = Window.Start()) {
					w.Boot();
					Assert.Equal("dark", w.Bridge.getTheme());
					// The DWORD's bytes reach the page lowest first: 0xFF332211 becomes 0x11,
					// 0x22, 0x33, 0xFF.
					Assert.Equal(new object[] { 0x11, 0x22, 0x33, 0xFF }, w.Args("onAccentColorChange"));
					Window.UI(() => w.Form.OnAppearanceChange(w.Form.GetWindowsThemeName()));
					Assert.Equal(new object[] { "dark" }, w.Args("onAppearanceChange"));
				}
			} finally {
				// Removes the whole Personalize and DWM keys, not only the values this test wrote.
				Registry.CurrentUser.DeleteSubKeyTree(@"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize");
				Registry.CurrentUser.DeleteSubKeyTree(@"Software\Microsoft\Windows\DWM");
			}
		}

		[Fact]
		public void StatusItemShowsTheWindowAndTakesItsIcons() {
			using (var w = Window.Start()) {
				w.Boot();
				Window.UI(() => { w.Bridge.setStatusItemVisible(true); w.Bridge.setStatusItemEnabled(false); w.Bridge.setStatusItemImage("idle"); });
				Assert.True(w.Form.hasStatusItem());
				Assert.NotNull(w.Form.statusItem.Icon);
				// notify fills the balloon text; hiding the form first lets the click below show
				// that the icon brings it back.
				Window.UI(() => { w.Bridge.notify("Update", "Ready to install", ""); w.Form.setHidden(true); });
				Assert.Equal("Ready to install", w.Form.statusItem.BalloonTipText);
				// A single left click on the tray icon makes the window visible again.
				Window.UI(() => Window.Raise(w.Form.statusItem, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, 0, 0, 0)));
				Assert.True(w.Form.isVisible());
			}
		}

		[Fact]
		public void LaunchAtLoginWritesAndRemovesTheRunValue() {
			const string run = "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Run";
			// Creates the Run key if it is absent before the bridge writes into it.
			Registry.CurrentUser.CreateSubKey(run).Dispose();
			using (var w = Window.Start()) {
				w.Bridge.makeLoginItem(true);
				// Enabling writes a value named after FileSystem.Id that starts this executable
				// with -login; disabling removes it again.
				Assert.Equal("\"" + Application.ExecutablePath + "\" -login", FileSystem.ReadRegistryKey(run, FileSystem.Id, FileSystem.RegistryDomain.USER));
				Assert.True(LoginLauncher.willLaunchAtLogin());
				w.Bridge.makeLoginItem(false);
				Assert.False(LoginLauncher.willLaunchAtLogin());
			}
		}

		[Fact]
		public void LogIsKeptForTheExport() {
			using (var w = Window.Start()) {
				w.Boot();
				Window.UI(() => { w.Bridge.appendToLog("from page"); w.Form.log("from engine", "internal"); });
				// Page lines are echoed as log(text, "external"), and lines from both sources end
				// up in getLog, each followed by a newline.
				Assert.Equal(new object[] { "from page", "external" }, w.Args("log"));
				Assert.Equal("from page\nfrom engine\n", w.Form.getLog());
			}
		}

		[Fact]
		public void EncodingAndEncryption() {
			using (var w = Window.Start()) {
				var js = w.Bridge;
				Assert.Equal("w6lsw6h2ZQ==", js.toBase64("élève"));
				Assert.Equal("élève", js.fromBase64("w6lsw6h2ZQ=="));
				Assert.Equal("{\"a\":[1,\"b\"]}", js.toJSON(js.fromJSON("{\"a\":[1,\"b\"]}")));
				Assert.Equal(new[] { "x", "y" }, js.stringsFromJSON("[\"x\",\"y\"]"));
				foreach (var global in new[] { true, false }) {
					var secret = js.encrypt("secret", global);
					// Two encryptions of the same text differ; decrypting with the other flag
					// value must fail.
					Assert.NotEqual(secret, js.encrypt("secret", global));
					Assert.Equal("secret", js.decrypt(secret, global));
					// Wrapping Assert.Equal lets either an exception from decrypt or a mismatching
					// result count as the expected failure.
					Assert.ThrowsAny<Exception>(() => Assert.Equal("secret", js.decrypt(secret, !global)));
				}
			}
		}

		[Fact]
		public void FileOfARegisteredTypeOverTheBrowser() {
			using (var w = Window.Start()) {
				w.Boot();
				Window.UI(() => w.Form.registerDragTypes(new[] { "zip" }));
				var drag = w.Form.browser.getDragHandler();
				// Returning true from OnDragEnter cancels the drag: a .txt file is refused, and no
				// script is sent.
				Assert.True(drag.OnDragEnter(w.Form.browser, null, new DragData("/tmp/notes.txt"), 0));
				Assert.Null(w.Sent("onFileOver", 200));
				// The extension match ignores case, so .ZIP is accepted and onFileOver names the
				// zip type.
				Assert.False(drag.OnDragEnter(w.Form.browser, null, new DragData("/tmp/update.ZIP"), 0));
				Assert.Equal(new object[] { "zip" }, w.Args("onFileOver"));
				bool shortcut = false;
				var keys = w.Form.browser.getKeyboardHandler();
				Window.UI(() => { w.Form.Activate(); keys.OnPreKeyEvent(w.Form.browser, null, KeyType.RawKeyDown, (int)Keys.A, 0, 0, false, ref shortcut); });
				// An ordinary key leaves the drag state alone; Escape ends it and sends onFileOut
				// with the same type.
				Assert.Null(w.Sent("onFileOut", 300));
				Window.UI(() => keys.OnPreKeyEvent(w.Form.browser, null, KeyType.RawKeyDown, (int)Keys.Escape, 0, 0, false, ref shortcut));
				Assert.Equal(new object[] { "zip" }, w.Args("onFileOut"));
			}
		}
	}
}
