/*
 * Hosts a web-based UI in a WinForms window and connects window chrome, keyboard shortcuts, file
 * drag-and-drop, theme and accent changes, settings storage and logging to the page through a
 * JavaScript bridge. Init stores the bridge and builds the browser from a decrypted local page, so
 * it must run before anything that calls the bridge. File drags start in the browser's drag
 * handler, while a global mouse hook tracks leaving the window and the drop itself, with three
 * fields sharing the drag state. After an HTTP 403, a second browser is shown over the main one,
 * and its cookies are handed to Network once its address returns to the request URL.
 */
using System;
using System.Collections.Generic;
using System.Security.Permissions;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.Drawing;
using System.Threading;
using System.IO;
using CefSharp.WinForms;
using Gma.System.MouseKeyHook;
using System.Threading.Tasks;
using static VALSANO.UI.ModUtils;

namespace VALSANO.UI {
[ComVisible(true)]
[PermissionSet(SecurityAction.Demand, Name="FullTrust")]
public class HTMLForm : Form, VALSANO.Utils.IMaster, FileSystem.IDelegate, Thread.IDelegate {
	
    /// <summary>
    /// Assigned in Init; CheckWindowsAccentColor is the only method here that checks it for null
    /// and for IsLoaded before calling it.
    /// </summary>
    protected JavaScript bridge;
    
    
	/// <summary>
	/// When true, Init hides the menu and each menu deactivation hides it again.
	/// </summary>
	public bool AutoHideMenu;
	
	
	
	/// <summary>
	/// Every stored log line is appended here followed by a newline.
	/// </summary>
	protected string Log = "";
	
	
	
	
	
	protected System.Windows.Forms.Control MainPanel;
	
	private Gma.System.MouseKeyHook.IKeyboardMouseEvents eventsHook;
	
	
    public WebBrowser browser;
	public WebBrowser challenge;
	
	// CUSTOM PROPS
	public Boolean ready;
    /// <summary>
    /// Lowercase extensions without the dot; while this is empty, all drag handling is skipped.
    /// </summary>
    private string[] dragDropTypes = new string[0];
    /// <summary>
    /// Files of the current drag, stored only when at least one has a registered extension;
    /// otherwise null, so a drop does nothing.
    /// </summary>
    private string[] dragDropFiles;
    /// <summary>
    /// Set when Escape cancels a drag; it blocks onFileOut, drops and new drag begins until a plain
    /// OnDragLeave clears it.
    /// </summary>
    private Boolean dragDropCancelled;
    private Boolean dragDropActive;

    public HTMLForm() {}
    
        
	public JavaScript GetJSBridge() {
		return this.bridge;
	}
	
	public virtual Boolean HasContextMenu() {
		return false;
	}
	
	public virtual ToolStripItemCollection GetContextMenu() {
		return null;
	}
	
	public virtual void OnContextMenuAction(System.Object sender, EventArgs e) {}
	
    /// <summary>
    /// A single left click releases mouse capture and sends a native message to the form's handle;
    /// a double click toggles maximize instead.
    /// </summary>
    protected void OnMouseDownTitleBar(System.Object sender, MouseEventArgs e) {
		if (e.Button == MouseButtons.Left) {
			if (e.Clicks == 1) {
				
				Native.ReleaseCapture();
				Native.SendMessage(base.Handle, 161, 0x2, 0);
			}
			else {
				this.OnMaximizeButtonClicked(sender, e);
			}
		}
	}
	
	/// <summary>
	/// When a status item exists, closing only hides the window, and the application keeps running.
	/// </summary>
	protected void OnCloseButtonClicked(System.Object sender, EventArgs e) {
	if (this.hasStatusItem()) {
            setHidden(true);
            return;
        }
		Application.Exit();
	}
	
	
	protected void OnMinimizeButtonClicked(System.Object sender, EventArgs e) {
		base.WindowState = FormWindowState.Minimized;
	}
	
	
	/// <summary>
	/// Calls OnHTMLFormResized afterwards so the maximize button's glyph matches the new state.
	/// </summary>
	protected void OnMaximizeButtonClicked(System.Object sender, EventArgs e) {
		Boolean maximized = (this.WindowState == FormWindowState.Maximized);
		this.WindowState = maximized ? FormWindowState.Normal : FormWindowState.Maximized;
		this.OnHTMLFormResized(sender, e);
	}
	
	
	
