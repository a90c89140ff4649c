/*
 * Declares the Win32 functions and power flags that the program calls through P/Invoke.
 */
using System;
using System.Runtime.InteropServices;

namespace VALSANO {
	/// <summary>
	/// Win32 calls.
	/// </summary>
	public static class Native {
		/// <summary>
		/// Together with ES_SYSTEM_REQUIRED, this keeps the system from sleeping until
		/// SetThreadExecutionState is called again.
		/// </summary>
		public const uint ES_CONTINUOUS = 0x80000000;
		public const uint ES_SYSTEM_REQUIRED = 0x00000001;

		[DllImport("user32.dll")]
		public static extern bool ReleaseCapture();

		[DllImport("user32.dll")]
		public static extern IntPtr SendMessage(IntPtr hWnd, int msg, int wParam, int lParam);

		[DllImport("kernel32.dll")]
		public static extern uint SetThreadExecutionState(uint esFlags);
	}
}
