/*
 * Tests the file methods of w.Bridge, each test working on a fresh temporary tree that the
 * constructor builds and Dispose deletes. Synchronous calls are checked by their return values and
 * by the files they leave. Asynchronous calls and fingerprintPaths are checked through the
 * arguments recorded for callbacks such as onFileOperation, which are read with Args and reset
 * with Clear. Dialog results are set beforehand with Window.Answer. The link and the process
 * checks need ln and sleep, as on Unix-like systems.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using VALSANO;
using Xunit;

namespace Tests {
	public class FileTests : IDisposable {
		// root/a.txt, root/sub/b.txt, root/sub/deep/c.log, root/link -> root/sub
		readonly string root = Path.Combine(Path.GetTempPath(), "updater-tests-" + Guid.NewGuid().ToString("N"));
		readonly Window w = Window.Start();

		public FileTests() {
			Directory.CreateDirectory(Path.Combine(root, "sub", "deep"));
			File.WriteAllText(P("a.txt"), "alpha");
			File.WriteAllText(P("sub/b.txt"), "bravo!");
			File.WriteAllText(P("sub/deep/c.log"), "charlie..");
			// WaitForExit makes sure the link exists before any test runs; ln must be on the PATH.
			Process.Start("ln", "-s \"" + P("sub") + "\" \"" + P("link") + "\"").WaitForExit();
		}

		public void Dispose() {
			w.Dispose();
			Directory.Delete(root, true);
		}

		string P(string relative) { return Path.Combine(root, relative.Replace('/', Path.DirectorySeparatorChar)); }
		string[] Json(string json) { return new JavaScriptSerializer().Deserialize<string[]>(json); }
		string Rel(string path) { return path.Substring(root.Length + 1); }

		[Fact]
		public void Paths() {
			var js = w.Bridge;
			Environment.SetEnvironmentVariable("UPDATER_TEST", root);
			Assert.Equal(P("x/y.txt"), js.expandPath("%UPDATER_TEST%\\x/y.txt"));
			Assert.Equal(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "docs", "z"), js.expandPath("~/docs\\z"));
			// Each folder helper puts the name inside a FileSystem.Id folder and creates that
			// folder.
			foreach (var path in new[] { js.pathToCacheFolder("f.bin"), js.pathToSupportFolder("f.bin"), js.pathToSupportFolder("f.bin", true), js.pathToTempFolder("f.bin") }) {
				Assert.EndsWith(Path.Combine(FileSystem.Id, "f.bin"), path);
				Assert.True(Directory.Exists(Path.GetDirectoryName(path)));
			}
			Assert.StartsWith(Path.GetTempPath(), js.pathToTempFolder(""));
			Assert.True(File.Exists(js.pathToResFolder("data\\data")));
		}

		[Fact]
		public void Queries() {
			var js = w.Bridge;
			Assert.True(js.hasFile(P("sub/b.txt")));
			Assert.False(js.hasFile(P("none")));
			Assert.True(js.isDirectory(P("sub")));
			// The link to sub is not reported as a directory, though getDirectories lists it
			// below.
			Assert.False(js.isDirectory(P("link")));
			Assert.False(js.isDirectory(P("a.txt")));
			Assert.True(js.isSymbolicLink(P("link")));
			Assert.False(js.isSymbolicLink(P("sub")));
			Assert.Equal(5, js.fileSize(P("a.txt")));
			// 35 = a.txt (5) plus b.txt (6) and c.log (9), which are counted twice: once under sub
			// and once through link. So the size follows the link.
			Assert.Equal(5 + 2 * (6 + 9), js.fileSize(root));
			Assert.Equal(new[] { "a.txt" }, Json(js.getFiles(root, "*.txt")).Select(Rel));
			// Without a depth only top-level files come back; 1 adds one level and -1 adds all
			// levels. None of these list files through link.
			Assert.Equal(new[] { "a.txt", "sub/b.txt" }, Json(js.getFiles(root, "*", 1)).Select(Rel).OrderBy(p => p));
			Assert.Equal(new[] { "a.txt", "sub/b.txt", "sub/deep/c.log" }, Json(js.getFiles(root, "*", -1)).Select(Rel).OrderBy(p => p));
			Assert.Equal(5, Json(js.getFiles(root, "*", -1, true)).Length);
			Assert.Equal(new[] { "sub/deep/c.log" }, Json(js.getFiles(root, "sub/d*.log", -1)).Select(Rel));
			// Directories come back with a trailing slash, and the link is among them.
			Assert.Equal(new[] { "link/", "sub/" }, Json(js.getDirectories(root)).Select(Rel).OrderBy(p => p));
			Assert.Equal("[]", js.getFiles(P("none")));
			using (var sha = SHA256.Create())
				Assert.Equal(BitConverter.ToString(sha.ComputeHash(File.ReadAllBytes(P("a.txt")))).Replace("-", "").ToLower(), js.fingerprintFile(P("a.txt")));
			Assert.Equal("1.0.0", js.getAppVersionAtPath(Path.Combine(FileSystem.ResPath, "com.garnofen.updater.exe")));
			using (var sleep = Process.Start("sleep", "5")) {
				// The Replace lets both /usr/bin/sleep and /bin/sleep pass. The process is killed
				// rather than left to run for five seconds.
				Assert.Equal("/bin/sleep", js.isRunning("sleep").Replace("/usr", ""));
				sleep.Kill();
			}
			Assert.Equal("", js.isRunning("no-such-process"));
			w.Boot();
			// A folder stands for every file below it, at any depth. args[0] joins their paths
			// with |, and args[1] contains their hashes.
			js.fingerprintPaths("[\"" + P("sub") + "\"]");
			var args = w.Args("onFingerPrinting");
			Assert.Equal("sub/b.txt|sub/deep/c.log", string.Join("|", ((string)args[0]).Split('|').Select(Rel).OrderBy(p => p)));
			Assert.Contains(js.fingerprintFile(P("sub/b.txt")), (string)args[1]);
		}

		[Fact]
		public void SynchronousOperations() {
			var js = w.Bridge;
			Assert.True(js.preparePath(P("new/dir/file.txt")));
			Assert.True(Directory.Exists(P("new/dir")));
			Assert.True(js.writeFile("hello", P("out/w.txt")));
			Assert.Equal("hello", js.readFile(P("out/w.txt")));
			Assert.Null(js.readFile(P("none")));
			Assert.True(js.copyFile(P("sub"), P("copy")));
			Assert.Equal("charlie..", File.ReadAllText(P("copy/deep/c.log")));
			Assert.False(js.copyFile(P("none"), P("copy2")));
			Assert.True(js.moveFile(P("copy"), P("moved")));
			Assert.False(Directory.Exists(P("copy")));
			Assert.True(js.moveFile(P("out/w.txt"), P("a.txt")));
			Assert.Equal("hello", File.ReadAllText(P("a.txt")));
			// Without a target, the archive goes beside the folder as moved.zip. Its entries sit
			// at the archive root, as unzipped/b.txt shows.
			Assert.Equal(P("moved.zip"), js.zipFile(P("moved")));
			Assert.Equal(P("unzipped"), js.unzipFile(P("moved.zip"), P("unzipped")));
			Assert.Equal("bravo!", File.ReadAllText(P("unzipped/b.txt")));
			Assert.Equal(P("moved"), js.unzipFile(P("moved.zip")));
			Assert.Null(js.unzipFile(P("a.txt"), P("bad")));
			// The archive's one entry, ../outside.txt, would land outside the target; unzipFile
			// returns null and writes nothing beside root.
			using (var zip = new System.IO.Compression.ZipArchive(File.Create(P("slip.zip")), System.IO.Compression.ZipArchiveMode.Create))
				using (var entry = new StreamWriter(zip.CreateEntry("../outside.txt").Open())) entry.Write("out");
			Assert.Null(js.unzipFile(P("slip.zip"), P("slip")));
			Assert.False(File.Exists(P("outside.txt")));
			var cached = js.cacheFile(P("a.txt"));
			Assert.Equal(js.pathToCacheFolder("a.txt"), cached);
			Assert.Equal("hello", File.ReadAllText(cached));
			Assert.True(js.deleteFile(P("moved")));
			Assert.False(js.hasFile(P("moved")));
			// Deleting the link removes only the link; sub keeps its files.
			Assert.True(js.deleteFile(P("link")));
			Assert.True(File.Exists(P("sub/b.txt")));
			Assert.False(js.deleteFile(P("none")));
		}

		/// <summary>
		/// Reads the first recorded onFileOperation argument and clears the record, so the next
		/// call reads the next operation.
		/// </summary>
		Dictionary<string, object> Operation() {
			var json = (string)w.Args("onFileOperation")[0];
			w.Clear();
			return new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(json);
		}

		[Fact]
		public void AsynchronousOperationsAnswerThePage() {
			var js = w.Bridge;
			w.Boot();
			// Paths come in source and target pairs: a.txt copies (OK), and the missing file does
			// not (NO).
			js.copyFilesAsync(Json2(P("a.txt"), P("c/a.txt"), P("none"), P("c/none")), "copy");
			var op = Operation();
			Assert.Equal((int)VALSANO.Message.Command.COPY, op["cmd"]);
			Assert.Equal("copy", op["userData"]);
			Assert.Equal(new object[] { "OK", "NO" }, ((ArrayList)op["answer"]).ToArray());
			js.moveFilesAsync(Json2(P("c/a.txt"), P("m/a.txt")), "move");
			Assert.Equal(new object[] { "OK" }, ((ArrayList)Operation()["answer"]).ToArray());
			Assert.True(File.Exists(P("m/a.txt")));
			js.deleteFilesAsync(Json2(P("m/a.txt"), P("none")), "delete");
			Assert.Equal(new object[] { "OK", "NO" }, ((ArrayList)Operation()["answer"]).ToArray());
			js.writeFileAsync("async", P("w.txt"));
			Assert.Equal(new object[] { "OK" }, ((ArrayList)Operation()["answer"]).ToArray());
			Assert.Equal("async", File.ReadAllText(P("w.txt")));
			js.cacheFilesAsync(Json2(P("w.txt")), "cache");
			Assert.Equal(new object[] { js.pathToCacheFolder("w.txt") }, ((ArrayList)Operation()["answer"]).ToArray());
			js.zipFile(P("sub"), P("s.zip"));
			js.unzipFileAsync(Json2(P("s.zip"), P("u")), "unzip");
			op = Operation();
			Assert.Equal(new object[] { P("u") }, ((ArrayList)op["answer"]).ToArray());
			// Here userData comes back wrapped in an object under Data, unlike the plain string
			// returned for copy.
			Assert.Equal("unzip", ((Dictionary<string, object>)op["userData"])["Data"]);
			Assert.True(File.Exists(P("u/deep/c.log")));
			VALSANO.Thread queue = null;
			// queue is declared first so the lambda can read it; the loop takes messages until
			// GoOn turns false.
			queue = new VALSANO.Thread(() => { while (queue.GoOn) queue.Next(); });
			queue.worker.IsBackground = true;
			queue.Queue(new VALSANO.Message(VALSANO.Message.Command.SYNC));
			queue.worker.Start();
			// Wait must return within five seconds of the SYNC message, leaving the queue empty.
			Assert.True(Task.Run(queue.Wait).Wait(5000));
			Assert.False(queue.HasNext());
		}

		static string Json2(params string[] paths) { return new JavaScriptSerializer().Serialize(paths); }

		[Fact]
		public void Dialogs() {
			var js = w.Bridge;
			// Each Answer sets the button and path of the next dialog before the call opens it.
			Window.Answer("Open", P("sub/b.txt"));
			Assert.Equal(new[] { P("sub/b.txt") }, Json(js.chooseFiles("txt,log", "Pick", true)));
			Window.Answer("Cancel");
			Assert.Equal("[]", js.chooseFiles());
			Window.Answer("Save", P("saved.txt"));
			Assert.Equal(P("saved.txt"), js.saveFileAs("contents", "txt", "saved.txt"));
			Assert.Equal("contents", File.ReadAllText(P("saved.txt")));
			Window.Answer("Cancel");
			Assert.Equal("", js.saveFileAs("contents"));
			Window.Answer("Cancel");
			Assert.Equal("[]", js.chooseFolders());
		}
	}
}
