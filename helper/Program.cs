using System;
using System.Diagnostics;
using System.IO.Pipes;
using System.Linq;
using System.Runtime.Serialization.Formatters.Binary;

namespace VALSANO.Helper {
	/// <summary>
	/// The elevated helper: started by Server with the app's id, it connects to the app's pipe and
	/// carries out each message it reads with the program's own FileSystem, until QUIT.
	/// </summary>
	static class Program {
		static int Main(string[] args) {
			// Started without the app's id as first argument, the helper exits with 1 and never
			// connects.
			if (args.Length == 0 || args[0] != FileSystem.Id) {
				return 1;
			}
			if (args.Contains("-debug")) {
				FileSystem.DebugLevel = FileSystem.DebugTarget.HELPER;
			}
			FileSystem.IsHelper = true;
			using (var pipe = new NamedPipeClientStream(".", FileSystem.Id + ".pipe", PipeDirection.InOut)) {
				pipe.Connect(10000);
				var bf = new BinaryFormatter { Binder = new Binder() };
				bool goOn = true, trusted = false;
				while (goOn) {
					var msg = (Message)bf.Deserialize(pipe);
					if (FileSystem.Debug) Console.WriteLine("[Helper] " + msg.Cmd);
					if (msg.Is(Message.Command.INIT)) {
						// INIT must carry the app's Guid; until one does, any other command gets
						// false and ends the loop.
						goOn = trusted = msg.Data[0] == FileSystem.Guid;
						msg.AppendAnswer(goOn ? Process.GetCurrentProcess().Id.ToString() : "NO");
					} else if (msg.Is(Message.Command.QUIT)) {
						goOn = false;
						msg.AppendAnswer(true);
					} else if (!trusted) {
						goOn = false;
						msg.AppendAnswer(false);
					} else {
						try {
							FileSystem.Execute(msg);
						} catch (Exception e) {
							if (FileSystem.Debug) Console.WriteLine("[Helper] " + e);
							msg.AppendAnswer(false);
						}
					}
					// Every message goes back with its answers, refused or failed ones too, so
					// there is one reply per message read.
					bf.Serialize(pipe, msg);
					pipe.Flush();
				}
			}
			return 0;
		}
	}
}