	protected void OnHTMLFormResized(System.Object sender, EventArgs e) {
		this.GetMaximizeButton().Text = (this.WindowState == FormWindowState.Maximized) ? "\uE923" : "\uE922";
	}
	
	/// <summary>
	/// Sends the accent colour to the page as four separate byte arguments, R, G, B, then A, but
	/// only once the bridge has loaded; the colour is returned either way.
	/// </summary>
	public override System.Drawing.Color CheckWindowsAccentColor() {
		Color color = base.CheckWindowsAccentColor();
		if ((this.bridge != null) && (this.bridge.IsLoaded)) {
			this.bridge.call("onAccentColorChange", new System.Object[] {
				color.R,
				color.G,
				color.B,
				color.A});
		}
		return color;
	}
		
	/// <summary>
	/// Called by the browser's keyboard handler, possibly off the UI thread, so it marshals itself
	/// with a synchronous Invoke to get the result. Only a focused form runs menu shortcuts. Escape
	/// during an active drag cancels it without changing the returned value.
	/// </summary>
	public Boolean OnKeyDown(Keys keys) {
        Boolean handled = false;
        if (InvokeRequired) {
            handled = (Boolean)Invoke((Func<Boolean>)(() => { return OnKeyDown(keys); }));
        }else if (this.ContainsFocus){
			var performed = ((Menu)this.MainMenuStrip).PerformActionForKeys(keys);
        	if (dragDropActive && (keys & Keys.KeyCode) == Keys.Escape) {
        		this.OnDragCancel();
        	}
			return performed;
		}
       return handled;
    }
    
    /// <summary>
    /// The global hook is installed only on the first call, because dragDropTypes starts empty and
    /// eventsHook null; later calls just replace the type list.
    /// </summary>
    public void registerDragTypes(string[] types) {
    	if (dragDropTypes.Length == 0 && eventsHook == null) {
			eventsHook = Hook.GlobalEvents();
	        eventsHook.MouseDragFinished += new System.Windows.Forms.MouseEventHandler(OnDragDrop);
	        eventsHook.MouseMove += new System.Windows.Forms.MouseEventHandler(OnMouseMove);
        }
        dragDropTypes = types;
    }
    
	/// <summary>
	/// Returns the first file extension that matches a registered type, lowercased with dots
	/// removed, e.g. "C:\a\Photo.PNG" gives "png"; returns null for a null array or when nothing
	/// matches.
	/// </summary>
	public string findCompatibleDragType(string[] files) {
		if (files != null) {
			for (int i = 0; i < files.Length; ++i) {
				string extension = Path.GetExtension(files[i]).ToLower().Replace(".", "");
				for (int j = 0; j < dragDropTypes.Length; ++j) if (extension.Equals(dragDropTypes[j])) {
					return extension;
				}
			}
		}
		return null;
	}
	
	
	/// <summary>
	/// Marks the drag active even when no file is compatible, but stores files and notifies the
	/// page only on a match; the result tells the browser's drag handler whether the drag is
	/// accepted.
	/// </summary>
	public Boolean OnDragBegin(string[] files) {
		Boolean handled = false;
		if (dragDropTypes.Length > 0 && !dragDropCancelled) {
			var extension = findCompatibleDragType(files);
			handled = extension != null;
			if (handled) {
				bridge.call("onFileOver", extension);
				dragDropFiles = files;
			}else {
				dragDropFiles = null;
			}
			dragDropCancelled = false;
			dragDropActive = true;
		}
		return handled;
	}
    
    public void OnDragCancel() {
    	OnDragLeave(true);
    }
    
