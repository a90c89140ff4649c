/*
 * Carries out the app's file, folder, archive, process, registry and encryption work, and every
 * path a caller gives goes through ExpandPath first. Each operation is first tried in the current
 * process. When Windows refuses it (UnauthorizedAccessException, SecurityException for the
 * registry, error 740 for a program), the same work is wrapped in a Message and passed to Elevate,
 * which sends it to the elevated helper; the helper feeds it back into Execute, and IsHelper stops
 * it from elevating again. The Async methods queue messages for the single worker thread that
 * SetDelegate starts, and that thread also runs them through Execute.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Win32;
using VALSANO.Helper;
using VALSANO.UI;
using VALSANO.Utils;

namespace VALSANO {
	/// <summary>
	/// Files, folders, processes and registry of the app. What Windows refuses for want of rights
	/// is handed to the elevated helper; asynchronous work goes through one worker thread.
	/// </summary>
	public static class FileSystem {
		/// <summary>
		/// Adds nothing to Thread.IDelegate; SetDelegate takes an object of this type, and the
		/// worker hands each answered message to it.
		/// </summary>
		public interface IDelegate : Thread.IDelegate {
		}
		/// <summary>
		/// NONE turns Debug off; the helper's Main sets HELPER when started with -debug.
		/// </summary>
		public enum DebugTarget {
			NONE,
			ENGINE,
			HELPER
		}
		/// <summary>
		/// Domains cross the pipe as int text, and Execute parses them back with int.Parse, so
		/// these numbers must not change; Root maps MACHINE to HKLM and anything else to HKCU.
		/// </summary>
		public enum RegistryDomain {
			USER = 0,
			MACHINE = 1
		}

		/// <summary>
		/// The helper must be started with this as its first argument and connects to the pipe Id +
		/// ".pipe"; PathIn also adds it as a folder under each root, and the global encryption key
		/// is derived from it.
		/// </summary>
		public const string Id = "com.garnofen.updater";
		/// <summary>
		/// The helper compares the INIT message's first item with this and refuses other commands
		/// unless they match. It also salts ModString and the global key, so changing it leaves
		/// earlier fingerprints unmatched and globally encrypted text undecryptable.
		/// </summary>
		public const string Guid = "6f1d2c1e-58a4-4b8e-9a57-3c4d9e2b7a10";
		public static DebugTarget DebugLevel = DebugTarget.NONE;
		public static bool Debug => DebugLevel != DebugTarget.NONE;
		/// <summary>
		/// The base directory with its trailing separator removed; Server is built with it.
		/// </summary>
		public static string ResPath => AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);

		// Set in the helper, which has nobody to hand a refused operation to
		public static bool IsHelper;

		/// <summary>
		/// Created once by SetDelegate; Queue uses it without a check, so SetDelegate must run
		/// before any Async method.
		/// </summary>
		private static Thread worker;
		/// <summary>
		/// Built on the first elevation and kept for every later one.
		/// </summary>
		private static Server server;

		#region Worker
		/// <summary>
		/// Sets the worker going, handing what it finishes to the delegate.
		/// </summary>
		public static void SetDelegate(IDelegate obj) {
			// Only the first call creates and starts the thread; later calls only replace the
			// delegate.
			if (worker == null) {
				worker = new Thread(Work, "FileSystem");
				worker.worker.IsBackground = true;
				worker.Sync();
			}
			worker.SetDelegate(obj);
		}

		/// <summary>
		/// Runs until GoOn turns false, executing each queued message and handing the answered
		/// message to OnProcessing; a null from Next is skipped.
		/// </summary>
		private static void Work() {
			while (worker.GoOn) {
				Message msg = worker.Next();
				if (msg != null) {
					worker.OnProcessing(Execute(msg));
				}
			}
		}

		private static void Queue(Message msg) {
			worker.Queue(msg);
		}

		/// <summary>
		/// Carries out a message, one answer per item.
		/// </summary>
		public static Message Execute(Message msg) {
			string[] d = msg.Data;
			switch (msg.Cmd) {
			case Message.Command.RUN:
				// Passed false because the process running Execute either already has the rights
				// or elevates on its own on error 740.
				msg.AppendAnswer(Run(d[0], d[1], false, float.Parse(d[2])));
				break;
			case Message.Command.PREPARE:
				msg.AppendAnswer(PrepareFile(d[0]));
				break;
			case Message.Command.ACCESS:
				msg.AppendAnswer(GrantAccess(d[0]));
				break;
			case Message.Command.DELETE:
				foreach (var path in d)
					msg.AppendAnswer(Delete(path));
				break;
			case Message.Command.COPY:
				for (int i = 0; i + 1 < d.Length; i += 2)
					msg.AppendAnswer(Copy(d[i], d[i + 1]));
				break;
			case Message.Command.MOVE:
				for (int i = 0; i + 1 < d.Length; i += 2)
					msg.AppendAnswer(Move(d[i], d[i + 1]));
				break;
			case Message.Command.UNZIP:
				for (int i = 0; i + 1 < d.Length; i += 2)
					msg.AppendAnswer(Unzip(d[i], d[i + 1]) ?? "NO");
				break;
			case Message.Command.ZIP:
				msg.AppendAnswer(Zip(d[0], d[1]) ?? "NO");
				break;
			case Message.Command.CACHE:
				foreach (var path in d)
					msg.AppendAnswer(Cache(path) ?? "NO");
				break;
			case Message.Command.WRITE:
				msg.AppendAnswer(Write(d[0], d[1]));
				break;
			case Message.Command.URIREG:
				msg.AppendAnswer(RegisterURI(d[0], d[1]));
				break;
			case Message.Command.REGISTRY_WRITE:
				// The domain arrives as its int text: 0 for the user, 1 for the machine.
				msg.AppendAnswer(WriteRegistryKey(d[0], d[1], d[2], (RegistryDomain)int.Parse(d[3])));
				break;
			case Message.Command.REGISTRY_DELETE:
				msg.AppendAnswer(DeleteRegistryKey(d[0], d[1], (RegistryDomain)int.Parse(d[3])));
				break;
			}
			return msg;
		}

		/// <summary>
		/// Hands a message to the elevated helper and returns its answer; the helper itself has nobody to hand it to.
		/// </summary>
		private static Message Elevate(Message msg) {
			if (IsHelper) {
				return msg;
			}
			if (server == null) {
				server = new Server(Id, ResPath);
			}
			if (Debug) Console.WriteLine("[FileSystem] Elevating " + msg.Cmd);
			return server.Send(msg);
		}

		public static void AsyncDelete(string[] files, string data) {
			Queue(new FileDeleteMessage(files, data));
		}
		public static void AsyncCopy(string[] paths, string data) {
			Queue(new FileCopyMessage(paths, data));
		}
		public static void AsyncMove(string[] paths, string data) {
			Queue(new FileMoveMessage(paths, data));
		}
		/// <summary>
		/// paths needs at least two items, since paths[0] and paths[1] also go into
		/// JavaScriptUnzipData with data.
		/// </summary>
		public static void AsyncUnzip(string[] paths, string data) {
			Queue(new FileUnzipMessage(paths, new JavaScriptUnzipData(paths[0], paths[1], data)));
		}
		public static void AsyncCache(string[] paths, string data) {
			Queue(new FileCacheMessage(paths, data));
		}
		public static void AsyncWrite(string str, string dst) {
			Queue(new FileWriteMessage(str, dst) { UserData = "" });
		}
		public static void AsyncRun(string cmd, string args, string data) {
			Queue(new RunMessage(cmd, args, data));
		}
		#endregion

		#region Paths
		/// <summary>
		/// Expands ~ and environment variables; \ and / are taken alike.
		/// </summary>
		public static string ExpandPath(string path) {
			if (string.IsNullOrEmpty(path)) {
				return path;
			}
			if (path[0] == '~') {
				path = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile) + path.Substring(1);
			}
			path = Environment.ExpandEnvironmentVariables(path);
			return path.Replace('\\', Path.DirectorySeparatorChar).Replace('/', Path.DirectorySeparatorChar);
		}

		/// <summary>
		/// Adds the Id folder under root and always creates it, even when only a path is wanted;
		/// deeper folders are not made. Leading separators are trimmed because Path.Combine would
		/// otherwise return the rooted path alone. For example, root C:\Temp and "\x\y.txt" give
		/// C:\Temp\&lt;Id&gt;\x\y.txt.
		/// </summary>
		private static string PathIn(string root, string path) {
			root = Path.Combine(root, Id);
			Directory.CreateDirectory(root);
			return Path.Combine(root, ExpandPath(path).TrimStart(Path.DirectorySeparatorChar));
		}
		public static string PathToApplicationCacheFolder(string path) {
			return PathIn(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Cache"), path);
		}
		public static string PathToApplicationSupportFolder(string path) {
			return PathIn(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), path);
		}
		public static string PathToUserSupportFolder(string path) {
			return PathIn(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), path);
		}
		public static string PathToApplicationTempFolder(string path) {
			return PathIn(Path.GetTempPath(), path);
		}
		/// <summary>
		/// Unlike the folders above, this one gets no Id folder and nothing is created.
		/// </summary>
		public static string PathToApplicationResFolder(string path) {
			return Path.Combine(ResPath, ExpandPath(path).TrimStart(Path.DirectorySeparatorChar));
		}
		#endregion

		#region Queries
		public static bool Has(string path) {
			path = ExpandPath(path);
			return File.Exists(path) || Directory.Exists(path);
		}

		/// <summary>
		/// True for a folder; an opaque one (symbolic link or junction) only if inspectOpaque.
		/// </summary>
		public static bool IsDirectory(string path, bool inspectOpaque = false) {
			path = ExpandPath(path);
			return Directory.Exists(path) && (inspectOpaque || !IsSymbolicLink(path));
		}

		/// <summary>
		/// The reparse-point bit covers both symbolic links and junctions; Has is checked first
		/// because GetAttributes throws on a missing path.
		/// </summary>
		public static bool IsSymbolicLink(string path) {
			path = ExpandPath(path);
			return Has(path) && (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0;
		}

		public static string[] GetFiles(string path, string search, int depth, bool inspectOpaque = false) {
			return GetFiles(path, search, "", depth, inspectOpaque);
		}

		/// <summary>
		/// Files under a folder, matching the search pattern and the filter (a regular expression on
		/// the path below the folder, written with \). Depth: -1 every level, 0 the folder's own.
		/// </summary>
		public static string[] GetFiles(string path, string search, string filter, int depth, bool inspectOpaque) {
			path = ExpandPath(path);
			if (File.Exists(path)) {
				return new string[] { path };
			}
			var res = new List<string>();
			Walk(path, depth, inspectOpaque, dir => res.AddRange(Directory.GetFiles(dir, search)));
			if (!string.IsNullOrEmpty(filter)) {
				var regex = new Regex("^" + filter + "$", RegexOptions.IgnoreCase);
				res = res.FindAll(f => regex.IsMatch(f.Substring(path.Length).TrimStart(Path.DirectorySeparatorChar).Replace(Path.DirectorySeparatorChar, '\\')));
			}
			return res.ToArray();
		}

		/// <summary>
		/// The folder's own folders, opaque ones included.
		/// </summary>
		public static string[] GetFolders(string path, bool inspectOpaque) {
			path = ExpandPath(path);
			return Directory.Exists(path) ? Directory.GetDirectories(path) : new string[0];
		}

		/// <summary>
		/// Visits a folder before its subfolders. Depth counts down by one per level and stops at
		/// 0, so a negative depth never stops. Opaque subfolders are skipped unless inspectOpaque
		/// is set.
		/// </summary>
		private static void Walk(string dir, int depth, bool inspectOpaque, Action<string> visit) {
			if (!Directory.Exists(dir)) {
				return;
			}
			visit(dir);
			if (depth != 0) {
				foreach (var sub in Directory.GetDirectories(dir)) {
					if (inspectOpaque || !IsSymbolicLink(sub)) {
						Walk(sub, depth - 1, inspectOpaque, visit);
					}
				}
			}
		}

		/// <summary>
		/// The app's own twist of a string: a fingerprint made for this app matches only here.
		/// </summary>
		public static string ModString(string str) {
			// Prefixes the Guid before hashing, so the same string gives a different fingerprint
			// in any app with another Guid.
			return FingerPrint.Hash(Encoding.UTF8.GetBytes(Guid + str));
		}
		#endregion

		#region Files
		/// <summary>
		/// Returns null for a missing path or a folder; it never elevates.
		/// </summary>
		public static string Read(string path) {
			path = ExpandPath(path);
			return File.Exists(path) ? File.ReadAllText(path) : null;
		}

		/// <summary>
		/// Makes the folders a path needs; a path that ends with a separator is a folder itself.
		/// </summary>
		public static bool PrepareFile(string path) {
			path = ExpandPath(path);
			var dir = path.EndsWith(Path.DirectorySeparatorChar.ToString()) ? path : Path.GetDirectoryName(path);
			try {
				if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
				return true;
			} catch (UnauthorizedAccessException) {
				return Elevate(new FilePrepareMessage(path)).Check() && Elevate(new GrantAccessMessage(dir)).Check();
			}
		}

		/// <summary>
		/// Overwrites dst. A refusal from either PrepareFile or the write sends the whole write to
		/// the helper; an IOException gives false, and other exceptions reach the caller.
		/// </summary>
		public static bool Write(string str, string dst) {
			dst = ExpandPath(dst);
			try {
				PrepareFile(dst);
				File.WriteAllText(dst, str);
				return true;
			} catch (UnauthorizedAccessException) {
				return Elevate(new FileWriteMessage(str, dst)).Check();
			} catch (IOException) {
				return false;
			}
		}

		/// <summary>
		/// A real folder is deleted recursively, but a linked folder is deleted without recursion,
		/// so only the link goes and not its target's contents. A missing path gives false.
		/// </summary>
		public static bool Delete(string path) {
			path = ExpandPath(path);
			try {
				if (Directory.Exists(path) && !IsSymbolicLink(path)) {
					Directory.Delete(path, true);
				} else if (Directory.Exists(path)) {
					Directory.Delete(path);
				} else if (File.Exists(path)) {
					File.Delete(path);
				} else {
					return false;
				}
				return true;
			} catch (UnauthorizedAccessException) {
				return Elevate(new FileDeleteMessage(path)).Check();
			} catch (IOException) {
				return false;
			}
		}

		/// <summary>
		/// Folders are copied recursively and existing files are overwritten. Linked subfolders
		/// pass Directory.Exists and are copied as if they were real. All stops at the first
		/// subfolder that fails, and the result is then false. A refusal anywhere repeats the whole
		/// copy in the helper, including files already copied.
		/// </summary>
		public static bool Copy(string src, string dst) {
			src = ExpandPath(src);
			dst = ExpandPath(dst);
			try {
				if (Directory.Exists(src)) {
					Directory.CreateDirectory(dst);
					foreach (var file in Directory.GetFiles(src)) {
						File.Copy(file, Path.Combine(dst, Path.GetFileName(file)), true);
					}
					return Directory.GetDirectories(src).All(sub => Copy(sub, Path.Combine(dst, Path.GetFileName(sub))));
				}
				if (!File.Exists(src)) {
					return false;
				}
				PrepareFile(dst);
				File.Copy(src, dst, true);
				return true;
			} catch (UnauthorizedAccessException) {
				return Elevate(new FileCopyMessage(src, dst)).Check();
			} catch (IOException) {
				return false;
			}
		}

		/// <summary>
		/// An existing destination is deleted first because File.Move and Directory.Move both fail
		/// when it exists. If that delete fails, the move throws an IOException and the result is
		/// false. PrepareFile makes only the parent folder, which is what Directory.Move needs.
		/// </summary>
		public static bool Move(string src, string dst) {
			src = ExpandPath(src);
			dst = ExpandPath(dst);
			try {
				if (!Has(src)) {
					return false;
				}
				if (Has(dst)) {
					Delete(dst);
				}
				PrepareFile(dst);
				if (Directory.Exists(src)) {
					Directory.Move(src, dst);
				} else {
					File.Move(src, dst);
				}
				return true;
			} catch (UnauthorizedAccessException) {
				return Elevate(new FileMoveMessage(src, dst)).Check();
			} catch (IOException) {
				return false;
			}
		}

		/// <summary>
		/// Zips a file or a folder; the archive goes beside it unless dst is given. Returns its path.
		/// </summary>
		public static string Zip(string src, string dst = null) {
			src = ExpandPath(src).TrimEnd(Path.DirectorySeparatorChar);
			dst = string.IsNullOrEmpty(dst) ? src + ".zip" : ExpandPath(dst);
			try {
				if (!Has(src)) {
					return null;
				}
				PrepareFile(dst);
				File.Delete(dst);
				if (Directory.Exists(src)) {
					ZipFile.CreateFromDirectory(src, dst);
				} else {
					using (var archive = ZipFile.Open(dst, ZipArchiveMode.Create)) {
						archive.CreateEntryFromFile(src, Path.GetFileName(src));
					}
				}
				return dst;
			} catch (UnauthorizedAccessException) {
				return Elevate(new FileZipMessage(src, dst)).GetAnswer(0);
			} catch (IOException) {
				return null;
			}
		}

		/// <summary>
		/// Unzips into dst, or into a folder named after the archive beside it. Returns the folder.
		/// </summary>
		public static string Unzip(string src, string dst = null) {
			src = ExpandPath(src);
			dst = string.IsNullOrEmpty(dst) ? Path.Combine(Path.GetDirectoryName(src), Path.GetFileNameWithoutExtension(src)) : ExpandPath(dst);
			try {
				if (!File.Exists(src)) {
					return null;
				}
				// Ending root with a separator stops StartsWith from accepting a sibling such as
				// C:\x\pack2.
				var root = Path.GetFullPath(dst).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
				using (var archive = ZipFile.OpenRead(src)) {
					foreach (var entry in archive.Entries) {
						// Entry names may use / or \, so both are normalised before combining. An
						// entry that resolves outside root, such as "../a.txt", aborts the whole
						// unzip with an IOException and returns null, and entries already
						// extracted stay.
						var target = Path.GetFullPath(Path.Combine(root, entry.FullName.Replace('\\', Path.DirectorySeparatorChar).Replace('/', Path.DirectorySeparatorChar)));
						if (!target.StartsWith(root, StringComparison.Ordinal)) {
							throw new IOException("Entry outside the folder: " + entry.FullName);
						}
						// For a folder entry like "sub/", the full path keeps its trailing
						// separator, so PrepareFile creates the folder itself.
						PrepareFile(target);
						if (entry.Name.Length > 0) {
							entry.ExtractToFile(target, true);
						}
					}
				}
				return dst;
			} catch (UnauthorizedAccessException) {
				return Elevate(new FileUnzipMessage(src, dst)).GetAnswer(0);
			} catch (Exception e) when (e is IOException || e is InvalidDataException) {
				return null;
			}
		}

		/// <summary>
		/// Copies a file into the app's cache folder and returns the cached path.
		/// </summary>
		public static string Cache(string path) {
			path = ExpandPath(path);
			var dst = PathToApplicationCacheFolder(Path.GetFileName(path));
			return Copy(path, dst) ? dst : null;
		}

		/// <summary>
		/// Throws if the path does not exist; it never elevates.
		/// </summary>
		public static void Hide(string path) {
			path = ExpandPath(path);
			File.SetAttributes(path, File.GetAttributes(path) | FileAttributes.Hidden);
		}

		/// <summary>
		/// Lets every user change a path that the helper made.
		/// </summary>
		public static bool GrantAccess(string path) {
			try {
				var info = new DirectoryInfo(ExpandPath(path));
				var security = info.GetAccessControl();
				security.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(WellKnownSidType.WorldSid, null), FileSystemRights.FullControl,
					InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.None, AccessControlType.Allow));
				info.SetAccessControl(security);
				return true;
			} catch (Exception) {
				return false;
			}
		}

		/// <summary>
		/// Uses the WScript.Shell COM object through late binding. An empty icon keeps the target's
		/// own icon.
		/// </summary>
		public static void CreateShortcut(string src, string dst, string icon) {
			dynamic shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell"));
			var shortcut = (IWshRuntimeLibrary.IWshShortcut)shell.CreateShortcut(ExpandPath(dst));
			shortcut.TargetPath = ExpandPath(src);
			if (!string.IsNullOrEmpty(icon)) shortcut.IconLocation = ExpandPath(icon);
			shortcut.Save();
		}
		#endregion

		#region Dialogs
		// "png,jpg" -> "png, jpg|*.png;*.jpg"; empty -> every file
		private static string Filter(string filters) {
			// Leading * and . are stripped only in the pattern part, so "*.png; jpg" becomes
			// "*.png, jpg|*.png;*.jpg".
			var ext = (filters ?? "").Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries);
			return ext.Length == 0 ? "*.*|*.*" : string.Join(", ", ext) + "|" + string.Join(";", ext.Select(e => "*." + e.TrimStart('*', '.')));
		}

		public static string[] Choose(string filters, string text, bool multi) {
			using (var dialog = new OpenFileDialog { Filter = Filter(filters), Title = text, Multiselect = multi }) {
				// Cancelling gives an empty array.
				return dialog.ShowDialog() == DialogResult.OK ? dialog.FileNames : new string[0];
			}
		}

		public static string[] ChooseFolders(string text, bool multi) {
			using (var dialog = new FolderBrowserDialog { Description = text }) {
				// Returns at most one folder.
				return dialog.ShowDialog() == DialogResult.OK ? new string[] { dialog.SelectedPath } : new string[0];
			}
		}

		public static string SaveAs(string contents, string filters, string name, string text) {
			using (var dialog = new SaveFileDialog { Filter = Filter(filters), FileName = name, Title = text }) {
				// Returns "" when the dialog is cancelled or the write fails; the write goes
				// through Write, so it may elevate.
				return (dialog.ShowDialog() == DialogResult.OK && Write(contents, dialog.FileName)) ? dialog.FileName : "";
			}
		}
		#endregion

		#region Processes
		/// <summary>
		/// Runs a program and returns {"code":N,"text":"..."}; past the timeout (seconds, 0 for
		/// none) it is stopped and the code is -1.
		/// </summary>
		public static string Run(string cmd, string args, bool elevated, float timeout = 0) {
			// In the helper, elevated is ignored and the program runs in place.
			if (elevated && !IsHelper) {
				return Elevate(new RunMessage(cmd, args, timeout)).GetAnswer(0);
			}
			int code;
			var text = new StringBuilder();
			try {
				using (var proc = new Process()) {
					proc.StartInfo.FileName = ExpandPath(cmd);
					proc.StartInfo.Arguments = args ?? "";
					proc.StartInfo.UseShellExecute = false;
					proc.StartInfo.CreateNoWindow = true;
					proc.StartInfo.RedirectStandardOutput = true;
					proc.StartInfo.RedirectStandardError = true;
					// Output and error lines are merged in the order they arrive. The handlers run
					// on other threads, so text is locked.
					DataReceivedEventHandler append = (sender, e) => { if (e.Data != null) lock (text) text.AppendLine(e.Data); };
					proc.OutputDataReceived += append;
					proc.ErrorDataReceived += append;
					proc.Start();
					proc.BeginOutputReadLine();
					proc.BeginErrorReadLine();
					// A timeout of 2.5 waits 2500 ms. After the timed wait succeeds, the
					// parameterless wait lets the asynchronous readers finish taking in redirected
					// output before ExitCode is read.
					if (proc.WaitForExit(timeout > 0 ? (int)(timeout * 1000) : -1)) {
						proc.WaitForExit();
						code = proc.ExitCode;
					} else {
						proc.Kill();
						code = -1;
					}
				}
			} catch (System.ComponentModel.Win32Exception e) {
				// Error 740 means the program needs elevation; outside the helper it is retried
				// once there, and the helper's JSON answer is returned as it is. Any other start
				// failure gives code -1, with the error message as the text.
				const int ERROR_ELEVATION_REQUIRED = 740;
				if (e.NativeErrorCode == ERROR_ELEVATION_REQUIRED && !IsHelper) {
					return Elevate(new RunMessage(cmd, args, timeout)).GetAnswer(0);
				}
				code = -1;
				text.Append(e.Message);
			}
			lock (text) {
				// For example, a program that prints ok and exits with 0 gives
				// {"code":0,"text":"ok\r\n"}.
				return new JavaScriptSerializer().Serialize(new Dictionary<string, object> { { "code", code }, { "text", text.ToString() } });
			}
		}
		#endregion

		#region Registry
		private static RegistryKey Root(RegistryDomain domain) {
			return domain == RegistryDomain.MACHINE ? Registry.LocalMachine : Registry.CurrentUser;
		}

		/// <summary>
		/// A missing key or value gives ""; a null property reads the key's default value. It never
		/// elevates.
		/// </summary>
		public static string ReadRegistryKey(string key, string property, RegistryDomain domain) {
			using (var rk = Root(domain).OpenSubKey(key)) {
				return rk?.GetValue(property ?? "")?.ToString() ?? "";
			}
		}

		/// <summary>
		/// Creates the key if it is missing and stores value as a string; a null property writes
		/// the default value. Writing under HKLM without rights throws, and the helper repeats the
		/// write.
		/// </summary>
		public static bool WriteRegistryKey(string key, string property, string value, RegistryDomain domain) {
			try {
				using (var rk = Root(domain).CreateSubKey(key)) {
					rk.SetValue(property ?? "", value ?? "");
				}
				return true;
			} catch (Exception e) when (e is UnauthorizedAccessException || e is SecurityException) {
				return Elevate(new RegistryMessage(Message.Command.REGISTRY_WRITE, key, property, value, (int)domain)).Check();
			}
		}

		/// <summary>
		/// Deletes a value, or the whole key when no property is named.
		/// </summary>
		public static bool DeleteRegistryKey(string key, string property, RegistryDomain domain) {
			try {
				if (string.IsNullOrEmpty(property)) {
					Root(domain).DeleteSubKeyTree(key, false);
				} else {
					using (var rk = Root(domain).OpenSubKey(key, true)) {
						rk?.DeleteValue(property, false);
					}
				}
				return true;
			} catch (Exception e) when (e is UnauthorizedAccessException || e is SecurityException) {
				return Elevate(new RegistryMessage(Message.Command.REGISTRY_DELETE, key, property, (int)domain)).Check();
			}
		}

		/// <summary>
		/// Registers the URI scheme so that its links start the program with the link.
		/// </summary>
		public static void RegisterURI(string uri) {
			if (!string.IsNullOrEmpty(uri)) {
				RegisterURI(uri, Application.ExecutablePath);
			}
		}

		private static bool RegisterURI(string uri, string path) {
			var key = "Software\\Classes\\" + uri;
			return WriteRegistryKey(key, "", "URL:" + uri, RegistryDomain.USER)
				&& WriteRegistryKey(key, "URL Protocol", "", RegistryDomain.USER)
				&& WriteRegistryKey(key + "\\shell\\open\\command", "", "\"" + path + "\" \"%1\"", RegistryDomain.USER);
		}
		#endregion

		#region Encryption
		// AES-256-CBC; the random IV goes first, the whole in base64
		private static byte[] Key(bool global) {
			using (var sha = SHA256.Create()) {
				return sha.ComputeHash(Encoding.UTF8.GetBytes(global ? Id + "/" + Guid : FingerPrint.User()));
			}
		}

		/// <summary>
		/// Output is base64 of the 16-byte IV followed by the ciphertext. For example, a 5-byte
		/// string pads to 16 bytes, making 32 bytes in all and 44 base64 characters.
		/// </summary>
		public static string Encrypt(string str, bool global) {
			using (var aes = Aes.Create()) {
				aes.Key = Key(global);
				aes.GenerateIV();
				using (var enc = aes.CreateEncryptor()) {
					var data = Encoding.UTF8.GetBytes(str);
					return Convert.ToBase64String(aes.IV.Concat(enc.TransformFinalBlock(data, 0, data.Length)).ToArray());
				}
			}
		}

		/// <summary>
		/// Whitespace around the text is trimmed. The first 16 bytes are the IV and the rest is
		/// ciphertext. A wrong key or altered data throws a CryptographicException.
		/// </summary>
		public static string Decrypt(string str, bool global) {
			var data = Convert.FromBase64String(str.Trim());
			using (var aes = Aes.Create()) {
				aes.Key = Key(global);
				aes.IV = data.Take(16).ToArray();
				using (var dec = aes.CreateDecryptor()) {
					return Encoding.UTF8.GetString(dec.TransformFinalBlock(data, 16, data.Length - 16));
				}
			}
		}
		#endregion
	}
}
