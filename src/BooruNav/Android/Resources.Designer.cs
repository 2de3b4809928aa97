#pragma warning disable 1591

namespace BooruNav.Android {
	
	
	/// <summary>
	///  Resource constant declarations.
	///  AUTO-GENERATED CLASS -- DO NOT EDIT
	/// </summary>
	[global::System.CodeDom.Compiler.GeneratedCodeAttribute("Xamarin.Android.Build.Tasks", "13.1.99.25")]
	public partial class Resource {
		
		public partial class Style {
			
			static Style() {
				global::Android.Runtime.ResourceIdManager.UpdateIdValues();
			}
			
			private Style() {
			}
		}
	}
}
#pragma warning restore 1591