    /// <summary>
    /// Unless already cancelled, sends onFileOut with the matching extension, which is null when
    /// the files were incompatible. A cancel keeps dragDropActive true while setting the cancelled
    /// flag; a plain leave resets both flags.
    /// </summary>
    public void OnDragLeave(Boolean cancelled = false) {
    	if (dragDropTypes.Length > 0) {
	    	if (!dragDropCancelled) {
				var extension = findCompatibleDragType(dragDropFiles);
				bridge.call("onFileOut", extension);
			}
	    	if (cancelled) {
	    		dragDropCancelled = cancelled;
	    	}else {
		    	dragDropActive = false;
		    	dragDropCancelled = false;
	    	}
        }
    }
    
	/// <summary>
	/// The global hook raises this when any mouse drag ends anywhere, so files are handled only if
	/// the drag wasn't cancelled and the cursor is over this window; the state is then reset in
	/// every case where files were stored.
	/// </summary>
	protected void OnDragDrop(Object sender, System.Windows.Forms.MouseEventArgs args) {
		if (dragDropFiles != null) {
		    if (!dragDropCancelled && IsCursorAboveWindow()) {
		    	HandleFiles(dragDropFiles);
		    }
	        OnDragLeave();
	        dragDropFiles = null;
        }
    }
    
    protected override void OnWindowsThemeChange(WindowsTheme theme) {
    	OnAppearanceChange(GetWindowsThemeName());
    }
    
    /// <summary>
    /// Fires for every global mouse move; leaving the window during a live drag sends onFileOut and
    /// ends the drag.
    /// </summary>
    protected void OnMouseMove(Object sender, System.Windows.Forms.MouseEventArgs args) {
    	if (dragDropActive && !dragDropCancelled && !IsCursorAboveWindow()) {
	        this.OnDragLeave();
	    }
	}
 
 	/// <summary>
 	/// Forwards each file to HandleFile, whose base version throws NotSupportedException, so forms
 	/// that accept drops must override it.
 	/// </summary>
 	protected virtual void HandleFiles(string[] files) {
		if (files != null && files.Length > 0) {
		    for(int i = 0; i < files.Length; ++i) {
		    	this.HandleFile(files[i]);
		    }
		}
	}
	
    protected virtual void HandleFile(String file) {
    	throw new NotSupportedException();
    }
 
	/// <summary>
	/// The bridge is stored before the browser is built, and the menu is hidden before the URI is
	/// registered.
	/// </summary>
	public void Init(JavaScript js, string uri = null) {
	    this.bridge = js;
	    this.InitBrowser();
	    if (this.AutoHideMenu) {
		    this.HideMenu();
		}
		FileSystem.RegisterURI(uri);
	}
	
	/// <summary>
	/// Reads and decrypts the page, then rewrites the BRIDGE_VERSION constant from 0 to 1; in debug
	/// builds, a red DEBUG label is inserted before the ks_win_top element. Both replacements apply
	/// only if the exact text is present. Any earlier browser is removed before the new one is
	/// added and wired to the drag and key handlers.
	/// </summary>
	public void InitBrowser() {
        var viewAddress = FileSystem.ResPath + "\\data\\data";
        var html = FileSystem.Read(viewAddress);
        html = FileSystem.Decrypt(html, true);
        html = html.Replace("const BRIDGE_VERSION = 0;", "const BRIDGE_VERSION = 1;");
        
        if (FileSystem.Debug) html = html.Replace("<div id='ks_win_top'", "<div id='ks_debug' style='position: absolute; z-index:1000; left:67px; top:5.5px; color:red;'>DEBUG<noscript> - Scripts Disabled</noscript></div><div id='ks_win_top'");
	 	if (browser != null) {
			this.Remove(browser);
			browser = null;
		}
	 	browser = new VALSANO.UI.WebBrowser(viewAddress, html, this);
	 	browser.getDragHandler().OnDragBegin += new WebBrowserDragHandler.OnDragEnterHandler(OnDragBegin);
	 	browser.getKeyboardHandler().OnKeyDown += new WebBrowserKeyboardHandler.OnKeyDownHandler(OnKeyDown);
	 	browser.LoadingStateChanged +=
	 	 (sender, args) => { if (!args.IsLoading) { if(FileSystem.Debug) Console.WriteLine("[UI] Added"); }else { if(FileSystem.Debug) Console.WriteLine("[UI] Loading ..."); } };
	 	
        if (FileSystem.Debug) Console.WriteLine("[UI] Adding to Form");
	 	browser.Dock = DockStyle.Fill;
	 	this.Add(browser);
	 	
	}
	
	
#pragma warning disable CS4014

