using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace VALSANO.Utils {
	public static class FingerPrint {
		/// <summary>
		/// A stable id of this user on this machine.
		/// </summary>
		public static string User() {
			return Hash(Encoding.UTF8.GetBytes(Environment.MachineName + "\\" + Environment.UserDomainName + "\\" + Environment.UserName)).Substring(0, 32);
		}

		/// <summary>
		/// SHA-256 of a file's contents, in lower-case hex.
		/// </summary>
		public static string GetFileHash(string path) {
			return Hash(File.ReadAllBytes(FileSystem.ExpandPath(path)));
		}

		/// <summary>
		/// SHA-256 of the data, in lower-case hex.
		/// </summary>
		internal static string Hash(byte[] data) {
			using (var sha = SHA256.Create()) {
				return BitConverter.ToString(sha.ComputeHash(data)).Replace("-", "").ToLowerInvariant();
			}
		}
	}
}
