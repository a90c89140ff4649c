using System.Windows.Forms;

namespace VALSANO.UI {
    /// <summary>
    /// Custom class to make a one-shot key event trigger for shortcuts in a menu.
    /// </summary>
    public class Menu : MenuStrip {
        /// <summary>
        /// Process a menu shortcut key
        /// </summary>
        /// <param name="key">The key to test.</param>
        /// <returns>True if a menu item was activated, false otherwise.</returns>
        public bool PerformActionForKeys(Keys key) {
            // Escape or Cancel only closes the open drop-downs and still returns false.
            if (key == Keys.Escape || key == Keys.Cancel) {
                foreach (ToolStripMenuItem item in this.Items) {
                    item.HideDropDown();
                }
            }
            else if (key != (Keys.ControlKey | Keys.Control)) {
                // The keyboard handler ORs in modifier flags. A bare Ctrl press therefore arrives
                // as ControlKey|Control and is ignored above, while a bare Alt press arrives as
                // Menu|Alt and is reported as handled.
                if (key == (Keys.Menu | Keys.Alt)) {
                    return true;
                }

                // Only top-level items and their direct children are searched.
                foreach (ToolStripMenuItem item in this.Items) {
                    if (PerformItemActionForKeys(item, key))
                        return true;

                    foreach (ToolStripItem subitem in item.DropDownItems) {
                        if (PerformItemActionForKeys(subitem, key))
                            return true;
                    }
                }
            }
            return false;
        }
        /// <summary>
        /// Process a menu item shortcut key
        /// </summary>
        /// <param name="item">The menu item to test</param>
        /// <param name="key">The key to test</param>
        /// <returns>True if the item was activated, false otherwise.</returns>
        private bool PerformItemActionForKeys(ToolStripItem item, Keys key) {
            bool res = false;
            // Items with empty text, such as separators, are skipped before the cast to
            // ToolStripMenuItem.
            if (item.Text.Length > 0) {
                Keys realKey = ((ToolStripMenuItem)item).ShortcutKeys;
                if (realKey != Keys.None && key.Equals(realKey)) {
                    item.PerformClick();
                    res = true;
                }
            }
            return res;
        }
    }
}
