#pragma warning disable 1591

namespace BooruNav.Android {
	
	
	/// <summary>
	///  Resource constant declarations.
	///  AUTO-GENERATED CLASS -- DO NOT EDIT
	/// </summary>
	public partial class Resource {
		
		public partial class Style {
			
			// aapt resource value: 0x7f110000
			public const int Splash = 2131820544;
			
			static Style() {
				global::Android.Runtime.ResourceIdManager.UpdateIdValues();
			}
			
			private Style() {
			}
		}
	}
}
#pragma warning restore 1591
