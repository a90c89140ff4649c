namespace VALSANO.UI {
	/// <summary>
	/// Helpers shared by the window classes.
	/// </summary>
	public static class ModUtils {
	}
}
