/*
 * Starts the Android side of a Xamarin.Forms app and hands control to the shared App. The assembly
 * attributes register four platform effects under the group name "FMXamarin", so shared code can
 * resolve each one as "FMXamarin.<EffectName>". MainActivity.OnCreate sets toolbar and tab
 * layouts, the window feature and the theme before the base activity runs. It then runs common
 * setup, crash reporting, Forms and gesture licensing, and loads the App. FMCrashManager supplies
 * the user, contact and breadcrumb details that HockeyApp attaches to crash reports.
 */
using System;

using Android.App;
using Android.Content;
using Android.Graphics.Drawables;
using Android.OS;
using Android.Runtime;
using Android.Util;
using Android.Views;
using Android.Widget;

using Plugin.CurrentActivity;
using Common.Droid.Utils;
using FM;
using Common.Droid.Controls;
using Xamarin.Forms.Platform.Android;
using Xamarin.Forms;
using BottomNav.Controls;
using Android.Support.Design.Widget;
using Common.Utilities;
using HockeyApp.Android;

[assembly: ResolutionGroupName("FMXamarin")]
[assembly: ExportEffect(typeof(ULSpacingEffect), "ULSpacingEffect")]
[assembly: ExportEffect(typeof(BGColorEffect), "BGColorEffect")]
[assembly: ExportEffect(typeof(UnderlineEffect), "UnderlineEffect")]
[assembly: ExportEffect(typeof(LEEffect), "LEEffect")]

namespace FMApp.Droid
{
	public class AppCompatActionBar : ActionBar
	{
		public override Android.Views.View CustomView
		{
			get
			{
				throw new NotImplementedException();
			}

			set
			{
				throw new NotImplementedException();
			}
		}

		public override ActionBarDisplayOptions DisplayOptions
		{
			get
			{
				throw new NotImplementedException();
			}

			set
			{
				throw new NotImplementedException();
			}
		}

		public override int Height
		{
			get
			{
				throw new NotImplementedException();
			}
		}

		public override bool IsShowing
		{
			get
			{
				throw new NotImplementedException();
			}
		}

		public override int NavigationItemCount
		{
			get
			{
				throw new NotImplementedException();
			}
		}

		public override ActionBarNavigationMode NavigationMode
		{
			get
			{
				throw new NotImplementedException();
			}

			set
			{
				throw new NotImplementedException();
			}
		}

		public override int SelectedNavigationIndex
		{
			get
			{
				throw new NotImplementedException();
			}
		}

		public override Tab SelectedTab
		{
			get
			{
				throw new NotImplementedException();
			}
		}

		public override Java.Lang.ICharSequence SubtitleFormatted
		{
			get
			{
				throw new NotImplementedException();
			}

			set
			{
				throw new NotImplementedException();
			}
		}

		public override int TabCount
		{
			get
			{
				throw new NotImplementedException();
			}
		}

		public override Java.Lang.ICharSequence TitleFormatted
		{
			get
			{
				throw new NotImplementedException();
			}

			set
			{
				throw new NotImplementedException();
			}
		}

		public override void AddOnMenuVisibilityListener(IOnMenuVisibilityListener listener)
		{
			throw new NotImplementedException();
		}

		public override void AddTab(Tab tab)
		{
			throw new NotImplementedException();
		}

		public override void AddTab(Tab tab, int position)
		{
			throw new NotImplementedException();
		}

		public override void AddTab(Tab tab, bool setSelected)
		{
			throw new NotImplementedException();
		}

		public override void AddTab(Tab tab, int position, bool setSelected)
		{
			throw new NotImplementedException();
		}

		public override Tab GetTabAt(int index)
		{
			throw new NotImplementedException();
		}

		public override void Hide()
		{
			throw new NotImplementedException();
		}

		public override Tab NewTab()
		{
			throw new NotImplementedException();
		}


		public override void RemoveAllTabs()
		{
			throw new NotImplementedException();
		}

		public override void RemoveOnMenuVisibilityListener(IOnMenuVisibilityListener listener)
		{
			throw new NotImplementedException();
		}

		public override void RemoveTab(Tab tab)
		{
			throw new NotImplementedException();
		}

		public override void RemoveTabAt(int position)
		{
			throw new NotImplementedException();
		}

		public override void SelectTab(Tab tab)
		{
			throw new NotImplementedException();
		}

		public override void SetBackgroundDrawable(Drawable d)
		{
			throw new NotImplementedException();
		}

		public override void SetCustomView(int resId)
		{
			throw new NotImplementedException();
		}

		public override void SetCustomView(Android.Views.View view, ActionBar.LayoutParams layoutParams)
		{
			throw new NotImplementedException();
		}

		public override void SetDisplayHomeAsUpEnabled(bool showHomeAsUp)
		{
			throw new NotImplementedException();
		}

		public override void SetDisplayOptions([GeneratedEnum] ActionBarDisplayOptions options, [GeneratedEnum] ActionBarDisplayOptions mask)
		{
			throw new NotImplementedException();
		}

		public override void SetDisplayShowCustomEnabled(bool showCustom)
		{
			throw new NotImplementedException();
		}

