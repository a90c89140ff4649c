/*
 * Contract for taking log lines, optionally typed, and returning the log.
 */
using System.Dynamic;
using System.Web.Script.Serialization;

namespace VALSANO.Utils {
	public interface IMaster {
		void log(string str, string type = null);
		string getLog();
	}
}
