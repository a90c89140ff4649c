/*
 * Builds the main window from its designer controls and gives the HTMLForm base its panel and
 * title-bar buttons. It then calls Init with a JavaScript bridge and a scheme name, and passes URL
 * events and the preferences menu item on to that bridge.
 */
using System;
using System.Windows.Forms;
using VALSANO;
using VALSANO.UI;

namespace com.garnofen.updater {
	/// <summary>
	/// The main window: a borderless window with its own title bar and menu, hosting the page.
	/// </summary>
	public partial class MainForm : HTMLForm {
		public MainForm(string[] args) {
			InitializeComponent();
			// Set before FinalizeComponent; Add and Remove place controls in this panel.
			MainPanel = mainPanel;
			FinalizeComponent();
			SetAppNameAndVersion(Application.ProductName, Application.ProductVersion);
			ProcessArguments(args);
			FileSystem.SetDelegate(this);
			// The scheme is the last dot-separated part of FileSystem.Id: an Id of "a.b.c" gives
			// "c", and an Id with no dot gives the whole Id.
			var scheme = FileSystem.Id.Split('.');
			Init(new JavaScript(this), scheme[scheme.Length - 1]);
		}

		public override void Add(Control control) {
			MainPanel.Controls.Add(control);
		}

		public override void Remove(Control control) {
			MainPanel.Controls.Remove(control);
		}

		public override void handleURLEvent(string name, string data) {
			// Hands the name and data to the page's onURLEvent handler unchanged.
			bridge.call("onURLEvent", name, data);
		}

		protected override Button GetCloseButton() {
			return closeButton;
		}

		protected override Button GetMinimizeButton() {
			return minimizeButton;
		}

		protected override Button GetMaximizeButton() {
			return maximizeButton;
		}

		private void preferencesToolStripMenuItem_Click(object sender, EventArgs e) {
			bridge.OnSettings();
		}
	}
}
