#pragma warning disable 1591

namespace BooruNav.Android
{
	/// <summary>App resources.</summary>
	public partial class Resource
	{
		public partial class Color
		{
			// aapt resource value: 0x7f060000
			public const int messages_background = 2131099648;
			
			// aapt resource value: 0x7f060001
			public const int messages_highlight = 2131099649;
			
			// aapt resource value: 0x7f060002
			public const int splash_background = 2131099650;
			
			// aapt resource value: 0x7f060003
			public const int toolbar_background = 2131099651;
			
			static Color()
			{
				global::Android.Runtime.ResourceIdManager.UpdateIdValues();
			}

			private Color()
			{
			}
		}
	}
}
#pragma warning restore 1591
