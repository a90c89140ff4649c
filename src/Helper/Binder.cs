using System;
using System.Runtime.Serialization;

namespace VALSANO.Helper {
	/// <summary>
	/// Reads the program's own types from this executable, whichever executable wrote them,
	/// so that a Message written by the program is read by the helper and back.
	/// </summary>
	public class Binder : SerializationBinder {
		public override Type BindToType(string assemblyName, string typeName) {
			return typeof(Binder).Assembly.GetType(typeName);
		}
	}
}
