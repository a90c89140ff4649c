namespace com.garnofen.updater {
	partial class MainForm {
		private System.ComponentModel.IContainer components = null;

		protected override void Dispose(bool disposing) {
			if (disposing && (components != null)) {
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		#region Windows Form Designer generated code
		private void InitializeComponent() {
			this.titleBar = new System.Windows.Forms.Panel();
			this.titleLabel = new System.Windows.Forms.Label();
			this.minimizeButton = new System.Windows.Forms.Button();
			this.maximizeButton = new System.Windows.Forms.Button();
			this.closeButton = new System.Windows.Forms.Button();
			this.menuStrip1 = new VALSANO.UI.Menu();
			this.fileToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.preferencesToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.helpToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.exportDebugToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.mainPanel = new System.Windows.Forms.Panel();
			this.titleBar.SuspendLayout();
			this.menuStrip1.SuspendLayout();
			this.SuspendLayout();
			//
			// titleBar
			//
			this.titleBar.Controls.Add(this.titleLabel);
			this.titleBar.Controls.Add(this.minimizeButton);
			this.titleBar.Controls.Add(this.maximizeButton);
			this.titleBar.Controls.Add(this.closeButton);
			this.titleBar.Dock = System.Windows.Forms.DockStyle.Top;
			this.titleBar.Height = 32;
			this.titleBar.Name = "titleBar";
			this.titleBar.MouseDown += new System.Windows.Forms.MouseEventHandler(this.OnMouseDownTitleBar);
			//
			// titleLabel
			//
			this.titleLabel.Dock = System.Windows.Forms.DockStyle.Fill;
			this.titleLabel.Name = "titleLabel";
			this.titleLabel.Padding = new System.Windows.Forms.Padding(10, 0, 0, 0);
			this.titleLabel.Text = "Updater";
			this.titleLabel.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
			this.titleLabel.MouseDown += new System.Windows.Forms.MouseEventHandler(this.OnMouseDownTitleBar);
			//
			// minimizeButton
			//
			this.minimizeButton.Dock = System.Windows.Forms.DockStyle.Right;
			this.minimizeButton.FlatAppearance.BorderSize = 0;
			this.minimizeButton.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
			this.minimizeButton.Font = new System.Drawing.Font("Segoe MDL2 Assets", 8F);
			this.minimizeButton.Name = "minimizeButton";
			this.minimizeButton.Text = "\uE921";
			this.minimizeButton.Width = 46;
			this.minimizeButton.Click += new System.EventHandler(this.OnMinimizeButtonClicked);
			//
			// maximizeButton
			//
			this.maximizeButton.Dock = System.Windows.Forms.DockStyle.Right;
			this.maximizeButton.FlatAppearance.BorderSize = 0;
			this.maximizeButton.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
			this.maximizeButton.Font = new System.Drawing.Font("Segoe MDL2 Assets", 8F);
			this.maximizeButton.Name = "maximizeButton";
			this.maximizeButton.Text = "\uE922";
			this.maximizeButton.Width = 46;
			this.maximizeButton.Click += new System.EventHandler(this.OnMaximizeButtonClicked);
			//
			// closeButton
			//
			this.closeButton.Dock = System.Windows.Forms.DockStyle.Right;
			this.closeButton.FlatAppearance.BorderSize = 0;
			this.closeButton.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
			this.closeButton.Font = new System.Drawing.Font("Segoe MDL2 Assets", 8F);
			this.closeButton.Name = "closeButton";
			this.closeButton.Text = "\uE8BB";
			this.closeButton.Width = 46;
			this.closeButton.Click += new System.EventHandler(this.OnCloseButtonClicked);
			this.closeButton.MouseEnter += new System.EventHandler(this.OnMouseEnterCloseButton);
			this.closeButton.MouseLeave += new System.EventHandler(this.OnMouseLeaveCloseButton);
			//
			// menuStrip1
			//
			this.menuStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
			this.fileToolStripMenuItem,
			this.helpToolStripMenuItem});
			this.menuStrip1.Name = "menuStrip1";
			this.menuStrip1.MenuActivate += new System.EventHandler(this.menuStrip1_MenuActivate);
			this.menuStrip1.MenuDeactivate += new System.EventHandler(this.menuStrip1_MenuDeactivate);
			//
			// fileToolStripMenuItem
			//
			this.fileToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
			this.preferencesToolStripMenuItem});
			this.fileToolStripMenuItem.Name = "fileToolStripMenuItem";
			this.fileToolStripMenuItem.Text = "File";
			//
			// preferencesToolStripMenuItem
			//
			this.preferencesToolStripMenuItem.Name = "preferencesToolStripMenuItem";
			this.preferencesToolStripMenuItem.ShortcutKeys = ((System.Windows.Forms.Keys)((System.Windows.Forms.Keys.Control | System.Windows.Forms.Keys.Oemcomma)));
			this.preferencesToolStripMenuItem.Text = "Preferences...";
			this.preferencesToolStripMenuItem.Click += new System.EventHandler(this.preferencesToolStripMenuItem_Click);
			//
			// helpToolStripMenuItem
			//
			this.helpToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
			this.exportDebugToolStripMenuItem});
			this.helpToolStripMenuItem.Name = "helpToolStripMenuItem";
			this.helpToolStripMenuItem.Text = "Help";
			//
			// exportDebugToolStripMenuItem
			//
			this.exportDebugToolStripMenuItem.Name = "exportDebugToolStripMenuItem";
			this.exportDebugToolStripMenuItem.ShortcutKeys = ((System.Windows.Forms.Keys)(((System.Windows.Forms.Keys.Control | System.Windows.Forms.Keys.Shift) | System.Windows.Forms.Keys.D)));
			this.exportDebugToolStripMenuItem.Text = "Export debug data";
			this.exportDebugToolStripMenuItem.Click += new System.EventHandler(this.exportDebugToolStripMenuItem_Click);
			//
			// mainPanel
			//
			this.mainPanel.Dock = System.Windows.Forms.DockStyle.Fill;
			this.mainPanel.Name = "mainPanel";
			//
			// MainForm
			//
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.ClientSize = new System.Drawing.Size(960, 640);
			this.Controls.Add(this.mainPanel);
			this.Controls.Add(this.menuStrip1);
			this.Controls.Add(this.titleBar);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
			this.MainMenuStrip = this.menuStrip1;
			this.Name = "MainForm";
			this.Text = "Updater";
			this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.OnClosing);
			this.Load += new System.EventHandler(this.OnLoad);
			this.Resize += new System.EventHandler(this.OnHTMLFormResized);
			this.titleBar.ResumeLayout(false);
			this.menuStrip1.ResumeLayout(false);
			this.menuStrip1.PerformLayout();
			this.ResumeLayout(false);
			this.PerformLayout();
		}
		#endregion

		private System.Windows.Forms.Panel titleBar;
		private System.Windows.Forms.Label titleLabel;
		private System.Windows.Forms.Button minimizeButton;
		private System.Windows.Forms.Button maximizeButton;
		private System.Windows.Forms.Button closeButton;
		private VALSANO.UI.Menu menuStrip1;
		private System.Windows.Forms.ToolStripMenuItem fileToolStripMenuItem;
		private System.Windows.Forms.ToolStripMenuItem preferencesToolStripMenuItem;
		private System.Windows.Forms.ToolStripMenuItem helpToolStripMenuItem;
		private System.Windows.Forms.ToolStripMenuItem exportDebugToolStripMenuItem;
		private System.Windows.Forms.Panel mainPanel;
	}
}
