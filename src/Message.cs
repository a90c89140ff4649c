/*
 * Defines a command message that carries a category, string arguments in Data and a growing list
 * of string answers. Its subclasses each fix the command and category and pack their arguments
 * into Data in a set order. Constructors that take data turn blank entries into empty strings.
 * Answers are added as strings and read back by index, as a JSON array, or inside a JSON object
 * with the command number, user data and data. Thread.Process stamps Id for synchronous round
 * trips.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Script.Serialization;

namespace VALSANO {
	[Serializable]
	public class Message {
		public enum Category {
			STANDARD,
			FILESYSTEM,
		};
		public enum Command {
			NONE,
			SYNC,
			INIT,
			QUIT,
			RUN,
			PREPARE,
			DELETE,
			COPY,
			MOVE,
			UNZIP,
			ZIP,
			CACHE,
			WRITE,
			JSON,
			NOTIFICATION,
			URIREG,
			REGISTRY_WRITE,
			REGISTRY_DELETE,
			ACCESS
		}
		public Category Type;
		public int Id; // only meaningful if processed state
		public Command Cmd;
		public string[] Data; // function-specific contents
		public List<string> Answer = new List<string>();
		public object UserData; // If set, the delegate is notified when processed
		public int Status;
		/// <summary>
		/// This leaves Cmd as NONE, which IsValid rejects, so Thread.RequestStop uses such a
		/// message as a stop marker.
		/// </summary>
		public Message() {
			Cmd = Command.NONE;
			Type = Category.STANDARD;
		}
		/// <summary>
		/// Data stays null with this constructor, and Status keeps its default of 0.
		/// </summary>
		public Message(Command cmd, Category type = Category.STANDARD) {
			this.Type = type;
			Cmd = cmd;
		}
		public Message(Command cmd, string[] data, Category type = Category.STANDARD) : this(cmd, type) {
			Data = data;
			// This edits the caller's array in place, so {" ", null, "a"} becomes {"", "", "a"}. A
			// null array throws at data.Length.
			for (int k = 0; k < data.Length; k++) {
				if (string.IsNullOrWhiteSpace(data[k])) {
					data[k] = "";
				}
			}
			Status = 0;
		}
		public Message(Command cmd, string[] data, object userData, Category type = Category.STANDARD) : this (cmd, data, type) {
			UserData = userData;
		}
		/// <summary>
		/// Thread.Next relies on this and returns null for a NONE message.
		/// </summary>
		public bool IsValid() {
			return Cmd != Command.NONE;
		}
	    public bool Is(Command cmd) {
			return Cmd.Equals(cmd);
		}

		/// <summary>
		/// Booleans are stored as "OK" or "NO" so that Check can find success among plain string
		/// answers.
		/// </summary>
		public void AppendAnswer(bool value) {
			AppendAnswer(value ? "OK" : "NO");
		}
		public void AppendAnswer(string str) {
			Answer.Add(str);
		}
		/// <summary>
		/// With two answers, GetAnswer(2) returns null instead of throwing.
		/// </summary>
		public string GetAnswer(int index = 0) {
			if (Answer.Count <= index) {
				return null;
			}
			return Answer[index];
		}
		public string GetAnswerArray() {
			JavaScriptSerializer js = new JavaScriptSerializer();
			return js.Serialize(Answer);
		}

		public string GetJSON() {
			JavaScriptSerializer js = new JavaScriptSerializer();
			// The "D" format writes the enum's number, so COPY becomes 7. A null UserData is
			// written as an empty object.
			return "{\"cmd\":" + Cmd.ToString("D") +
				",\"userData\":" + (UserData != null ? js.Serialize(UserData) : "{}") +
				",\"answer\":" + js.Serialize(Answer) +
				",\"data\":" + js.Serialize(Data) +
				"}";
        }
		/// <summary>
		/// This is true if any answer equals "OK", not only the first one.
		/// </summary>
		public bool Check() {
			return Answer.Contains("OK");
		}
	}

    [Serializable]
	internal class SyncMessage : Message {
		public SyncMessage() : base(Command.SYNC, Category.STANDARD) {
		}
	}
	[Serializable]
	internal class GrantAccessMessage : Message {
		public GrantAccessMessage(string[] data) : base(Command.ACCESS, data, Category.FILESYSTEM) {
		}
		public GrantAccessMessage(string dst) : this(new string[] { dst }) {
		}
	}

	[Serializable]
	internal class FilePrepareMessage : Message {
		public FilePrepareMessage(string[] data) : base(Command.PREPARE, data, Category.FILESYSTEM) {
		}
		public FilePrepareMessage(string dst) : this(new string[] { dst }) {
		}
	}
	[Serializable]
	internal class FileDeleteMessage : Message {
		public FileDeleteMessage(string[] data, object userData = null) : base(Command.DELETE, data, userData, Category.FILESYSTEM) {
		}
		public FileDeleteMessage(string path) : this(new string[] { path }) {
		}
	}
	[Serializable]
	internal class FileCopyMessage : Message {
		public FileCopyMessage(string[] data, object userData = null) : base(Command.COPY, data, userData, Category.FILESYSTEM) {
		}
		/// <summary>
		/// Data holds the source first and the destination second.
		/// </summary>
		public FileCopyMessage(string src, string dst) : this(new string[] { src, dst }) {
		}
	}
	[Serializable]
	internal class FileMoveMessage : Message {
		public FileMoveMessage(string[] data, object userData = null) : base(Command.MOVE, data, userData, Category.FILESYSTEM) {
		}
		public FileMoveMessage(string src, string dst) : this(new string[] { src, dst }) {
		}
    }
	[Serializable]
	internal class FileZipMessage : Message {
		public FileZipMessage(string[] data) : base(Command.ZIP, data, Category.FILESYSTEM) {
		}
		public FileZipMessage(string src, string dst) : this(new string[] { src, dst }) {
		}
	}
	[Serializable]
	internal class FileUnzipMessage : Message {
		public FileUnzipMessage(string[] data, object userData = null) : base(Command.UNZIP, data, userData, Category.FILESYSTEM) {
		}
		public FileUnzipMessage(string src, string dst) : this(new string[] { src, dst }) {
		}
	}
	[Serializable]
	internal class FileCacheMessage : Message {
		public FileCacheMessage(string[] data, object userData = null) : base(Command.CACHE, data, userData, Category.FILESYSTEM) {
		}
		public FileCacheMessage(string src, string dst) : this(new string[] { src, dst }) {
		}
	}
	[Serializable]
	internal class FileWriteMessage : Message {
		public FileWriteMessage(string[] data) : base(Command.WRITE, data, Category.FILESYSTEM) {
		}
		/// <summary>
		/// The contents come first in Data and the destination second.
		/// </summary>
		public FileWriteMessage(string contents, string dst) : this(new string[] { contents, dst }) {
		}
	}


	[Serializable]
	internal class RunMessage : Message {
		/// <summary>
		/// RUN messages keep the STANDARD category. The userData must be a string here.
		/// </summary>
		public RunMessage(string[] data, string userData = null) : base(Command.RUN, data, userData) {
		}
		/// <summary>
		/// Data becomes [path, args, timeout as text], so the default timeout gives "0".
		/// </summary>
		public RunMessage(string path, string args, float timeout = 0) : this(new string[] { path, args, timeout.ToString() }) {
		}
		/// <summary>
		/// When a userData is given, the timeout slot is fixed at "0".
		/// </summary>
		public RunMessage(string path, string args, string userData) : this(new string[] { path, args, "0" }, userData) {
		}
	}
	[Serializable]
	internal class URIRegistrationMessage : Message {
		public URIRegistrationMessage(string[] data) : base(Command.URIREG, data) {
		}
		public URIRegistrationMessage(string name, string path) : this(new string[] { name, path }) {
		}
	}


	[Serializable]
	internal class RegistryMessage : Message {
		public RegistryMessage(Command cmd, string[] data) : base (cmd, data, Category.STANDARD) {
		}
		/// <summary>
		/// Passing "" for the missing data slot keeps Data at four entries: path, value, data,
		/// domain.
		/// </summary>
		public RegistryMessage(Command cmd, string path, string value, int domain) : this(cmd, path, value, "", domain) {
		}
		/// <summary>
		/// The domain is stored as decimal text in the fourth slot.
		/// </summary>
		public RegistryMessage(Command cmd, string path, string value, string data, int domain) : this(cmd,  new string[] { path, value, data, domain.ToString() }) {
		}
	}

}
