/*
 * Converts between enum values and their names, with optional translation, and opens the localized
 * support page; the class keeps no state.
 */
using Common.Utilities;
using System;
using Xamarin.Forms;
using Language = Common.Utilities.Language;

namespace FMApp.Common.Helpers {
	internal class AppUtil {
		
		/// <summary>
		/// Returns the first member whose name, run through Language.Translate unless translated is
		/// false, equals s exactly; defaultValue when none matches.
		/// </summary>
		public static T StringToEnum<T>(string s, T defaultValue, bool translated = true) {
			foreach (T state in Enum.GetValues(typeof(T))) {
				var res = state.ToString();
				if (translated) {
					res = Language.Translate(res);
				}
				if (res == s) {
					return state;
				}
			}
			return defaultValue;
		}

		public static String EnumToString<T>(T e, T defaultValue)
		{
			if (e == null)
				return defaultValue.ToString();
			// Null or non-enum values fall back to defaultValue's name; an enum member is returned
			// by its own name.
			if (!(e is Enum))
				return defaultValue.ToString();
			foreach (T state in Enum.GetValues(typeof(T))) {
				if (state.Equals(e)) {
					return state.ToString();
				}
			}
			return defaultValue.ToString();
		}

		public static void OpenSupport()
		{
			// Opening the URI is queued onto the main thread, so this may be called from any
			// thread.
			Device.BeginInvokeOnMainThread( () =>
			{
				Device.OpenUri( new Uri( GetSupportURL() ) );
			} );
		}

		public static string GetSupportURL()
		{
			return Language.Translate( "support_url", "http://support.example/fm-manualer/" );
		}
	}

}
