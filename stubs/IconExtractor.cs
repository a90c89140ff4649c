// Stand-in for the IconExtractor library (Lib.IconExtractor, Lib.IconUtil), which no registry
// serves here. It takes an .ico file whole, or the icon that the system associates with any
// other file, and splits an icon into one Icon per image that it holds.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;

namespace Lib {
	public class IconExtractor {
		private readonly List<Icon> icons = new List<Icon>();

		public IconExtractor(string fileName) {
			if (string.Equals(Path.GetExtension(fileName), ".ico", StringComparison.OrdinalIgnoreCase)) {
				icons.Add(new Icon(fileName));
			} else {
				var icon = Icon.ExtractAssociatedIcon(fileName);
				if (icon != null) icons.Add(icon);
			}
		}
		public int Count => icons.Count;
		public Icon GetIcon(int index) { return icons[index]; }
	}

	public static class IconUtil {
		/// <summary>One icon per image of the icon (ICONDIR entries of 16 bytes after a 6-byte header).</summary>
		public static Icon[] Split(Icon icon) {
			byte[] src;
			using (var ms = new MemoryStream()) {
				icon.Save(ms);
				src = ms.ToArray();
			}
			int count = BitConverter.ToUInt16(src, 4);
			var res = new Icon[count];
			for (int i = 0; i < count; i++) {
				int entry = 6 + 16 * i;
				int size = BitConverter.ToInt32(src, entry + 8);
				int offset = BitConverter.ToInt32(src, entry + 12);
				using (var ms = new MemoryStream()) {
					var w = new BinaryWriter(ms);
					w.Write((ushort)0); w.Write((ushort)1); w.Write((ushort)1);
					w.Write(src, entry, 12);
					w.Write(22);
					w.Write(src, offset, size);
					ms.Position = 0;
					res[i] = new Icon(ms);
				}
			}
			return res;
		}
	}
}