		public override void SetDisplayShowHomeEnabled(bool showHome)
		{
			throw new NotImplementedException();
		}

		public override void SetDisplayShowTitleEnabled(bool showTitle)
		{
			throw new NotImplementedException();
		}

		public override void SetDisplayUseLogoEnabled(bool useLogo)
		{
			throw new NotImplementedException();
		}

		public override void SetIcon(int resId)
		{
			throw new NotImplementedException();
		}

		public override void SetIcon(Drawable icon)
		{
			throw new NotImplementedException();
		}

		public override void SetListNavigationCallbacks(ISpinnerAdapter adapter, ActionBar.IOnNavigationListener callback)
		{
			throw new NotImplementedException();
		}

		public override void SetLogo(int resId)
		{
			throw new NotImplementedException();
		}

		public override void SetLogo(Drawable logo)
		{
			throw new NotImplementedException();
		}

		public override void SetSelectedNavigationItem(int position)
		{
			throw new NotImplementedException();
		}

		public override void SetSubtitle(int resId)
		{
			throw new NotImplementedException();
		}

		public override void SetTitle(int resId)
		{
			throw new NotImplementedException();
		}

		public override void Show()
		{
			throw new NotImplementedException();
		}
	}

	/// <summary>
	/// The manifest theme is the splash theme, so it shows only until OnCreate swaps in the real
	/// theme. Handling ScreenSize and Orientation changes here means the activity is not recreated
	/// when they change, though the screen is locked to portrait anyway.
	/// </summary>
	[Activity(Label = "CalbedexFM",
		Icon = "@drawable/ic_launcher",
		Theme = "@style/Theme.Splash",
		MainLauncher = true,
		ConfigurationChanges = Android.Content.PM.ConfigChanges.ScreenSize | Android.Content.PM.ConfigChanges.Orientation,
		ScreenOrientation = Android.Content.PM.ScreenOrientation.Portrait)]

	public class MainActivity : ExtentedFormsAppCompatActivity
	{
		/// <summary>
		/// The order of steps matters: static layout settings, the window feature and the theme
		/// must all be in place before base.OnCreate, and Forms.Init must run before
		/// LoadApplication.
		/// </summary>
		protected override void OnCreate(Android.OS.Bundle bundle)
		{
			// These are static fields that FormsAppCompatActivity reads when it builds its toolbar
			// and tab bar, so they must be set before base.OnCreate.
			FormsAppCompatActivity.ToolbarResource = Resource.Layout.new_toolbar;
			FormsAppCompatActivity.TabLayoutResource = Resource.Layout.tab_layout;
			// Android only accepts window features before any content is set, which is why this
			// comes before base.OnCreate.
			Window.RequestFeature(Android.Views.WindowFeatures.ActionBar);
			// Replaces the splash theme from the Activity attribute, so views inflated from here
			// on use the app theme.
			base.SetTheme(Resource.Style.Theme_CalbedexFMTheme);

			base.OnCreate(bundle);
			CommonUtils.CommonInit(this, bundle);
			// The listener is passed at registration, so every crash report from this point on
			// gets its user, contact and description from FMCrashManager.
			CrashManager.Register(this, "YOUR_HOCKEYAPP_APP_ID", new FMCrashManager());
			global::Xamarin.Forms.Forms.Init(this, bundle);


			// Set after Forms.Init but before LoadApplication, so the gesture library has its key
			// before the App creates any pages.
			MR.Gestures.Android.Settings.LicenseKey = "YOUR_MR_GESTURES_LICENSE_KEY";

			// Hands control to the shared Forms App; its pages are hosted inside this activity
			// from here on.
			LoadApplication(new App());
		}
	}

	/// <summary>
	/// HockeyApp reads these properties when it builds a crash report, so each getter runs at
	/// report time rather than at startup.
	/// </summary>
	public class FMCrashManager : CrashManagerListener
	{
		public override string UserID
		{
			get
			{
				// Settings are reloaded on every read, so the report holds the stored values from
				// the moment it is built, not values cached earlier.
				global::Common.Models.UserData.LoadSettings();
				// For example, customer ID 42 with displayed name Ann gives "42 - CustomerName:
				// Ann".
				return $"{(global::Common.Models.UserData.CustomerID)} - CustomerName: {(global::Common.Models.UserData.DisplayedName)}";
			}
		}

		public override string Contact
		{
			get
			{
				// Reloads settings for the same reason as UserID, so the email reflects what is
				// stored now.
				global::Common.Models.UserData.LoadSettings();
				return global::Common.Models.UserData.Email;
			}
		}

		public override string Description
		{
			// Sends the breadcrumb trail recorded by BreadcrumbUtilities as the report text,
			// giving the steps that led up to the crash.
			get { return global::Common.Utilities.BreadcrumbUtilities.BreadcrumbsString; }
		}

		/// <summary>
		/// Returning true makes HockeyApp upload saved crash reports without asking the user first.
		/// </summary>
		public override bool ShouldAutoUploadCrashes()
		{
			return true;
		}
	}
}
