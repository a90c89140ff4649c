using System;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using CefSharp;
using com.garnofen.updater;
using VALSANO.UI;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests {
	/// <summary>
	/// The main window as Program builds it, on the one UI thread of the test run. The page's part
	/// is played by calling the bridge; what the bridge sends the page is read from the frame.
	/// </summary>
	public sealed class Window : IDisposable {
		/// <summary>
		/// Handle owned by the one UI thread of the run; every Invoke through it runs on that
		/// thread, so all forms are made and touched there.
		/// </summary>
		private static Control ui;
		public MainForm Form;
		public JavaScript Bridge => Form.GetJSBridge();
		public Frame Frame => (Frame)Form.browser.GetBrowser().GetFrame("main");

		static Window() {
			var ready = new ManualResetEventSlim();
			Control control = null;
			// The loop must be on its own thread so that tests can block while the UI keeps
			// pumping; as a background thread it never keeps the test process alive.
			var thread = new System.Threading.Thread(() => {
				control = new Control();
				// Forces the handle now, because Invoke on a control without a handle throws.
				control.CreateControl();
				ready.Set();
				Application.Run();
			}) { IsBackground = true };
			// Must come before Start; WinForms and the browser need an STA thread.
			thread.SetApartmentState(ApartmentState.STA);
			thread.Start();
			// Returning before the handle exists would let the first UI call fail.
			ready.Wait();
			ui = control;
		}

		public static Window Start(params string[] args) {
			var w = new Window();
			UI(() => { w.Form = new MainForm(args); w.Form.Show(); });
			return w;
		}

		public static void UI(Action action) { ui.Invoke(action); }
		public static T UI<T>(Func<T> func) { return (T)ui.Invoke(func); }

		/// <summary>The page's boot: setLoaded and initialize, in the page's order, from the browser's own thread as it calls them.</summary>
		public void Boot(string json = "{}") {
			// Wait rethrows a failure of either call, wrapped in an AggregateException.
			Task.Run(() => { Bridge.setLoaded(); Bridge.initialize(json); }).Wait();
		}

		public Control Find(string name) { return Form.Controls.Find(name, true).First(); }

		public static void Raise(object target, string method, params object[] args) {
			target.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).Invoke(target, args);
		}

		/// <summary>The first script sent to the page that starts with the call, waiting for it.</summary>
		public string Sent(string call, int timeout = 10000) {
			// Polls every 20 ms and gives null once the timeout passes, so a short timeout is how
			// tests check that nothing was sent.
			for (var end = DateTime.Now.AddMilliseconds(timeout); DateTime.Now < end; System.Threading.Thread.Sleep(20)) {
				lock (Frame.Scripts) {
					// Matching with the parenthesis keeps a call from matching a longer name that
					// starts with it.
					var found = Frame.Scripts.FirstOrDefault(s => s.StartsWith(call + "("));
					if (found != null) return found;
				}
			}
			return null;
		}

		/// <summary>The arguments of the first such call, decoded.</summary>
		public object[] Args(string call, int timeout = 10000) {
			var script = Sent(call, timeout);
			Assert.True(script != null, call + " was not sent");
			// Drops "call(" and the last two characters, so the script must end in ");". For
			// "onInit(a,b);" (12 chars, call 6), this takes 3 chars from index 7: "a,b".
			return new System.Web.Script.Serialization.JavaScriptSerializer().Deserialize<object[]>("[" + script.Substring(call.Length + 1, script.Length - call.Length - 3) + "]");
		}

		// Answers the next modal dialog with the button, after typing the file name if one is given
		public static void Answer(string button, string file = null) {
			// Not awaited, so it must be called before whatever opens the dialog; the search runs
			// through UI while the dialog's own loop pumps that thread. If no dialog appears
			// within 10 s, dialog stays null.
			Task.Run(() => {
				System.Windows.Forms.Form dialog = null;
				SpinWait.SpinUntil(() => (dialog = UI(() => Application.OpenForms.Cast<System.Windows.Forms.Form>().FirstOrDefault(f => f.Modal && f.Visible))) != null, 10000);
				UI(() => {
					// The editable combo box is the dialog's file-name field.
					if (file != null) dialog.Controls.OfType<ComboBox>().First(c => c.DropDownStyle == ComboBoxStyle.DropDown).Text = file;
					dialog.Controls.OfType<Button>().First(b => b.Text == button).PerformClick();
				});
			});
		}

		/// <summary>Forgets what was sent so far.</summary>
		public void Clear() { lock (Frame.Scripts) Frame.Scripts.Clear(); }

		public void Dispose() {
			// statusItem is null when no status item was made.
			UI(() => { Form.statusItem?.Dispose(); Form.Hide(); Form.Dispose(); });
		}
	}
}
