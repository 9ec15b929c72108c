using System;
using Common.DependencyServices;
using Newtonsoft.Json;
using Xamarin.Forms;

namespace Common.Utilities
{
    /// <summary>
    /// What the rater counts, kept in the app settings as JSON under the data type's name.
    /// Subclasses add their own counts as properties.
    /// </summary>
    public class AppRaterData
    {
        public int AppLaunches { get; set; }
        public int AppCrashes { get; set; }
        public DateTime? LastCrash { get; set; }
        public int ReportsOpened { get; set; }
        public int ReportActionsTaken { get; set; }
        /// <summary>The user has been asked once; the rater never asks again.</summary>
        public bool RatingPopupShown { get; set; }

        string Key => "app_rater_" + GetType().Name;

        public void Load()
        {
            var json = DependencyServiceFactory.AppSettings?.GetString(Key, null);
            if (!string.IsNullOrEmpty(json))
                JsonConvert.PopulateObject(json, this);
        }

        public void Save()
        {
            DependencyServiceFactory.AppSettings?.SetString(Key, JsonConvert.SerializeObject(this));
        }
    }

    /// <summary>
    /// Asks the user once to rate the app, when use has earned a score of at least MinimumScore
    /// and the app has not crashed within the last CrashQuietDays.
    /// </summary>
    public abstract class AppRater
    {
        public const int CrashQuietDays = 7;

        public abstract void AppLaunched();
        public abstract void AppCrashed();
        public abstract void ReportOpened();
        public abstract void ReportActionTaken();
        public abstract bool ShouldShowRatingPopup();
    }

    public abstract class AppRater<T> : AppRater where T : AppRaterData
    {
        protected T Data { get; }

        protected AppRater(T data)
        {
            Data = data;
            Data.Load();
        }

        protected abstract int MinimumScore { get; }

        protected abstract int ComputeScore();

        public override void AppLaunched()
        {
            Data.AppLaunches++;
            Data.Save();
        }

        public override void AppCrashed()
        {
            Data.AppCrashes++;
            Data.LastCrash = DateTime.Now;
            Data.Save();
        }

        public override void ReportOpened()
        {
            Data.ReportsOpened++;
            Data.Save();
        }

        public override void ReportActionTaken()
        {
            Data.ReportActionsTaken++;
            Data.Save();
        }

        /// <summary>
        /// True when the user should be asked now; the question is then put on the main page
        /// (a yes opens the store page) and is not asked again.
        /// </summary>
        public override bool ShouldShowRatingPopup()
        {
            if (Data.RatingPopupShown)
                return false;
            if (Data.LastCrash.HasValue && (DateTime.Now - Data.LastCrash.Value).TotalDays < CrashQuietDays)
                return false;
            if (ComputeScore() < MinimumScore)
                return false;

            Data.RatingPopupShown = true;
            Data.Save();
            var page = Application.Current?.MainPage;
            if (page != null)
            {
                Device.BeginInvokeOnMainThread(async () =>
                {
                    if (await page.DisplayAlert(L.T("Rate the app"), L.T("Do you like the app? Please rate it in the store."), L.T("Rate"), L.T("Not now"))
                        && !string.IsNullOrEmpty(VersionCheck.Instance.AppStoreURL))
                        Device.OpenUri(new Uri(VersionCheck.Instance.AppStoreURL));
                });
            }
            return true;
        }
    }
}
