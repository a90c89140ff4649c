namespace KS.Network.API {
	/// <summary>
	/// Keys of the storage service; JavaScript.getAWSKeys returns them where a subclass has them.
	/// </summary>
	public class AWSKeys {
	}
}
