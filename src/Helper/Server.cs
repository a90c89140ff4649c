using System;
using System.Runtime.Serialization.Formatters.Binary;
using System.IO;
using System.IO.Pipes;
using System.Threading;
using System.Diagnostics;

namespace VALSANO.Helper {
	/// <summary>
	/// Communication channel with an elevated helper process for commands taking admin rights
	/// </summary>
	internal class Server {
		private string path;
		private Process helper;
		private NamedPipeServerStream server;
		Semaphore sema = new Semaphore(0, 1);

		public Server(string appId, string path) {
			//find path
			string[] nameParts = FileSystem.Id.Split('.');
			// FileSystem.Id needs at least three dot-separated parts. The third becomes
			// "helper.exe", so "a.b.c" gives "a.b.helper.exe" and "a.b.c.d" gives
			// "a.b.helper.exe.d".
			nameParts[2] = "helper.exe";
			this.path = Path.Combine(path, String.Join(".", nameParts));
		}
		~Server() {
			//make sure we quit application
			disconnect();
		}
		private bool connect() {
			if(server != null)
				disconnect();
			if(FileSystem.Debug)
				Console.WriteLine("[Helper] Connecting:");

			// Only one pipe instance is allowed. The wait for a connection starts before the
			// helper launches, so an early connect is not missed.
			server = new NamedPipeServerStream(
				FileSystem.Id + ".pipe",
				PipeDirection.InOut,
				1,
				PipeTransmissionMode.Byte,
				PipeOptions.Asynchronous
			);

			//create client
			IAsyncResult result = server.BeginWaitForConnection(
				new AsyncCallback(WaitForConnectionCallBack),
				server
			);

			try {
				if(FileSystem.Debug)
					Console.WriteLine("[Helper] Launching process: " + path + " (" + FileSystem.Has(path) + ")");

				//start process (run as admin)
				Process proc = new Process();
				proc.StartInfo.FileName = path;
				proc.StartInfo.Arguments = FileSystem.Id + (FileSystem.Debug ? " -debug" : "");
				if(FileSystem.DebugLevel!=FileSystem.DebugTarget.HELPER)
					proc.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
				proc.StartInfo.UseShellExecute = true;
				// The "runas" verb needs UseShellExecute. If elevation is refused, Start throws,
				// the catch below logs it, and connect returns false.
				proc.StartInfo.Verb = "runas";
				proc.Start();

				//wait for client to connect
				if(FileSystem.Debug)
					Console.WriteLine("[Helper] Synchronizing ...");
				
				//block / sync until child connects
				const int TIMEOUT = 1000;
				// Waits up to 1000 ms for the connection, then up to 10000 ms for the callback to
				// release the semaphore.
				if(result.AsyncWaitHandle.WaitOne(TIMEOUT) && sema.WaitOne(10*TIMEOUT)) {
					//retrieve helper process pid
					string[] data = { FileSystem.Guid };
					// allowFailure is true so a failed INIT never re-enters connect. A pid that
					// does not parse leaves helper null and connect returns false.
					string pid = Send(new Message(Message.Command.INIT, data, Message.Category.STANDARD), true).GetAnswer(0);
					if(FileSystem.Debug)
						Console.WriteLine("[Helper] Connected (" + pid + ")");
					try {
						helper = Process.GetProcessById(int.Parse(pid));
					} catch {
						//failed
						helper = null;
					}
				} else {
					Console.WriteLine("Timeout");
					// Clearing server stops disconnect from sending QUIT over a pipe that never
					// connected.
					server.Close();
					server = null;
				}
			} catch(Exception ex) {
				Console.WriteLine("[Helper] Connection error: " + ex);
			}
			if(FileSystem.Debug)
				Console.WriteLine("[Helper] " + ((helper != null) ? "Done" : "... Error"));
			return (helper != null);
		}
		/// <summary>
		/// Send a quit signal to the helper process
		/// </summary>
		public void Quit() {
			disconnect();
		}
		/// <summary>
		/// Close connection and kill helper process
		/// </summary>
		private void disconnect() {
			if(server != null) {
				//send exit signal
				Send(new Message(Message.Command.QUIT, Message.Category.STANDARD), true);
				//close helper process
				server.Close();
				server = null;
			}
			if(helper != null) {
				//abort helper
				try {
					helper.Kill();
				} catch { }
				helper = null;
			}
		}
		private void WaitForConnectionCallBack(IAsyncResult result) {
			try {
				server.EndWaitForConnection(result);
				// The semaphore's maximum is 1, so a second Release without a matching wait
				// throws; that lands in the catch below.
				sema.Release();
			} catch(Exception e) {
				Console.WriteLine("CALLBACK FAILED:" + e);
			}
		}
		/// <summary>
		/// Send and retrieve a simply string result from helper
		/// </summary>
		/// <param name="cmd"></param>
		/// <param name="data"></param>
		/// <returns></returns>
		public string Send(Message.Command cmd, string[] data) {
			return Send(new Message(cmd, data, Message.Category.STANDARD), false).GetAnswer(0);
		}
		/// <summary>
		/// Send and retrieve a general server-compatible message
		/// </summary>
		/// <param name="msg"></param>
		/// <param name="allowFailure"></param>
		/// <returns></returns>
		public Message Send(Message msg, bool allowFailure = false) {
			bool ok = false;
			if(server != null) {
				try {
					if(FileSystem.Debug)
						Console.WriteLine("[Helper] Sending");
					BinaryFormatter bf = new BinaryFormatter();
					bf.Binder = new Binder();
					bf.Serialize(server, msg);
					// Blocks until the helper has read every byte of the request before the reply
					// is read.
					server.WaitForPipeDrain();
					msg = (Message)bf.Deserialize(server);
					if(FileSystem.Debug)
						Console.WriteLine("[Helper] Done");
					ok = true;
				} catch(Exception) {
					//connection failed
				}
			}
			// Reconnects once, then re-sends with allowFailure true so there is no further retry.
			// If that fails, msg is returned unchanged.
			if(!ok && !allowFailure) {
				if(FileSystem.Debug)
					Console.WriteLine("[Helper] Will attempt to reconnect ...");
				//try reconnect
				ok = connect();
				if(ok) {
					//re-send
					msg = Send(msg, true);
				}
				if(FileSystem.Debug)
					Console.WriteLine("[Helper] " + (ok ? "Done" : "... Error"));
			}
			return msg;
		}
	}
}
