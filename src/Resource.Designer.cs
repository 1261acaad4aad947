#pragma warning disable 1591

namespace YandexMapKit.Maui {
	
	
	/// <summary>
	///  A class that wraps up the various compiler outputs that are consumed by
	///  r8 and ILLink in an AOT compilation process.
	/// </summary>
	public partial class Resource : global::_Microsoft.Android.Resource.Designer.Resource {
	}
}
