/*
 * Bridges the embedded CEF page and the native host in both directions. Native code calls page
 * functions by name through call, which JSON-encodes each argument and evaluates the script in the
 * main frame. The public methods below are entry points for page script into the file system,
 * network, processes, registry, dialogs and window state. Network results come back through the
 * Network.IDelegate callbacks, which forward them to page functions and capture a token for later
 * requests. Window and dialog work is marshalled onto the browser thread. Off-thread calls are
 * delivered only between setLoaded and OnClosing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;
using System.Drawing.Printing;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Timers;
using System.Windows.Forms;
using System.Web.Script.Serialization;
using VALSANO;
using KS.Network;
using KS.Network.API;
using VALSANO.Utils;
using CefSharp;
using System.ComponentModel;
using KS.Plugin;
using Timer = System.Timers.Timer;

namespace VALSANO.UI {
    /// <summary>
    /// ComVisible exposes the public members to COM; the public methods under "From JS to native"
    /// and the later regions are what page script calls into.
    /// </summary>
    [ComVisible(true)]
    [System.Security.Permissions.PermissionSet(System.Security.Permissions.SecurityAction.Demand, Name = "FullTrust")]
    public class JavaScript: Minion, Network.IDelegate {

        
        /// <summary>
        /// Set by setLoaded and cleared in OnClosing; while false, call drops requests made off the
        /// browser thread instead of queuing them.
        /// </summary>
        public bool IsLoaded = false;
        /// <summary>
        /// Tracks whether the wait cursor is shown, so busy only touches Cursor.Current when the
        /// mode actually changes.
        /// </summary>
        public bool IsBusy = false;
        protected Network network;
        /// <summary>
        /// Response type whose completed body is taken as the token; protected so a subclass can
        /// set it, 0 otherwise.
        /// </summary>
        protected int jwtRequestType = 0;
        /// <summary>
        /// Token captured in OnNetworkDataReceived and passed to GetRequest and DownloadFile; null
        /// until such a response arrives.
        /// </summary>
        private string jwt = null;
        /// <summary>
        /// Previous state returned by SetThreadExecutionState in preventSleep; 0 means nothing is
        /// held, which allowSleep treats as already allowed.
        /// </summary>
        private uint lastThreadExecutionState = 0;

        #region Boot & Shutdown
        /// <summary>
        /// Creates the Network with this instance as its delegate, then sets process-wide
        /// ServicePointManager options (Expect: 100-Continue on, TLS 1.2, up to 100 connections per
        /// host), which apply to every HTTP request in the process.
        /// </summary>
        public JavaScript(HTMLForm creator) : base(creator) {
           network = new Network(this);
           ServicePointManager.Expect100Continue = true;
           ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
           ServicePointManager.DefaultConnectionLimit = 100;
        }

        public void ExportDebugData(){
            // Sends the host's log to the page function help_exportDebugData as one JSON-encoded
            // argument.
            call("help_exportDebugData", creator.getLog());
        }

        public void log(string str, string type = null) {
            // A null type is serialised as JSON null, so the page receives log("text",null).
            call("log", str, type);
        }


        /// <summary>
        /// With Ctrl held, the wheel event is stopped from bubbling and its default action
        /// cancelled, so Ctrl+wheel has no effect; other wheel events pass through.
        /// </summary>
        private static bool OnMousewheel(mshtml.IHTMLEventObj pEvtObj) {
            if(pEvtObj.ctrlKey) {
                pEvtObj.cancelBubble = true;
                pEvtObj.returnValue = false;
                return false;
            }
            return true;
        }

        /// <summary>
        /// The page is told onQuit before IsLoaded is cleared, then pending downloads are
        /// cancelled. Later off-thread calls are dropped.
        /// </summary>
        public void OnClosing(object sender, FormClosingEventArgs e) {
            call("onQuit");
            IsLoaded = false; 
            network.CancelAllDownloads();
        }
        #endregion

        #region From native to JS
        public object call(string name, object arg) {
            return call(name, new object[] { arg });
        }

        public object call(string name, object arg1, object arg2) {
            return call(name, new object[] { arg1, arg2 });
        }

        /// <summary>
        /// Builds "name(arg1,arg2);" with each argument JSON-encoded, e.g. call("log", "hi", null)
        /// evaluates log("hi",null);. The script runs asynchronously and its result is never read.
        /// value is only assigned from a nested call built the same way, so callers get no script
        /// result back. Any exception, including a missing frame, is swallowed.
        /// </summary>
        public object call(string name, object[] args = null) {
            object value = null;
            SynchronizationContext.SetSynchronizationContext(new SynchronizationContext());
            try {
                if(!creator.browser.InvokeRequired) {
                    // The first frame identifier is taken as the main frame; an empty list throws
                    // and is caught below.
                    var identifiers = creator.browser.GetBrowser().GetFrameIdentifiers();
                    var mainFrame = creator.browser.GetBrowser().GetFrame(identifiers[0]);
                    var fun = name + "(";
                    if (args != null){
                        for (var i = 0; i < args.Length; i++){
                            if (i > 0) fun += ",";
                            fun += toJSON(args[i]);
                        }
                    }
                    fun += ");";
                    mainFrame.EvaluateScriptAsync(fun);
                }
                else if (IsLoaded) {
                    // Off the browser thread, the call is re-posted to it with BeginInvoke only
                    // once the page is loaded; before that it is silently dropped.
                    creator.browser.BeginInvoke((Action)(() => { value = call(name, args); }));
                }
            }
            catch(Exception) {
            }
            return value;
        }
        #endregion

        #region From JS to native
        
        public void alert(string str) {
            MessageBox.Show(str, "Alert pop-up");
        }

        // Prevent sleeping
        public bool preventSleep(string reason) {
            // ES_CONTINUOUS | ES_SYSTEM_REQUIRED keeps the system awake until the state is changed
            // again. The call returns the previous state, or 0 on failure, and that value is what
            // allowSleep restores.
            lastThreadExecutionState = Native.SetThreadExecutionState(Native.ES_CONTINUOUS | Native.ES_SYSTEM_REQUIRED);
            return lastThreadExecutionState != 0;
        }

        public bool allowSleep() {
            // With no stored state there is nothing to restore. Otherwise the saved state is
            // restored and forgotten only if that succeeded, so a failed restore can be tried
            // again.
            bool ret = (lastThreadExecutionState == 0);
            if (!ret) {
                ret = Native.SetThreadExecutionState(lastThreadExecutionState) != 0;
                if(ret) lastThreadExecutionState = 0;
            }
            return ret;
        }

        public void appendToLog(string str) {
            creator.log(str);
        }

        public void makeLoginItem(bool mode) {
            LoginLauncher.setLaunchAtLogin(mode);
        }

        public void notify(string title, string text, string data) {
            creator.notify(title, text, data);
        }

        public string toBase64(string str) {
            return creator.toBase64(str);
        }

        public string fromBase64(string str) {
            return creator.fromBase64(str);
        }

        public string fingerprintFile(string path) {
            return FingerPrint.GetFileHash(path);
        }

        public void busy(bool mode) {
            // Acts only on a change of mode, e.g. busy(true) twice sets the wait cursor once and
            // busy(false) then restores the default.
            if ((mode && !IsBusy) || (!mode && IsBusy)) {
                Cursor.Current = mode ? Cursors.WaitCursor : Cursors.Default;
                IsBusy = mode;
            }
        }

        /// <summary>
        /// Strings come out quoted and escaped, so the result can be spliced into script text as a
        /// literal; call relies on this.
        /// </summary>
        public string toJSON(object obj) {
            var json = new JavaScriptSerializer();
            return json.Serialize(obj);
        }
        public object fromJSON(string str) {
            var json = new JavaScriptSerializer();
            // JSON objects come back as Dictionary<string, object>, which initialize and
            // OnRunCommand cast to.
            return json.Deserialize<object>(str);
        }

        /// <summary>
        /// Parses a JSON string array; used for path lists by the *Async file methods and
        /// fingerprintPaths, and for runCommand arguments.
        /// </summary>
        public string[] stringsFromJSON(string str) {
            var json = new JavaScriptSerializer();
            return json.Deserialize<string[]>(str);
        }

        public string getTheme() {
            var name = creator.GetWindowsThemeName();

            if(FileSystem.Debug) Console.WriteLine("[UI] Retrieving theme: " + name);
            return name;
        }

        /// <summary>
        /// Called by the page once it is ready; enables off-thread delivery in call and reveals the
        /// host form.
        /// </summary>
        public void setLoaded() {
            if (FileSystem.Debug) Console.WriteLine("[UI] Loaded");
            IsLoaded = true;
            creator.Reveal();
        }

        /// <summary>
        /// Takes the page's JSON object, adds settings, identifiers and firstLaunch from the host,
        /// and sends the merged object to onInit. A "server" key starts reachability tracking for
        /// its value; without it, tracking stops. Input that is not a JSON object fails the cast.
        /// </summary>
        public void initialize(string json) {
            if (FileSystem.Debug) Console.WriteLine("[UI] Initialized");
            var data = (Dictionary<string, object>)fromJSON(json);
            data["settings"] = creator.getSettings();
            data["identifiers"] = creator.getIdentifiers();
            data["firstLaunch"] = creator.isFirstLaunch();
            // toJSON yields a string that call encodes again, so onInit receives a single string
            // argument containing JSON.
            call("onInit", toJSON(data));
            if (data.ContainsKey("server")) {
                network.StartServerTracking((string)data["server"]);
            } else {
                network.StopServerTracking();
            }
        }

        public void onBodyClick() {
            // Closing the menu must happen on the browser thread; from any other thread the method
            // re-posts itself there.
            if(!creator.browser.InvokeRequired) {
                creator.CloseMenu();
            } else {
                creator.browser.BeginInvoke((Action)(() => { onBodyClick(); }));
            }
        }

        public void storeSettings(string settings) {
            creator.setSettings(settings);
        }

        public void OnSettings() {
            call("openPreferences");
        }

        public string getIPAddress() {
            return network.getIPAddress(); 
        }

        public bool download(string url, int id, string userData = "", int quantisation = 1) {
            // Passes the captured token, which is null until a response of jwtRequestType has
            // arrived.
            return network.GetRequest(url, id, userData, quantisation, jwt);
        }

        public bool downloadFile(string url, int id, string path, string name, string userData, string checksum = null) {
            return network.DownloadFile(url, id, path, name, userData, jwt, checksum);
        }

        public bool downloadLargeFile(string drive, string url, int id, string path, string name, string userData) {
            // Unlike download and downloadFile, this path sends no token.
            return network.DownloadLargeFile(drive, url, id, path, name, userData);
        }

        public void cancelDownload(int id, string data) {
            network.CancelDownload(id, data);
        }

        public void cancelAllDownloads() {
            network.CancelAllDownloads();
        }

        public bool upload(string url, string body) {
            return network.Upload(url, body);
        }

        public bool uploadAnalytics(string body) {
           // The host's analytics identifiers form the query string; the body is posted through
           // upload like any other upload.
           var url = "https://www.google-analytics.com/mp/collect?" + creator.getAnalyticsIdentifiers();
            return upload(url, body);
        }

        public void stopServerTracking() {
            network.StopServerTracking();
        }

        public void OnNetworkDataProgress(AsyncRequestData data) {
            // Progress and completion are forwarded to onDownloadProgress and onDownload with the
            // payloads exported by AsyncRequestData.
            call("onDownloadProgress", data.exportProgress());
        }

        public void OnNetworkDataReceived(AsyncRequestData data) {
            if (FileSystem.Debug) {
                Console.WriteLine("[Downloaded]\n" + data.ToString()); 
            }
            // Extracting JWT info
            if(data.isComplete() && data.Type == jwtRequestType) {
                var jwtEscaped = data.getText();
                // The body is a quoted string; its first and last characters are dropped, e.g.
                // "abc" with quotes becomes abc.
                jwt = jwtEscaped.Substring(1, jwtEscaped.Length - 2);
            }
            // The page is notified before 403 handling, so it sees the response even when the host
            // reacts to it.
            call("onDownload", data.exportData());
            if (data.StatusCode == 403) {
                creator.handle403(data);
            }
        }

        public void OnServerReachabilityChanged(bool mode) {
            if (FileSystem.Debug) {
                Console.WriteLine("[Network] Calling " + (mode ? "onServerReachable" : "onServerUnreachable")); 
            }
            // Maps the reachability flag to one of two page functions that take no arguments.
            call(mode ? "onServerReachable" : "onServerUnreachable");
        }

        #endregion

        #region System
        // Implemented by subclasses
        public virtual AWSKeys getAWSKeys() { return null; }
        #endregion

        #region Terminal
        public void showFile(string path) {
            // Opens Explorer with the item selected; does nothing if the path does not exist.
            if (FileSystem.Has(path)) {
                Process.Start("explorer", "/select, " + FileSystem.ExpandPath(path)); 
            }
        }

        public void openURL(string path) {
            Process.Start(path);
        }

        public string runOwnCommand(string cmd, string args, bool elevated, float timeout, string data, string id) {
            // Resolves cmd under the bin folder of the resource path, turning forward slashes into
            // backslashes, e.g. tools/x.exe becomes ResPath\bin\tools\x.exe.
            cmd = Path.Combine(FileSystem.ResPath, "bin", cmd.Replace("/", "\\"));
            return runCommand(cmd, args, elevated, timeout, data, id);
        }

        /// <summary>
        /// Three modes. With no id and empty data, the command runs synchronously and its output is
        /// returned, or "{}" if empty. With no id and data, it runs through FileSystem.AsyncRun and
        /// an empty string is returned. With an id, it starts a hidden background process whose
        /// output is kept for terminateBackgroundTask. elevated and timeout apply only to the
        /// synchronous mode.
        /// </summary>
        public string runCommand(string cmd, string args, bool elevated, float timeout, string data, string id = "") {
            var split = stringsFromJSON(args);
            // Each element is wrapped in double quotes with inner quotes backslash-escaped, e.g.
            // ["a b","c"] becomes "a b" "c".
            args = "\"" + string.Join("\" \"", split.Select(s => s == null ? s : s.Replace("\"", "\\\"")))  + "\"";
            var returnValue = "";
            if (String.IsNullOrWhiteSpace(id)) {
                if (data.Length == 0) {
                    returnValue = FileSystem.Run(cmd, args, elevated, timeout);
                    if (returnValue == null || returnValue.Length == 0) {
                        returnValue = "{}";
                    }
                } else {
                    FileSystem.AsyncRun(cmd, args, data);
                }
            }
            else {
                cmd = FileSystem.ExpandPath(cmd);

                // Starting a new background task replaces the stored process and buffer, so only
                // the most recent one can be terminated.
                bgProcess = new Process();
                bgOutput = new System.Text.StringBuilder();

                bgProcess.StartInfo.FileName = cmd;

                if (args != null && args.Length > 0)
                    bgProcess.StartInfo.Arguments = args;

                bgProcess.StartInfo.UseShellExecute = false;
                bgProcess.StartInfo.CreateNoWindow = true;
                bgProcess.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                bgProcess.StartInfo.RedirectStandardOutput = true;

                // Standard output lines are appended as the asynchronous reads deliver them;
                // standard error is not redirected.
                bgProcess.OutputDataReceived += (sender, e) => {
                    bgOutput.AppendLine(e.Data);
                };

                bgProcess.Start();
                bgProcess.BeginOutputReadLine();
                bgMsg = new RunMessage(cmd, args, data);
            }

            return returnValue;
        }

        public string launch(string cmd) {
            string args = "";
            bool elevated = false;                
            // An .msi package is run as msiexec /i with its path quoted and slashes converted.
            // Anything else is run directly, not elevated, with timeout 0.
            if(Path.GetExtension(cmd).ToLower() == ".msi") {
                args = "/i \"" + cmd.Replace("/", "\\") + "\"";
                cmd = "msiexec";
            }
            return FileSystem.Run(cmd, args, elevated, 0);
        }

        private Process bgProcess = null;
        private System.Text.StringBuilder bgOutput = null;
        private Message bgMsg = null;

        /// <summary>
        /// Kills the background process if it is still running, waits for exit, and returns
        /// {"code":exitCode, "text":output} with the output JSON-escaped. It then clears the
        /// process, so a second call returns an empty string.
        /// </summary>
        public string terminateBackgroundTask(string id) {
            var ret = "";
            if (bgProcess != null) {
                if (!bgProcess.HasExited) bgProcess.Kill();
                bgProcess.WaitForExit();
                var txt = bgOutput.ToString();
                ret = "{\"code\":" + bgProcess.ExitCode + ", \"text\":" + toJSON(txt) + "}";
                bgProcess = null;
            }
            return ret;
        }

        public string runAction(string path, string fingerprint, bool elevated) {
            var ret = "";
            // The file hash goes through ModString and the fingerprint is base64-decoded and
            // decrypted. The script runs only when the two strings are equal and the extension is
            // .ps1 in any case.
            var hash = FileSystem.ModString(fingerprintFile(path));
            var match = FileSystem.Decrypt(fromBase64(fingerprint), true);
            if (string.Equals(hash, match) && string.Equals(Path.GetExtension(path), ".ps1", StringComparison.OrdinalIgnoreCase)) {
                // The whole script text, with double quotes escaped, is passed to powershell as
                // one quoted argument; an empty string is returned when the check fails.
                ret = FileSystem.Run("powershell", "\"" + FileSystem.Read(path).Replace("\"", "\\\"") + "\"", elevated);
            }
            return ret;
        }

        public string isRunning(string name) {
            string path = "";
            // Only the first matching process is inspected; if none runs, or its path cannot be
            // read, an empty string is returned.
            var ps = Process.GetProcessesByName(name);
            if (ps.Length != 0) {
                try {
                    path = Functions.GetProcessPath(ps[0]);
                } catch(Exception ) {
                }
            }
            return path;
        }
        #endregion

        #region File system

        public void OnRunCommand(Message msg) {
            // The first answer must be a JSON object with code and text; these are forwarded
            // together with the message's UserData.
            var data = (Dictionary<string, object>)fromJSON(msg.GetAnswer(0));
            call("onRunCommand", new object[] { data["code"], data["text"], msg.UserData });
        }

        public void OnFileOperation(Message msg) {
            call("onFileOperation", msg.GetJSON());
        }

        private string formatPaths(List<string> files) {
            return formatPaths(files.ToArray());
        }
        /// <summary>
        /// Joins with '|' and turns backslashes into slashes, e.g. C:\a and C:\b give C:/a|C:/b;
        /// the page splits on '|'.
        /// </summary>
        private string formatPaths(string[] files) {
            var str = string.Join("|", files);
            return str.Replace("\\", "/");
        }

        public bool isDirectory(string path) {
            return FileSystem.IsDirectory(path);
        }

        public bool hasFile(string path) {
            return FileSystem.Has(path);
        }

        public bool preparePath(string path) {
            return FileSystem.PrepareFile(path);
        }

        public bool deleteFile(string path) {
            return FileSystem.Delete(path);
        }

        public void deleteFilesAsync(string files, string data) {
            FileSystem.AsyncDelete(stringsFromJSON(files), data);
        }

        public bool copyFile(string src, string dst) {
            return FileSystem.Copy(src, dst);
        }

        public void copyFilesAsync(string paths, string data) {
            FileSystem.AsyncCopy(stringsFromJSON(paths), data);
        }

        public bool moveFile(string src, string dst) {
            return FileSystem.Move(src, dst);
        }

        public void moveFilesAsync(string paths, string data) {
            FileSystem.AsyncMove(stringsFromJSON(paths), data);
        }

        public string readFile(string path) {
            return FileSystem.Read(path);
        }

        public bool writeFile(string str, string dst) {
            return FileSystem.Write(str, dst);
        }

        public void writeFileAsync(string str, string dst) {
            FileSystem.AsyncWrite(str, dst);
        }

        public string zipFile(string src, string dst = null) {
            return FileSystem.Zip(src, dst);
        }

        public string unzipFile(string src, string dst = null) {
            return FileSystem.Unzip(src, dst);
        }

        public void unzipFileAsync(string paths, string data) {
            FileSystem.AsyncUnzip(stringsFromJSON(paths), data);
        }

        public void createShortcut(string src, string dst, string icon) {
            FileSystem.CreateShortcut(src, dst, icon);
        }

        public string cacheFile(string path) {
            return FileSystem.Cache(path);
        }

        public void cacheFilesAsync(string paths, string data) {
            FileSystem.AsyncCache(stringsFromJSON(paths), data);
        }

        public void hideFile(string path) {
            FileSystem.Hide(path);
        }

        public string getDrives() {
            var drives = System.IO.DriveInfo.GetDrives();
            var ret = "";
            // Builds the JSON array by hand from each name up to its colon, e.g. C:\ yields {
            // "path":"C", "name":"C:" }; no drives gives [].
            for(var i = 0; i < drives.Length; ++i) {
                if (i > 0) ret += ",";
                var driveName = drives[i].Name;
                driveName = driveName.Substring(0, driveName.IndexOf(":"));
                var volumeName = driveName + ":";
                ret += "{ \"path\":\"" + driveName + "\", \"name\":\"" + volumeName + "\" }";
            }
            return "[" + ret + "]";
        }

        public string getApplicationsDrive() {
            var drive = System.Environment.GetFolderPath(System.Environment.SpecialFolder.ProgramFiles);
            // Keeps the drive letter of Program Files, e.g. C:\Program Files gives { "path":"C" }.
            drive = drive.Substring(0, drive.IndexOf(":"));
            return "{ \"path\":\"" + drive + "\" }";
        }

        public string expandPath(string path) {
            return FileSystem.ExpandPath(path);
        }

        public string pathToCacheFolder(string path) {
            // Null is replaced by an empty string before the lookup; the three methods below do
            // the same.
            path = path ?? "";
            return FileSystem.PathToApplicationCacheFolder(path);
        }

        public string pathToSupportFolder(string path, bool user = false) {
            path = path ?? "";
            if (user) {
                return FileSystem.PathToUserSupportFolder(path);
            }
            else {
                return FileSystem.PathToApplicationSupportFolder(path);
            }
        }

        public string pathToTempFolder(string path) {
            path = path ?? "";
            return FileSystem.PathToApplicationTempFolder(path);
        }

        public string pathToResFolder(string path) {
            path = path ?? "";
            return FileSystem.PathToApplicationResFolder(path);
        }

        public void fingerprintPaths(string paths) {
            // Runs on a BackgroundWorker so hashing does not block the caller. It gathers files
            // one level deep under each input path, hashes each one, and sends two '|'-joined
            // lists in matching order to onFingerPrinting. With no files, both lists are empty.
            // The worker thread is not the browser thread, so the result is dropped if the page is
            // not loaded.
            var bw = new BackgroundWorker();
            bw.DoWork += (object o, DoWorkEventArgs e) => {
                var inPaths = (string[])e.Argument;
                string[] outPaths = null;
                var jsPathsStr = "";
                var jsHashesStr = "";

                for(var i = 0; i < inPaths.Length; ++i) {
                    var files = FileSystem.GetFiles(inPaths[i], "*", 1);
                    if (files != null && files.Length > 0) {
                        if (outPaths == null) {
                            outPaths = files;
                        } else {
                            outPaths = outPaths.Concat(files).ToArray();
                        }
                    }
                }

                if (outPaths != null && outPaths.Length > 0) {
                    var hashes = new List<string>();
                    jsPathsStr = formatPaths(outPaths);

                    for (var i = 0; i < outPaths.Length; ++i) {
                        hashes.Add(FingerPrint.GetFileHash(outPaths[i]));
                    }
                    jsHashesStr = formatPaths(hashes);
                }
                call("onFingerPrinting", jsPathsStr, jsHashesStr);
            };
            bw.RunWorkerAsync(stringsFromJSON(paths));
        }

        public string getFiles(string path, string search = "*", int depth = 0, bool inspectOpaque = false) {
            string json = "[]", filter = "";
            // A search not starting with '*' becomes a regular-expression filter and the glob is
            // reset to '*', e.g. a.txt gives a\.txt and x* gives x.*; a search starting with '*'
            // stays a glob.
            if (search[0] != '*') {
                filter = search.Replace(".", "\\.").Replace("/", "\\\\").Replace("*", ".*");
                search = "*";
            }
            var ret = FileSystem.GetFiles(path, FileSystem.ExpandPath(search), filter, depth, inspectOpaque);
            // A null or empty result yields "[]"; otherwise paths are returned with forward
            // slashes.
            if (ret != null && ret.Length > 0) {
                for(var i = 0; i < ret.Length; ++i) {
                    ret[i] = ret[i].Replace("\\", "/");
                }
                json = toJSON(ret);
            }
            return json;
        }

        public string getDirectories(string path, string search = "*", int depth = 0, bool inspectOpaque = false) {
            string json = "[]";
            var ret = FileSystem.GetFolders(path, inspectOpaque);

            if (ret != null && ret.Length > 0){
                for(var i = 0; i < ret.Length; ++i){
                    var item = ret[i].Replace("\\", "/");
                    // Folders get forward slashes and a trailing '/', e.g. C:\a becomes C:/a/, so
                    // the page can tell them from files.
                    if(item[item.Length-1] != '/') item = item + '/';
                    ret[i] = item;
                }
                json = toJSON(ret);
            }
            return json;
        }

        public bool extractIcon(string src, string dst) {
            var ret = false;
            // Uses the first icon resource and splits it into its single images; returns false
            // only when the file has no icons.
            var icons = new Lib.IconExtractor(src);

            if (icons.Count > 0) {
                var splitted = Lib.IconUtil.Split(icons.GetIcon(0));
                var offset = 0;
                var largest = 0;
                for(var i = 0; i < splitted.Length; ++i) {
                    // Picks the widest image under 100 pixels, e.g. widths 16, 32, 48 and 256
                    // select 48; if none qualifies, index 0 is kept.
                    if (splitted[i].Width > largest && splitted[i].Width < 100) {
                        offset = i;
                        largest = splitted[i].Width;
                    }
                }
                FileSystem.PrepareFile(dst);
                // The chosen image is written to a temporary .ico first, because the WPF decoder
                // below reads from a stream.
                var tmpPath = FileSystem.PathToApplicationTempFolder("icon.ico");
                using (var fs = new FileStream(tmpPath, System.IO.FileMode.Create)) {
                    splitted[offset].Save(fs);
                }

                using (Stream iconStream = new FileStream(tmpPath, System.IO.FileMode.Open)) {
                    System.Windows.Media.Imaging.IconBitmapDecoder ibd = new System.Windows.Media.Imaging.IconBitmapDecoder(iconStream, System.Windows.Media.Imaging.BitmapCreateOptions.PreservePixelFormat, System.Windows.Media.Imaging.BitmapCacheOption.None);
                    // Every decoded frame is written to the same dst + ".png", so with several
                    // frames the last one remains.
                    foreach (System.Windows.Media.Imaging.BitmapFrame frame in ibd.Frames) {
                        var height = frame.PixelHeight;
                        var depth = frame.Thumbnail.Format.BitsPerPixel;

                        using (Stream writerStream = new FileStream(dst + ".png", System.IO.FileMode.Create)) {
                            System.Windows.Media.Imaging.PngBitmapEncoder encoder = new System.Windows.Media.Imaging.PngBitmapEncoder();
                            encoder.Frames.Add(frame);
                            encoder.Save(writerStream);
                        }
                    }
                }
                ret = true;
            }
            return ret;
        }
        
        public string getAppVersionAtPath(string path) {
            path = FileSystem.ExpandPath(path);
            var vi = FileVersionInfo.GetVersionInfo(path);
            // Formats major.minor.build, e.g. 1.2.3; the private part of the version is not
            // included.
            return string.Format("{0}.{1}.{2}", vi.FileMajorPart, vi.FileMinorPart, vi.FileBuildPart);
        }

        public long fileSize(string path) {
            long res = 0;
            path = FileSystem.ExpandPath(path);
            // A missing path gives 0. A file gives its length. A directory gives the sum over
            // every file found at any depth (-1), and files whose length cannot be read are
            // skipped.
            if (FileSystem.Has(path)) {
                if (!FileSystem.IsDirectory(path, true)) {
                    var file = new FileInfo(path);
                    res = file.Length;
                } else {
                    var files = FileSystem.GetFiles(path, "*", -1, true);
                    foreach (var file in files) {
                        var info = new FileInfo(file);
                        try {
                            res += info.Length;
                        } catch(Exception) {
                        }
                    }
                }
            }
            return res;
        }

        public bool isAlias(string path) {
            return false;
        }

        public bool isSymbolicLink(string path) {
            return FileSystem.IsSymbolicLink(path);
        }

        public bool isFileQuarantined(string path) {
            return false;
        }

        public string encrypt(string str, bool global = false) {
            return FileSystem.Encrypt(str, global);
        }

        public string decrypt(string str, bool global = false) {
            return FileSystem.Decrypt(str, global);
        }

        public string chooseFiles(string filters = "", string text = "Open File ...", bool multi = false) {
            // The dialog is shown on the browser thread with a blocking Invoke, so the caller
            // waits until it closes. The chosen paths are returned as a JSON array with forward
            // slashes.
            var dst = (string[])creator.browser.Invoke((Func<string[]>)(() => {
                return FileSystem.Choose(filters, text, multi);
            }));
            for (var i = 0; i < dst.Length; ++i) {
                dst[i] = dst[i].Replace("\\", "/");
            }
            return toJSON(dst);
        }

        public string chooseFolders(string text = "Open File ...", bool multi = false) {
            var dst = (string[])creator.browser.Invoke((Func<string[]>)(() => {
                return FileSystem.ChooseFolders(text, multi);
            }));
            for (var i = 0; i < dst.Length; ++i) {
                var path = dst[i];
                path = path.Replace("\\", "/");
                // Chosen folders get a trailing '/', matching getDirectories.
                if(path[path.Length-1] != '/') path = path + '/';
                dst[i] = path;
            }
            return toJSON(dst);
        }

        public string saveFileAs(string contents, string filters = "", string name = "", string text = "Save File ...") {
            // Shown on the browser thread like chooseFiles; the returned path uses forward
            // slashes.
            var dst = (string)creator.browser.Invoke((Func<string>)(() => {
                return FileSystem.SaveAs(contents, filters, name, text);
            }));
            return dst.Replace("\\", "/");
        }

        public void hideWindow() {
            if (!creator.browser.InvokeRequired) {
                creator.setVisible(false);
            }
            else {
                creator.browser.BeginInvoke((Action)(() => { hideWindow(); }));
            }
        }

        public void showWindow() {
            if (!creator.browser.InvokeRequired) {
                creator.setVisible(true);
            }
            else {
                creator.browser.BeginInvoke((Action)(() => { showWindow(); }));
            }
        }

        public bool isWindowVisible() {
            return creator.isVisible();
        }

        public string readRegistry(string key, string property = "", int domain = 0) {
            // domain is cast to FileSystem.RegistryDomain, so the page passes the enum's numeric
            // value; the write and delete methods below do the same.
            return FileSystem.ReadRegistryKey(key, property, (FileSystem.RegistryDomain)domain);
        }

        public void writeRegistry(string key, string property, string value, int domain) {
            FileSystem.WriteRegistryKey(key, property, value, (FileSystem.RegistryDomain)domain);
        }

        public void deleteRegistry(string key, string property, int domain) {
            FileSystem.DeleteRegistryKey(key, property, (FileSystem.RegistryDomain)domain);
        }

        public void setURLEventsEnabled(bool mode) {
            creator.setURLEventsEnabled(mode);
        }

        #endregion

        #region Contextual menu
        public void OnContextMenu(object sender, System.Windows.Forms.HtmlElementEventArgs e) {
            // Setting ReturnValue to false suppresses the default context menu for the element.
            e.ReturnValue = false;
        }

        public void showContextMenu(bool force) {
        }
        #endregion

        #region System Tray
        public void setDockIconVisible(bool mode) {
            
        }

        public void setStatusItemEnabled(bool mode) {
            creator.setStatusItemEnabled(mode);
        }

        public void setStatusItemImage(string name) {
            creator.setStatusItemImage(name);
        }

        public void setStatusItemVisible(bool mode) {
            creator.setStatusItemVisible(mode);
        }
        #endregion

    }
}