	/// <summary>
	/// Shows the main browser, waits for the cookies to be copied, and only then removes the
	/// challenge view.
	/// </summary>
	public async void OnChallengeCompleteAsync() {
		browser.Show();
		await LoadCookies();
		challenge.Hide();
		Remove(challenge);
		challenge = null;
	}
	
	/// <summary>
	/// Collects the site's cookies, including HttpOnly ones, from CefSharp's global store and
	/// passes them to Network.
	/// </summary>
	public async Task LoadCookies() {
		var cookieManager = CefSharp.Cef.GetGlobalCookieManager();
		var cookieVisitor = new WebBrowserCookieCollector();
		cookieManager.VisitUrlCookies("https://store.example", true, cookieVisitor);
		Network.SetCookies(await cookieVisitor.GetCookiesAsync());
	}
	
	/// <summary>
	/// Re-posts itself to the browser's UI thread when needed, and creates at most one challenge
	/// view at a time. Whenever the challenge's address becomes exactly the request URL, completion
	/// is scheduled; challenge?. covers a view that has already been cleared.
	/// </summary>
	internal void handle403(AsyncRequestData data) {
		if (!browser.InvokeRequired) {
			if (challenge == null) {
			 	challenge = new VALSANO.UI.WebBrowser(data.URL, this);
			 	challenge.AddressChanged += (sender, args) =>
			 	{
					System.Console.WriteLine("ADDRESS CHANGED");
			 		if (args.Address == data.URL) {
				 		challenge?.BeginInvoke(new Action(() => { OnChallengeCompleteAsync(); }));
				 	}
			 	};
			 	challenge.LoadingStateChanged +=
			 	 (sender, args) => { if (!args.IsLoading) { if(FileSystem.Debug) Console.WriteLine("[CF] Added"); }else { if(FileSystem.Debug) Console.WriteLine("[CF] Loading ..."); } };
			 	
			 	challenge.Dock = DockStyle.Fill;
			 	Add(challenge);
			 	browser.Hide();
			}
		}else {
			browser.BeginInvoke(new Action(() => { handle403(data); }));
		}
	}
	
#pragma warning restore CS4014
	
	
 	/// <summary>
 	/// InitBrowser and handle403 place their views through Add and Remove, so overriding these
 	/// changes where the views are hosted.
 	/// </summary>
 	public virtual void Add(System.Windows.Forms.Control control) {
		this.Controls.Add(control);
	}
	
	public virtual void Remove(System.Windows.Forms.Control control) {
		this.Controls.Remove(control);
	}
    
    public override void focus() {
    	base.focus();
    	if (this.browser != null) {
		this.browser.Focus();
	}
    }
	
	/// <summary>
	/// Carries settings over from a previous version when one holds JSON, then stamps the current
	/// version and saves; any exception is ignored.
	/// </summary>
	public override void updateSettings()	{
		try {
			if (com.garnofen.updater.Properties.Settings.Default.GetPreviousVersion("JSON") != null) {
				com.garnofen.updater.Properties.Settings.Default.Upgrade();
			}
			com.garnofen.updater.Properties.Settings.Default["Version"] = base.AppVersion;
			com.garnofen.updater.Properties.Settings.Default.Save();
		}
	    catch (Exception _) {
		}
	}
	
	public override String getSettingsVersion() { 
		return (string)com.garnofen.updater.Properties.Settings.Default["Version"];
	}
	
	/// <summary>
	/// The stored JSON is encrypted; missing or empty data, or any failure while reading or
	/// decrypting, gives "{}".
	/// </summary>
	public override string getSettings() {
		string settings;
		try {
			settings = (string)com.garnofen.updater.Properties.Settings.Default["JSON"];
			if ((settings != null) && (settings.Length > 0)) {
				settings = FileSystem.Decrypt(settings, false);
	        }else {
	        	settings = "{}";
	        }
		}catch (Exception _) {
			settings = "{}";
		}
		return settings;
	}
	
