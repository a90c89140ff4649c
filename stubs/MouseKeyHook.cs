// Stand-in for Gma.System.MouseKeyHook (global mouse and keyboard hooks), which no registry
// serves here. A global hook is the operating system's: this one hands out the events and
// raises them only when its Raise methods are called.
using System;
using System.Windows.Forms;

namespace Gma.System.MouseKeyHook {
	public interface IKeyboardMouseEvents : IDisposable {
		event MouseEventHandler MouseMove;
		event MouseEventHandler MouseDragFinished;
	}

	public class GlobalEvents : IKeyboardMouseEvents {
		public event MouseEventHandler MouseMove;
		public event MouseEventHandler MouseDragFinished;
		public void RaiseMouseMove(MouseEventArgs e) { MouseMove?.Invoke(this, e); }
		public void RaiseMouseDragFinished(MouseEventArgs e) { MouseDragFinished?.Invoke(this, e); }
		public void Dispose() { MouseMove = null; MouseDragFinished = null; }
	}

	public static class Hook {
		public static IKeyboardMouseEvents GlobalEvents() { return new GlobalEvents(); }
	}
}
