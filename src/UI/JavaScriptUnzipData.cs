/*
 * Holds the source path, destination path and caller data of an unzip request as public fields,
 * set once by the constructor.
 */
namespace VALSANO.UI
{
    public class JavaScriptUnzipData
    {
        public string Src;
        public string Dst;
        public string Data;
        public JavaScriptUnzipData(string src, string dst, string data) {
            this.Src = src;
            this.Dst = dst;
            this.Data = data;
        }
   }
}
