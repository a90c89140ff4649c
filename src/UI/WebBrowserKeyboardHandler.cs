using System;
using System.Windows.Forms;
using CefSharp;

namespace VALSANO.UI {
    /// <summary>
    /// Implementation of the CEF keyboard handler.
    /// </summary>
    public class WebBrowserKeyboardHandler : IKeyboardHandler {
        /// <summary>
        /// When delegated to the host application, this is the type of the callback that will be used.
        /// </summary>
        /// <param name="keys">The key that was pressed down.</param>
        /// <returns>True if the event was handled, false otherwise.</returns>
        public delegate bool OnKeyDownHandler(Keys keys);
        /// <summary>
        /// Event allowing the host application to react to a pressed key.
        /// </summary>
        public event OnKeyDownHandler OnKeyDown;
        /// <summary>
        /// Constructor of the keyboard handler.
        /// </summary>
        public WebBrowserKeyboardHandler() {
        }
        /// <summary>
        /// Does not handle key events; they are left to the browser.
        /// </summary>
        public bool OnKeyEvent(IWebBrowser chromiumWebBrowser, IBrowser browser, KeyType type, int windowsKeyCode, int nativeKeyCode, CefEventFlags modifiers, bool isSystemKey) {
            return false;
        }
        /// <summary>
        /// Handle the pre-key event, which will forward the information to the host or any
        /// optional bound key handler.
        /// </summary>
        /// <param name="chromiumWebBrowser">Requesting instance of the browser</param>
        /// <param name="browser">Backing objec of the web browser</param>
        /// <param name="type">Type of event that triggered this run</param>
        /// <param name="windowsKeyCode">Key code for the key (Windows specific)</param>
        /// <param name="nativeKeyCode">Key code for the key (native for the platform)</param>
        /// <param name="modifiers">Any modifier applied to the keyboard press</param>
        /// <param name="isSystemKey">True if this key must always be sent to the application (F1->F24 keys, WM-keys for example)</param>
        /// <param name="isKeyboardShortcut">True when this was a registered shortcut keyboard key from the application</param>
        /// <returns>True to prevent the message from being used by the chromium instance, false to allow the borwser to continue with it</returns>
        public bool OnPreKeyEvent(IWebBrowser chromiumWebBrowser, IBrowser browser, KeyType type, int windowsKeyCode, int nativeKeyCode, CefEventFlags modifiers, bool isSystemKey, ref bool isKeyboardShortcut) {
            bool handled = false;
            // With no subscriber, every key is left to the browser.
            if (OnKeyDown != null) {
                // Modifiers are ORed into the key code so that keys compare equal to
                // ToolStripMenuItem.ShortcutKeys. For example, Ctrl+S arrives as S|Control.
                Keys keys = (Keys)windowsKeyCode;
                if ((modifiers & CefEventFlags.ControlDown) != 0)
                    keys |= Keys.Control;
                if ((modifiers & CefEventFlags.AltDown) != 0)
                    keys |= Keys.Alt;
                if ((modifiers & CefEventFlags.ShiftDown) != 0)
                    keys |= Keys.Shift;

                // Only RawKeyDown is forwarded, so each press reaches the host once, while key-up
                // and char events pass through. A handled key is flagged as a shortcut, and
                // returning true keeps Chromium from acting on it.
                if (type == KeyType.RawKeyDown) {
                    handled = OnKeyDown(keys);
                    isKeyboardShortcut = handled;
                }
            }
            return handled;
        }
    }
}
