/*
 * Turns launch at login on or off by writing or deleting a current-user Run registry value named
 * FileSystem.Id, holding this executable's quoted path plus -login.
 */
using Microsoft.Win32;
using System.ComponentModel.Design;
using System.Windows.Forms;
using System.Security.Principal;


namespace VALSANO {
	public static class LoginLauncher {
		public static void setLaunchAtLogin(bool mode) {
			RegistryKey rk = Registry.CurrentUser.OpenSubKey("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Run", true);
			if (mode) {
				rk.SetValue(FileSystem.Id, "\"" + System.Windows.Forms.Application.ExecutablePath + "\" -login");
			}
			else {
				// Passing false means a value that is already missing raises no exception.
				rk.DeleteValue(FileSystem.Id, false);
			}
		}

		public static bool willLaunchAtLogin() {
			RegistryKey rk = Registry.CurrentUser.OpenSubKey("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Run", true);
			return ((string)rk.GetValue(FileSystem.Id)) == "\"" + Application.ExecutablePath + "\" -login";
		}

	}
}
