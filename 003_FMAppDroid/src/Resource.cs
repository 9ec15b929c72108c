/*
 * Holds Android resource ids as integer constants in nested classes, with missing-XML-doc warnings
 * suppressed; each nested class's static constructor calls the runtime id updater before that
 * class is first used.
 */
#pragma warning disable 1591

#region Designer generated code


namespace FMApp.Droid
{
	public partial class Resource
	{
		/// <summary>All resources under Resources/Styles</summary>
		public partial class Style
		{
			static Style()
			{
				// Runs once per class, before its first static member access.
				global::Android.Runtime.ResourceIdManager.UpdateIdValues();
			}

			/// <summary>
			/// Private, so the class serves only as a holder of static ids.
			/// </summary>
			private Style()
			{
			}
		}
		
		/// <summary>All resources under Resources/Xml</summary>
		public class Xml
		{
			// aapt resource value: 0x7f070000
			public const int file_provider_paths = 2131165184;
			
			static Xml()
			{
				global::Android.Runtime.ResourceIdManager.UpdateIdValues();
			}

			private Xml()
			{
			}
		}
	}
}
#pragma warning restore 1591

#endregion
