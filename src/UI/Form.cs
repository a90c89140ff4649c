/*
 * Provides a WinForms base window that tracks the Windows light/dark setting and accent colour,
 * owns an optional tray icon, and queues URL-style events until handling is switched on. A
 * subclass builds its controls and then calls FinalizeComponent, which hides the form at zero
 * opacity, creates the tray icon, starts registry watchers and styles the main menu; Reveal then
 * shows the window. Colours sit in static fields that the menu renderer, the buttons and the tray
 * icon all read, so a colour update reaches them on their next paint. The base versions of
 * updateSettings, handleURLEvent and OnWindowsThemeChange throw, so a subclass must override them
 * before they are reached.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using System.Security.Permissions;
using System.Collections;
using System.Runtime.InteropServices;
using System.Security.Principal;
using Microsoft.Win32;
using System.Management;
using System.Security.Cryptography;
using System.Text;
using System.Linq;

namespace VALSANO.UI
{
    [ComVisible(true)]
    [PermissionSet(SecurityAction.Demand, Name = "FullTrust")]
    public class Form : System.Windows.Forms.Form
    {
        public enum WindowsTheme
        {
            None = 0, Light = 1, Dark = 2
        }

        /// <summary>
        /// Draws the text of menu items itself instead of calling the base text renderer, so each
        /// item's label and shortcut are painted only here. The flag picks the theme palette for
        /// context menus and the accent palette for the main menu bar.
        /// </summary>
        private class MenuStripRenderer : ToolStripProfessionalRenderer
        {
            private bool UseThemeColors;

            public MenuStripRenderer(bool themeColors = false) : base(new MenuStripColors(themeColors))
            {

                UseThemeColors = themeColors;

            }

            protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs e)
            {
                // The cast assumes every item this renderer draws is a ToolStripMenuItem; any
                // other item type in the menu would throw here.
                ToolStripMenuItem item = (ToolStripMenuItem)e.Item;
                Graphics g = e.Graphics;

                // The colour is read from the static fields on every paint, so a new accent or
                // theme shows on the next redraw without a new renderer.
                SolidBrush brush = new SolidBrush(item.Enabled ?
                    (UseThemeColors ? ThemeTextColor : AccentTextColor) :
                    (UseThemeColors ? ThemeDisabledTextColor : AccentDisabledTextColor)
                );

                Font font = item.Font;

                if (item.ShortcutKeys != Keys.None)
                {

                    // A custom display string wins; otherwise the key combination is formatted by
                    // KeysConverter.
                    string shortcutKey = item.ShortcutKeyDisplayString ?? new KeysConverter().ConvertToString(item.ShortcutKeys);
                    if (shortcutKey != null)
                    {
                        SizeF shortcutKeyWidth = g.MeasureString(shortcutKey, e.Item.Font);

                        // The shortcut is right-aligned: its measured width is subtracted from the
                        // text rectangle's right edge less the item's right margin.
                        g.DrawString(shortcutKey,
                            font,
                            brush,
                            e.TextRectangle.Right - item.Margin.Right - shortcutKeyWidth.Width,
                            e.TextRectangle.Top + item.Padding.Top
                        );
                    }

                }
                else if (item.Tag != null && (int)item.Tag < 0)
                {

                    font = new Font(item.Font, FontStyle.Bold);

                }

                g.DrawString(item.Text,
                    font,
                    brush,
                    e.TextRectangle.Left + item.Padding.Left,
                    e.TextRectangle.Top + item.Padding.Top
                );
            }
        }

        /// <summary>
        /// Colour table for MenuStripRenderer. Getters read the shared static colours each time
        /// they are called, so the table never has to be rebuilt after a colour change.
        /// </summary>
        private class MenuStripColors : ProfessionalColorTable
        {
            private bool UseThemeColors;

            public MenuStripColors(bool themeColors)
            {
                UseThemeColors = themeColors;
            }

            public override Color SeparatorLight { get => !UseThemeColors ? AccentDisabledTextColor : ThemeDisabledTextColor; }
            public override Color SeparatorDark { get => !UseThemeColors ? AccentDisabledTextColor : ThemeDisabledTextColor; }
            public override Color ImageMarginGradientBegin { get => !UseThemeColors ? AccentBackColor : ThemeBackColor; }
            public override Color ImageMarginGradientMiddle { get => !UseThemeColors ? AccentBackColor : ThemeBackColor; }
            public override Color ImageMarginGradientEnd { get => !UseThemeColors ? AccentBackColor : ThemeBackColor; }
            public override Color ToolStripDropDownBackground { get => !UseThemeColors ? AccentBackColor : ThemeBackColor; }
            public override Color MenuItemSelected { get => !UseThemeColors ? AccentDisabledTextColor : ThemeDisabledTextColor; }
            /// <summary>
            /// Hover and press colours always come from the accent set, even when the theme palette
            /// is chosen.
            /// </summary>
            public override Color MenuItemSelectedGradientBegin { get => AccentButtonOverColor; }
            public override Color MenuItemSelectedGradientEnd { get => AccentButtonOverColor; }
            public override Color MenuItemBorder { get => Color.Transparent; }
            public override Color MenuBorder { get => !UseThemeColors ? AccentTextColor : ThemeDisabledTextColor; }
            public override Color MenuItemPressedGradientBegin { get => AccentBackColor; }
            public override Color MenuItemPressedGradientEnd { get => AccentBackColor; }
        }

        /// <summary>
        /// eventsEnabled gates URL event dispatch; firstLaunch is set by checkVersion; loginItem
        /// comes from the -login argument.
        /// </summary>
        private bool eventsEnabled, firstLaunch, loginItem;
        private bool statusItemEnabled;
        /// <summary>
        /// Remembers the last icon base name so theme or enabled-state changes can rebuild the
        /// resource name without the caller passing it again.
        /// </summary>
        private string statusItemName = "";

        public System.Windows.Forms.NotifyIcon statusItem;

        /// <summary>
        /// Static, so every form in the process shares one accent palette; UpdateFormColors
        /// rewrites all five together.
        /// </summary>
        protected static Color AccentTextColor, AccentDisabledTextColor, AccentBackColor, AccentButtonOverColor, AccentButtonDownColor;
        protected static Color ThemeBackColor, ThemeTextColor, ThemeDisabledTextColor;

        private const string ColorsRegistryKeyPath = @"Software\Microsoft\Windows\DWM";
        private const string ColorsRegistryKeyAccentColor = "AccentColor";
        private const string ColorsRegistryKeyColorPrevalence = "ColorPrevalence";

        private const string ThemeRegistryKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize";
        private const string ThemeRegistryKeyTheme = "AppsUseLightTheme";

        protected string ThemeName = "";

        /// <summary>
        /// Holds Message entries queued by storeURLEvent until setURLEventsEnabled(true) replays
        /// them.
        /// </summary>
        private ArrayList events = new ArrayList();

        public String AppVersion = "";
        public String AppName = "";

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        public static extern IntPtr WindowFromPoint(Point Point);

        public Form() { }

        public void SetAppNameAndVersion(String appName, String appVersion)
        {
            AppName = appName;
            AppVersion = appVersion;
            // Comparing against the stored settings version needs AppVersion, so it must be set
            // before checkVersion runs.
            checkVersion();
        }

        protected void FinalizeComponent()
        {
            // Zero opacity keeps the form from flashing while the remaining setup runs; Reveal or
            // setHidden(false) restores it to 1.
            Opacity = 0;

            // The tray icon must exist before WatchWindowsTheme runs, because the theme update
            // reloads the icon using the name set here.
            initStatusItem();
            WatchWindowsTheme();
            WatchWindowsAccentColor();

            FinalizeMenu(MainMenuStrip);
        }

        public void Reveal()
        {
            // A login launch that has a visible tray icon starts hidden in the tray; every other
            // launch is shown and focused.
            if (isLoginItem() && hasStatusItem())
            {
                setHidden(true);
            }
            else
            {
                setVisible(true, true);
            }

            CheckWindowsAccentColor();
        }

        public void FinalizeMenu(ContextMenuStrip menu)
        {
            if (menu != null)
            {
                Graphics g = CreateGraphics();
                // Scale factor relative to 96 DPI. At 144 DPI it is 1.5, so the padding becomes
                // top 4, right 7, bottom 4 after truncation.
                float screenDpiX = g.DpiX / 96;
                float screenDpiY = g.DpiY / 96;

                Padding padding = new Padding(
                    0,
                    (int)(3 * screenDpiY),
                    (int)(5 * screenDpiX),
                    (int)(3 * screenDpiY)
                );

                menu.Renderer = new MenuStripRenderer(true);

                for(int i = 0; i < menu.Items.Count; i++)
                {
                    // Items[i] is typed ToolStripItem, so this binds to the overload that only
                    // sets Padding on the top-level items.
                    FinalizeDropDownMenu(menu.Items[i], padding);
                }
            }
        }

        protected void FinalizeDropDownMenu(ToolStripItem item, Padding padding)
        {
            item.Padding = padding;
        }

        public void FinalizeMenu(MenuStrip menu)
        {
            if (menu != null)
            {
                Graphics g = CreateGraphics();
                float screenDpiX = g.DpiX / 96;
                float screenDpiY = g.DpiY / 96;

                Padding mainPadding = new Padding(0, (int)(3 * screenDpiY), 0, (int)(3 * screenDpiY));

                menu.Renderer = new MenuStripRenderer(false);

                for (int i = 0; i < menu.Items.Count; i++)
                {
                    // The cast selects the ToolStripMenuItem overload, which pads the items of
                    // each top-level drop-down, not the top-level entries.
                    FinalizeDropDownMenu((ToolStripMenuItem)menu.Items[i], mainPadding);
                }
            }
        }

        protected void FinalizeDropDownMenu(ToolStripMenuItem item, Padding padding)
        {
            for (int i = 0; i < item.DropDownItems.Count; i++)
            {
                ToolStripItem dropItem = item.DropDownItems[i];

                if (dropItem is ToolStripMenuItem)
                {
                    dropItem.Padding = padding;

                    // dropItem's static type is ToolStripItem, so this call binds to the overload
                    // that only sets Padding again; deeper submenus are not visited.
                    FinalizeDropDownMenu(dropItem, padding);
                }
            }
        }

        public virtual void ProcessArguments(string[] args)
        {
            // Nothing is parsed unless the first argument is a non-empty string.
            if (args != null && args.Length > 0 && args[0] != null && args[0].Length > 0)
            {
                // When both flags are given, -debug takes priority over -debugHelper.
                if (args.Contains("-debug"))
                {

                    FileSystem.DebugLevel = FileSystem.DebugTarget.ENGINE;

                }
                else if (args.Contains("-debugHelper"))
                {

                    FileSystem.DebugLevel = FileSystem.DebugTarget.HELPER;

                }

                loginItem = args.Contains("-login");

                // Only the first argument is treated as the payload, whatever it holds; a flag in
                // first position also goes through the branches below.
                String batch = args[0];

                int index = batch.IndexOf(":");

                // An index above 2 means "name:base64data"; "open:<base64>" dispatches event
                // "open" with the decoded text. A drive path such as C:\x has its colon at index
                // 1, so it falls to the else branch.
                if (index > 2)
                {

                    onURLEvent(batch.Substring(0, index), fromBase64(batch.Substring(index + 1)));

                }
                else
                {

                    // A plain argument is wrapped as JSON with backslashes turned to forward
                    // slashes, so C:\a\b.txt becomes "args":["C:/a/b.txt"].
                    onURLEvent("arguments", "{ \"type\":\"args\", \"args\":[\"" + batch.Replace("\\", "/") + "\"]}");

                }
            }

            if(FileSystem.Debug) Console.WriteLine("Running " + this.AppName + " v." + this.AppVersion);
        }

        public void checkVersion()
        {
            // Stays false if reading the settings version throws, so a failed read never triggers
            // updateSettings.
            firstLaunch = false;

            try
            {

                string settingsVersion = getSettingsVersion();

                // A blank stored version or one differing from AppVersion counts as a first
                // launch. The base getSettingsVersion returns "", so without an override every
                // start counts as first.
                firstLaunch = (String.IsNullOrWhiteSpace(settingsVersion) || !settingsVersion.Equals(AppVersion));

            }
            catch (Exception)
            {
            }

            if (firstLaunch)
            {

                updateSettings();

            }
        }

        public virtual void updateSettings()
        {

            throw new NotImplementedException();

        }

        public virtual string getSettingsVersion()
        {
            return "";
        }

        public virtual string getSettings()
        {
            return "{}";
        }

        public virtual void setSettings(string settings)
        {
            throw new NotImplementedException();
        }

        //Include data on OS version, version of this app, etc
        public String getIdentifiers()
        {
            Version osVersion = Environment.OSVersion.Version;

            String identifiers = "{";
            // Values are joined into JSON by string concatenation, giving for example
            // {"user":"…","version":"…","app":"…","os":"10.0.19045","architecture":"x64","language":"en-US"}.
            identifiers += "\"user\":\"" + VALSANO.Utils.FingerPrint.User().ToString() + "\",";
            identifiers += "\"version\":\"" + AppVersion + "\",";
            identifiers += "\"app\":\"" + AppName + "\",";
            identifiers += "\"os\":\"" + osVersion.Major.ToString() + "." + osVersion.Minor.ToString() + "." + osVersion.Build.ToString() + "\",";
            identifiers += "\"architecture\":\"" + (Environment.Is64BitOperatingSystem ? "x64" : "x86") + "\",";
            identifiers += "\"language\":\"" + System.Globalization.CultureInfo.CurrentUICulture.Name + "\"";
            identifiers += "}";

            return identifiers;
        }

        public virtual String getAnalyticsIdentifiers()
        {
            return "";
        }

        public bool isFirstLaunch()
        {
            return firstLaunch;
        }

        public bool isLoginItem()
        {
            return loginItem;
        }

        public bool hasStatusItem()
        {
            return (statusItem != null) && statusItem.Visible;
        }

        public virtual void focus()
        {
            Activate();
        }

        public bool isVisible()
        {
            // All three conditions are needed because setHidden hides through Opacity and Visible
            // while setVisible works through WindowState.
            return Visible && Opacity == 1 && (WindowState != FormWindowState.Minimized);
        }

        public virtual void setVisible(bool mode, bool force = false)
        {
            // Calls from other threads, such as tray or watcher callbacks, are marshalled to the
            // UI thread and re-entered there.
            if (InvokeRequired)
            {
                Invoke(new Action(() => {

                    setVisible(mode, force);

                }));

                return;
            }

            // Showing restores a minimized window and hiding minimizes it; any other window state
            // is left as is.
            if (WindowState == FormWindowState.Minimized) {

                if(mode) WindowState = FormWindowState.Normal;

            } else
            {

                if(!mode) WindowState = FormWindowState.Minimized;

            }

            if (mode)
            {

                // force also clears a hidden state, which restoring the window state alone does
                // not undo.
                if (force)
                    setHidden(false);

                focus();

            }
        }

        public virtual void setHidden(bool mode)
        {
            if (InvokeRequired)
            {
                Invoke(new Action(() => {

                    setHidden(mode);

                }));

                return;
            }

            // Opacity is set together with Visible because FinalizeComponent starts at zero
            // opacity and isVisible requires exactly 1.
            Visible = !mode;
            Opacity = mode ? 0 : 1;

            if (mode)
            {

                Hide();

            }
            else
            {

                base.Show();
                Activate();

            }
        }

        public bool IsCursorAboveWindow()
        {
            bool isOver = false;

            try
            {

                // FromChildHandle returns null for a window belonging to another process, so the
                // result is true only over this application's controls.
                Control ctl = Control.FromChildHandle(WindowFromPoint(Control.MousePosition));

                if (ctl != null)
                {
                    // The screen point is converted to the control's coordinates so it can be
                    // tested against ClientRectangle.
                    Point cursor_client = ctl.PointToClient(Control.MousePosition);

                    isOver = ctl.ClientRectangle.Contains(cursor_client);
                }

            }
            catch (Exception)
            {

            }

            return isOver;
        }

        public String toBase64(String str)
        {

            return Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(str));

        }

        public String fromBase64(String str)
        {

            // Throws FormatException on text that is not valid Base64; ProcessArguments does not
            // catch it.
            var bytes = Convert.FromBase64String(str);

            return System.Text.Encoding.UTF8.GetString(bytes);
        }

        public virtual void handleURLEvent(String name, String data)
        {
            throw new NotImplementedException();
        }

        public void onURLEvent(String name, String data)
        {

            // Until events are enabled, every event is queued in arrival order instead of reaching
            // handleURLEvent.
            if (!eventsEnabled)
            {

                storeURLEvent(name, data);

                return;
            }

            handleURLEvent(name, data);


        }

        public void storeURLEvent(String name, String data)
        {

            events.Add(new Message(Message.Command.NONE, new string[] { name, data }, Message.Category.STANDARD));

        }

        public void setURLEventsEnabled(bool mode)
        {

            eventsEnabled = mode;

            // Replays queued events in arrival order, then swaps in an empty list so each event is
            // handled once.
            if (eventsEnabled && events.Count >= 0)
            {

                for (int i = 0; i < events.Count; i++)
                {
                    Message message = (Message)events[i];

                    handleURLEvent(message.Data[0], message.Data[1]);
                }

                events = new ArrayList();

            }

        }

        protected virtual System.Windows.Forms.Button GetCloseButton()
        {
            return null;
        }

        protected virtual System.Windows.Forms.Button GetMinimizeButton()
        {
            return null;
        }

        protected virtual System.Windows.Forms.Button GetMaximizeButton()
        {
            return null;
        }

        /// <summary>
        /// Hover handlers for the close button; they expect GetCloseButton to return a button.
        /// </summary>
        protected void OnMouseEnterCloseButton(Object sender, EventArgs e)
        {
            System.Windows.Forms.Button closeButton = GetCloseButton();

            closeButton.ForeColor = Color.White;
            closeButton.BackColor = Color.FromArgb(232, 17, 35);
        }

        protected void OnMouseLeaveCloseButton(Object sender, EventArgs e)
        {
            System.Windows.Forms.Button closeButton = GetCloseButton();

            closeButton.ForeColor = AccentTextColor;
            closeButton.BackColor = Color.Transparent;
        }

        public void WatchWindowsAccentColor()
        {
            try
            {
                var user = WindowsIdentity.GetCurrent();

                // RegistryValueChangeEvent cannot watch HKEY_CURRENT_USER, so the query targets
                // the user's SID under HKEY_USERS. Backslashes are doubled because WQL string
                // literals escape them.
                string queryWatchAccent = string.Format(System.Globalization.CultureInfo.InvariantCulture, "SELECT * FROM RegistryValueChangeEvent WHERE Hive = 'HKEY_USERS' AND KeyPath = '{0}\\\\{1}' AND ValueName = '{2}'",
                  user.User.Value, ColorsRegistryKeyPath.Replace(@"\", @"\\"), ColorsRegistryKeyAccentColor);

                string queryWatchColorPrevalence = string.Format(System.Globalization.CultureInfo.InvariantCulture, "SELECT * FROM RegistryValueChangeEvent WHERE Hive = 'HKEY_USERS' AND KeyPath = '{0}\\\\{1}' AND ValueName = '{2}'",
                  user.User.Value, ColorsRegistryKeyPath.Replace(@"\", @"\\"), ColorsRegistryKeyColorPrevalence);

                var accentWatcher = new ManagementEventWatcher(queryWatchAccent);

                accentWatcher.EventArrived += new EventArrivedEventHandler((object sender, EventArrivedEventArgs args) => {

                    // WMI raises events on its own thread, so the colour check is marshalled to
                    // the UI thread with Invoke.
                    Invoke(new Action(() => CheckWindowsAccentColor()));

                });

                var prevalenceWatcher = new ManagementEventWatcher(queryWatchColorPrevalence);

                prevalenceWatcher.EventArrived += new EventArrivedEventHandler((object sender, EventArrivedEventArgs args) => {

                    Invoke(new Action(() => CheckWindowsAccentColor()));

                });

                accentWatcher.Start();
                prevalenceWatcher.Start();
            }
            catch (Exception)
            {
                // This can fail if HKEY_USERS doesn't contain any SIDs.
            }

            // Runs once whether or not the watchers started, so colours are set at startup.
            CheckWindowsAccentColor();
        }

        public virtual Color CheckWindowsAccentColor()
        {
            Color accentColor = Color.White;

            try
            {
                using (var key = Registry.CurrentUser.OpenSubKey(ColorsRegistryKeyPath))
                {

                    // A missing key or value makes this unboxing throw, and the catch below
                    // supplies the fallback colours.
                    int colorPrevalence = (int)key?.GetValue(ColorsRegistryKeyColorPrevalence);

                    int accent = (int)key?.GetValue(ColorsRegistryKeyAccentColor);

                    // The registry value stores red in the low byte, so bytes 0 and 2 are swapped.
                    // 0xFFD77800 becomes 0xFF0078D7, that is A 255, R 0, G 120, B 215.
                    accentColor = Color.FromArgb(
                        (int)((((uint)accent) & 0x000000FF) << 16 |
                        (((uint)accent) & 0x0000FF00) |
                        (((uint)accent) & 0x00FF0000) >> 16 |
                        (((uint)accent) & 0xFF000000))
                    );

                    // When ColorPrevalence is 0 the accent is still returned but the background
                    // stays white.
                    if (colorPrevalence != 0)
                    {

                        AccentBackColor = accentColor;

                    }
                    else
                    {

                        AccentBackColor = Color.White;

                    }
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("CheckWindowsAccentColor exception:\n\n" + e.ToString());

                AccentBackColor = Color.White;

                accentColor = Color.FromArgb(0, 120, 215);
            }

            // Colours are always reapplied, with the accent background only if this form is
            // active.
            UpdateFormColors(Form.ActiveForm == this);

            return accentColor;
        }

        protected void UpdateFormColors(bool focused)
        {
            if (focused)
            {
                try
                {

                    BackColor = AccentBackColor;

                }
                catch (Exception e)
                {

                    Console.WriteLine(e.Message);

                }
            }
            else
            {

                BackColor = Color.White;

            }


            // Chooses light or dark foreground from the background. For white the threshold is
            // 204.85 − (51 + 102) = 51.85 and G 255 is not below it, giving black text; for
            // (0,120,215) it is 161.85 and G 120 is below it, giving white text.
            float threshold = 204.85f - (BackColor.B * 0.2f + BackColor.R * 0.4f);

            if (BackColor.G < threshold)
            {
                AccentTextColor = Color.White;
                // The hover, press and disabled colours are translucent white or black (alpha 26,
                // 100, 50), so they tint whatever background lies beneath.
                AccentButtonOverColor = Color.FromArgb(26, 255, 255, 255);
                AccentButtonDownColor = Color.FromArgb(100, 255, 255, 255);
                AccentDisabledTextColor = Color.FromArgb(50, 255, 255, 255);
            }
            else
            {

                AccentTextColor = Color.Black;
                AccentButtonOverColor = Color.FromArgb(26, 0, 0, 0);
                AccentButtonDownColor = Color.FromArgb(100, 0, 0, 0);
                AccentDisabledTextColor = Color.FromArgb(50, 0, 0, 0);

            }

            // Each title-bar button is optional; subclasses supply them by overriding the
            // Get…Button hooks.
            System.Windows.Forms.Button minimizeButton = GetMinimizeButton();

            if (minimizeButton != null)
            {
                minimizeButton.ForeColor = AccentTextColor;

                minimizeButton.FlatAppearance.MouseDownBackColor = AccentButtonDownColor;
                minimizeButton.FlatAppearance.MouseOverBackColor = AccentButtonOverColor;
            }

            System.Windows.Forms.Button maximizeButton = GetMaximizeButton();

            if (maximizeButton != null)
            {
                maximizeButton.ForeColor = AccentTextColor;

                maximizeButton.FlatAppearance.MouseDownBackColor = AccentButtonDownColor;
                maximizeButton.FlatAppearance.MouseOverBackColor = AccentButtonOverColor;
            }

            System.Windows.Forms.Button closeButton = GetCloseButton();

            if (closeButton != null)
            {
                closeButton.ForeColor = AccentTextColor;
            }

            if (MainMenuStrip != null)
            {
                for (int i = 0; i < MainMenuStrip.Items.Count; i++)
                {
                    UpdateDropDownColor((ToolStripMenuItem)MainMenuStrip.Items[i]);
                }
            }
        }

        protected void UpdateDropDownColor(ToolStripMenuItem item)
        {
            for (int i = 0; i < item.DropDownItems.Count; i++)
            {
                ToolStripItem dropItem = item.DropDownItems[i];

                if (dropItem is ToolStripMenuItem)
                {
                    UpdateDropDownColor((ToolStripMenuItem)dropItem);
                }
            }
        }

        public void WatchWindowsTheme()
        {
            try
            {
                var user = WindowsIdentity.GetCurrent();

                // Same HKEY_USERS and SID pattern as the accent watcher, here for the
                // AppsUseLightTheme value.
                string queryWatch = string.Format(System.Globalization.CultureInfo.InvariantCulture, "SELECT * FROM RegistryValueChangeEvent WHERE Hive = 'HKEY_USERS' AND KeyPath = '{0}\\\\{1}' AND ValueName = '{2}'",
                  user.User.Value, ThemeRegistryKeyPath.Replace(@"\", @"\\"), ThemeRegistryKeyTheme);

                var watcher = new ManagementEventWatcher(queryWatch);

                watcher.EventArrived += new EventArrivedEventHandler((object sender, EventArrivedEventArgs args) =>
                {

                    // The handler reloads the theme from the registry and then calls
                    // OnWindowsThemeChange, which subclasses must override because the base
                    // throws.
                    WindowsTheme theme = GetWindowsTheme();

                    UpdateWindowsThemeColors(theme);
                    OnWindowsThemeChange(theme);

                });

                watcher.Start();
            }
            catch (Exception)
            {
                // This can fail if HKEY_USERS doesn't contain any SIDs.
            }

            // Applies the current theme once at startup, which also gives the tray icon its themed
            // variant.
            CheckWindowsThemeColors();
        }

        protected void CheckWindowsThemeColors()
        {

            UpdateWindowsThemeColors(GetWindowsTheme());

        }

        protected void UpdateWindowsThemeColors(WindowsTheme theme)
        {

            bool isDark = theme == WindowsTheme.Dark;

            // ThemeName feeds the tray icon resource suffix, for example "Dark" or "Default".
            ThemeName = isDark ? "dark" : "default";

            ThemeBackColor = isDark ? Color.FromArgb(255, 43, 43, 43) : Color.FromArgb(255, 250, 250, 250);
            ThemeTextColor = isDark ? Color.White : Color.Black;
            ThemeDisabledTextColor = isDark ? Color.FromArgb(50, 255, 255, 255) : Color.FromArgb(50, 0, 0, 0);

            // Reloads the tray icon under its current name so the icon matches the new theme.
            setStatusItemImage(statusItemName);
        }

        protected WindowsTheme GetWindowsTheme()
        {

            using (var key = Registry.CurrentUser.OpenSubKey(ThemeRegistryKeyPath))
            {

                object theme = key?.GetValue(ThemeRegistryKeyTheme);

                if (theme == null)
                {

                    // A missing key or value counts as light.
                    return WindowsTheme.Light;

                }

                // A positive AppsUseLightTheme means light and zero means dark; None is never
                // returned.
                return (int)theme > 0 ? WindowsTheme.Light : WindowsTheme.Dark;
            }
        }

        public String GetWindowsThemeName()
        {

            return ThemeName;

        }

        protected virtual void OnWindowsThemeChange(WindowsTheme theme)
        {

            throw new NotImplementedException();

        }

        protected void initStatusItem()
        {
            // The tray icon is created only if the runtime type's resources hold a
            // StatusIdleDefault entry.
            bool hasStatusItemImage = hasDefaultStatusItemImage();

            if (hasStatusItemImage)
            {

                string settings = getSettings();

                statusItem = new System.Windows.Forms.NotifyIcon();

                setDefaultStatusItemImage();

                // The icon is made visible first and then set from the stored settings; the base
                // getSettings returns "{}", which leaves it hidden.
                statusItem.Visible = true;

                statusItem.MouseDown += new MouseEventHandler(StatusItem_MouseDown);
                statusItem.ContextMenu = new ContextMenu();

                statusItem.BalloonTipClicked += new EventHandler(OnNotificationClick);

                // A plain substring test, so the JSON must contain exactly "hasStatusItem":true
                // with no spaces.
                statusItem.Visible = settings.Contains("\"hasStatusItem\":true");
            }
        }

        public void OnNotificationClick(object sender, EventArgs args)
        {

            setVisible(true, true);

        }

        void StatusItem_MouseDown(object sender, MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left)
            {
                setVisible(true, true);
            }
        }

        protected bool hasDefaultStatusItemImage()
        {

            object statusIdleDefault = null;
            try
            {
                // GetType() gives the derived class, so the resource lookup uses the subclass's
                // resources.
                statusIdleDefault = (new System.Resources.ResourceManager(GetType())).GetObject("StatusIdleDefault");
            }
            catch (Exception)
            {

            }

            return statusIdleDefault != null;

        }

        public void setDefaultStatusItemImage()
        {

            setStatusItemImage("idle");

        }

        public void setStatusItemImage(string name = null)
        {

            if (statusItem != null)
            {

                if (name != null) statusItemName = name;


                // The resource name is built from parts: "idle", disabled and theme "dark" give
                // StatusIdleDisabledDark. An empty stored name would make First() throw, which
                // FinalizeComponent's order avoids by setting "idle" before any theme update.
                name = "Status" + Char.ToUpper(statusItemName.First()) + (statusItemName.Substring(1)).ToLower();

                // statusItemEnabled starts false, so icons carry the Disabled suffix until
                // setStatusItemEnabled(true) is called.
                if (!statusItemEnabled)
                {

                    name += "Disabled";

                }

                string theme = GetWindowsThemeName();

                // Before the first theme check ThemeName is empty and no suffix is added.
                if (theme.Length > 0)
                {

                    name = name + Char.ToUpper(theme.First()) + (theme.Substring(1)).ToLower();
                }

                try
                {
                    // A resource that is not an Icon throws on the cast and triggers the message
                    // box.
                    var iconImg = (System.Drawing.Icon)(new System.Resources.ResourceManager(GetType())).GetObject(name);
                    statusItem.Icon = iconImg;

                }
                catch (Exception)
                {

                    System.Windows.Forms.MessageBox.Show("Invalid status icon: " + name);

                }


            }
        }

        public void setStatusItemVisible(bool mode)
        {

            if (statusItem != null)
            {

                statusItem.Visible = mode;

            }
        }

        public void setStatusItemEnabled(bool mode)
        {

            if (statusItem != null)
            {

                // The flag is only recorded while a tray icon exists; the image is then reloaded
                // under the current name.
                statusItemEnabled = mode;

                setStatusItemImage(null);
            }
        }

        public void notify(string title, string text, string data)
        {

            // Balloons need a visible tray icon; otherwise the call does nothing. Clicking a
            // balloon shows the window through OnNotificationClick.
            if (hasStatusItem())
            {

                statusItem.BalloonTipTitle = title;
                statusItem.BalloonTipText = text;

                // The timeout is in milliseconds.
                statusItem.ShowBalloonTip(5000);

            }

        }
    }
}
