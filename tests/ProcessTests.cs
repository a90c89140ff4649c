/*
 * Exercises the bridge's process calls end to end against a real main window. Foreground runs
 * return JSON with an exit code and output text. Callback runs deliver their result later as an
 * onRunCommand script, and background tasks are collected by terminating them. The tests also
 * cover fingerprint-gated actions, registry access per domain, and a separate helper process that
 * talks over a named pipe. Several steps rely on /bin tools and on fixed sleeps that give
 * background processes time to print.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Runtime.Serialization.Formatters.Binary;
using System.Web.Script.Serialization;
using VALSANO;
using VALSANO.Helper;
using Xunit;

namespace Tests {
	public class ProcessTests {
		/// <summary>
		/// Decodes an answer such as {"code":0,"text":"..."} into a dictionary;
		/// JavaScriptSerializer returns whole numbers as int, so the asserts compare against int
		/// literals.
		/// </summary>
		static Dictionary<string, object> Result(string json) {
			return new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(json);
		}

		[Fact]
		public void RunCommandInTheForegroundInTheBackgroundAndAsATask() {
			using (var w = Window.Start()) {
				var js = w.Bridge;
				// Arguments travel as a JSON array; the quotes around world survive the trip and
				// the output keeps its trailing newline.
				Assert.Equal("{\"code\":0,\"text\":\"hello \\\"world\\\"\\n\"}", js.runCommand("/bin/echo", "[\"hello\",\"\\\"world\\\"\"]", false, 0, ""));
				Assert.Equal(3, Result(js.runCommand("/bin/sh", "[\"-c\",\"exit 3\"]", false, 0, ""))["code"]);
				var watch = Stopwatch.StartNew();
				// The 0.3 timeout ends the five-second sleep early with code -1, and the stopwatch
				// proves the call did not wait for it.
				Assert.Equal(-1, Result(js.runCommand("/bin/sleep", "[\"5\"]", false, 0.3f, ""))["code"]);
				Assert.True(watch.ElapsedMilliseconds < 3000);
				// A program that cannot be started also answers with code -1 instead of throwing.
				Assert.Equal(-1, Result(js.runCommand("/no/such/program", "[]", false, 0, ""))["code"]);
				Assert.Equal(0, Result(js.launch("/bin/true"))["code"]);

				// The script goes into the bin folder under ResPath, where runOwnCommand finds it
				// by bare name; chmod is needed because it is started directly as a program.
				Directory.CreateDirectory(Path.Combine(FileSystem.ResPath, "bin"));
				File.WriteAllText(Path.Combine(FileSystem.ResPath, "bin", "own.sh"), "#!/bin/sh\necho own $1\n");
				Process.Start("chmod", "+x \"" + Path.Combine(FileSystem.ResPath, "bin", "own.sh") + "\"").WaitForExit();
				Assert.Equal("own x\n", Result(js.runOwnCommand("own.sh", "[\"x\"]", false, 0, "", ""))["text"]);

				// Once the page has booted, a non-empty callback id makes runCommand answer with
				// an empty string and send onRunCommand(code, text, id) instead.
				w.Boot();
				Assert.Equal("", js.runCommand("/bin/echo", "[\"later\"]", false, 0, "job-1"));
				Assert.Equal(new object[] { 0, "later\n", "job-1" }, w.Args("onRunCommand"));

				// The sixth argument names a background task: the call returns an empty string at
				// once, and the sleep gives the shell time to print.
				Assert.Equal("", js.runCommand("/bin/sh", "[\"-c\",\"echo started; exec sleep 10\"]", false, 0, "", "task-1"));
				System.Threading.Thread.Sleep(500);
				// Terminating answers with the output gathered so far; a second terminate of the
				// same name answers with an empty string.
				Assert.Contains("started", (string)Result(js.terminateBackgroundTask("task-1"))["text"]);
				Assert.Equal("", js.terminateBackgroundTask("task-1"));
				// A task that ends on its own is still held until terminateBackgroundTask collects
				// its output.
				js.runCommand("/bin/echo", "[\"finished\"]", false, 0, "", "task-2");
				System.Threading.Thread.Sleep(500);
				Assert.Contains("finished", (string)Result(js.terminateBackgroundTask("task-2"))["text"]);
			}
		}

		[Fact]
		public void ActionRunsOnlyWhenItsFingerprintMatches() {
			using (var w = Window.Start()) {
				var js = w.Bridge;
				var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".ps1");
				File.WriteAllText(path, "Write-Output \"signed\"");
				// The expected fingerprint: hash the file, pass it through ModString, encrypt with
				// the flag true, then Base64.
				var fingerprint = js.toBase64(js.encrypt(FileSystem.ModString(js.fingerprintFile(path)), true));
				// Under Mono there is no PowerShell: the run itself answers with code -1
				Assert.Equal(-1, Result(js.runAction(path, fingerprint, false))["code"]);
				// The appended line changes the hash, so runAction refuses and answers with an
				// empty string.
				File.AppendAllText(path, "\nWrite-Output \"changed\"");
				Assert.Equal("", js.runAction(path, fingerprint, false));
				File.Delete(path);
			}
		}

		[Fact]
		public void RegistryForTheUserAndTheMachine() {
			using (var w = Window.Start()) {
				var js = w.Bridge;
				// Domains 0 and 1 are separate stores: a value written to one is not seen in the
				// other.
				foreach (var domain in new[] { 0, 1 }) {
					js.writeRegistry("Software\\GarnofenTest\\Sub", "Channel", "beta", domain);
					Assert.Equal("beta", js.readRegistry("Software\\GarnofenTest\\Sub", "Channel", domain));
					Assert.Equal("", js.readRegistry("Software\\GarnofenTest\\Sub", "Channel", 1 - domain));
					js.deleteRegistry("Software\\GarnofenTest\\Sub", "Channel", domain);
					Assert.Equal("", js.readRegistry("Software\\GarnofenTest\\Sub", "Channel", domain));
					js.writeRegistry("Software\\GarnofenTest\\Sub", "Other", "1", domain);
					// Deleting the parent key with an empty value name removes the whole subtree,
					// values in Sub included.
					js.deleteRegistry("Software\\GarnofenTest", "", domain);
					Assert.Equal("", js.readRegistry("Software\\GarnofenTest\\Sub", "Other", domain));
				}
			}
		}

		[Fact]
		public void HelperCarriesOutMessagesOverThePipe() {
			var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".txt");
			// Three runs: no INIT, INIT with the app's Guid, INIT with a foreign one; in every run
			// the helper must exit within ten seconds.
			foreach (var guid in new[] { null, FileSystem.Guid, "not-the-app" }) {
				using (var pipe = new NamedPipeServerStream(FileSystem.Id + ".pipe", PipeDirection.InOut, 1))
				using (var helper = Process.Start(new ProcessStartInfo("mono", "\"" + Path.Combine(FileSystem.ResPath, "com.garnofen.helper.exe") + "\" " + FileSystem.Id + " -debug") { UseShellExecute = false })) {
					pipe.WaitForConnection();
					var bf = new BinaryFormatter { Binder = new Binder() };
					// Each exchange writes one serialized Message and blocks until one reply is
					// read back.
					Func<Message, Message> send = msg => { bf.Serialize(pipe, msg); return (Message)bf.Deserialize(pipe); };
					if (guid == null) {
						// A WRITE before any INIT fails Check, writes no file, and the helper
						// quits.
						Assert.False(send(new Message(Message.Command.WRITE, new[] { "unasked", path }, Message.Category.FILESYSTEM)).Check());
						Assert.False(File.Exists(path));
						Assert.True(helper.WaitForExit(10000));
						continue;
					}
					var init = send(new Message(Message.Command.INIT, new[] { guid }));
					if (guid == FileSystem.Guid) {
						// A matching Guid is answered with the helper's own process id; commands
						// are accepted only after that.
						Assert.Equal(helper.Id.ToString(), init.GetAnswer(0));
						Assert.Equal("{\"code\":0,\"text\":\"elevated\\n\"}", send(new Message(Message.Command.RUN, new[] { "/bin/echo", "elevated", "0" })).GetAnswer(0));
						Assert.True(send(new Message(Message.Command.WRITE, new[] { "by helper", path }, Message.Category.FILESYSTEM)).Check());
						Assert.Equal("by helper", File.ReadAllText(path));
						Assert.True(send(new Message(Message.Command.QUIT)).Check());
					} else {
						// A wrong Guid is refused with NO, and the helper still exits with code 0.
						Assert.Equal("NO", init.GetAnswer(0));
					}
					Assert.True(helper.WaitForExit(10000));
					Assert.Equal(0, helper.ExitCode);
				}
			}
			File.Delete(path);
		}
	}
}
