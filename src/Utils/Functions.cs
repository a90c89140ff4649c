/*
 * Gives the full file path of a process's main executable module.
 */
using System.Diagnostics;

namespace VALSANO.Utils {
	public static class Functions {
		public static string GetProcessPath(Process process) {
			return process.MainModule.FileName;
		}
	}
}
