namespace VALSANO.UI {
	/// <summary>
	/// Request handler of the browsers; requests take CEF's default course.
	/// </summary>
	public class WebBrowserRequestHandler : CefSharp.Handler.RequestHandler {
	}
}