	/// <summary>
	/// Encrypts the JSON before saving; unlike getSettings, failures here are not caught.
	/// </summary>
	public override void setSettings(string settings) {
		settings = FileSystem.Encrypt(settings, false);
    	com.garnofen.updater.Properties.Settings.Default["JSON"] = settings;
    	com.garnofen.updater.Properties.Settings.Default.Save();
	}
	
	/// <summary>
	/// A null type sends the text to the page as "external" and stores it; the type "external"
	/// neither sends nor stores; any other type only stores it.
	/// </summary>
	public void log(string str, string type = null) {
    	var external = "external";
    	if (type == null) {
			bridge.log(str, external);
		}
		if (type != external) {
	    	storeLogString(str);
    	}
    }
    
    public string getLog() {
    	return Log;
    }
    
   	/// <summary>
   	/// RUN messages go to OnRunCommand; every other command is treated as a file operation.
   	/// </summary>
   	public void OnMessageProcessed(object sender, Message msg) {
		if (Message.Command.RUN == msg.Cmd) {
			bridge.OnRunCommand(msg);
			return;
		}
		bridge.OnFileOperation(msg);
	}
	
    public void storeLogString(string str) {
        Log = Log + str + "\n";
    }
    
    public void call(string cmd, string[] args) {
    	bridge.call(cmd, args);
    }
    
	public virtual void OnAppearanceChange(string theme) {
		bridge.call("onAppearanceChange", theme);
	}
    
    /// <summary>
    /// Widens the maximized bounds by the border size so the borders fall outside the working area;
    /// e.g. Width 816 with client width 800 gives padWidth 16, turning a 1920-wide area at x 0 into
    /// one 1936 wide at x -8.
    /// </summary>
    public virtual void OnLoad(System.Object sender, System.EventArgs e) {
	    var padWidth = Width - ClientRectangle.Width;
		var padHeight = Height - ClientRectangle.Height;
	    var workingArea = Screen.GetWorkingArea(this);
		workingArea.Location = new Point(workingArea.Left - padWidth / 2, workingArea.Top - padHeight / 2);
	    workingArea.Width += padWidth;
		workingArea.Height += padHeight;
	    MaximizedBounds = workingArea;
	}

    /// <summary>
    /// Disposes the global mouse hook so it stops firing after close, then notifies the bridge and
    /// hides the status item.
    /// </summary>
    protected virtual void OnClosing(System.Object sender, FormClosingEventArgs e) {
		if (this.eventsHook != null) {
			this.eventsHook.Dispose();
		}
        bridge.OnClosing(sender, e);
        this.setStatusItemVisible(false);
    }
    
	public void ShowMenu() 
	{
		this.MainMenuStrip.Show();
    }
	
	public void HideMenu()
	{
		this.MainMenuStrip.Hide();
    }
	
	/// <summary>
	/// Expects every top-level menu item to be a ToolStripDropDownItem.
	/// </summary>
	public void CloseMenu()
	{
    	var menus = this.MainMenuStrip.Items.Count;
		for (int i = 0; i < menus; i++) {
			((ToolStripDropDownItem)(this.MainMenuStrip.Items[i])).HideDropDown();
		}
    }
	
	/// <summary>
	/// Open dropdowns are closed before the strip is hidden; layout then runs and focus returns to
	/// the form.
	/// </summary>
	protected void ToggleMenu()
	  {
        if (this.MainMenuStrip.Visible == false) {
			this.MainMenuStrip.Show();
		}
		else {
			this.CloseMenu();
			this.MainMenuStrip.Hide();
		}
        this.ResumeLayout(false);
        this.PerformLayout();
        base.focus();
      }

	protected void exportDebugToolStripMenuItem_Click(System.Object sender, EventArgs e) 
	{
		this.bridge.ExportDebugData();
    }
	
	public void menuStrip1_MenuActivate(System.Object sender, EventArgs e)
    {	
	}

	public void menuStrip1_MenuDeactivate(System.Object sender, EventArgs e)
    {
          if (AutoHideMenu) {
	    	  this.HideMenu();
	      }
	      System.Console.WriteLine("DEACTIVATE");
    }
}
}
