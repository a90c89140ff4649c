namespace VALSANO.UI {
	/// <summary>
	/// Base of the objects that work for a window and keep it as their creator.
	/// </summary>
	public class Minion {
		protected HTMLForm creator;

		public Minion(HTMLForm creator) {
			this.creator = creator;
		}
	}
}
