// Stand-in for the mshtml interop assembly (Internet Explorer's DOM), which no registry serves
// here: the one event interface the program names.
namespace mshtml {
	public interface IHTMLEventObj {
		bool ctrlKey { get; }
		bool cancelBubble { get; set; }
		object returnValue { get; set; }
	}
}
