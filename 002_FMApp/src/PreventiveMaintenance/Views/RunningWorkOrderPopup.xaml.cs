/*
 * Shows the elapsed time of the current work order as hh:mm:ss, computed from the UTC start time
 * in the UserCache config. In running mode a one-second timer keeps refreshing Duration, and in
 * stopped mode it is computed once. The page is its own binding context, so Duration and
 * HasStopped notify the view directly. Skip and approve raise their events and then pop the popup,
 * while close only pops it.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Rg.Plugins.Popup.Pages;
using FM.Common.Caching;

namespace FMApp.PreventiveMaintenance.Views
{
	using System;

	using global::Common.Extensions;
	using global::Common.Utilities;

	using FM.Common.Caching;



	using Xamarin.Forms;
	using Xamarin.Forms.Xaml;

	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class RunningWorkOrderPopup : PopupPage
    {
		bool _hasStopped;

        public string Duration
        {
            get => _duration;
            set
            {
                // Skipping equal values avoids redundant change notifications on every timer tick.
                if (string.Equals(_duration,value))
                    return;

                _duration = value;
                OnPropertyChanged();
            }
        }
        private string _duration = "00:00:00";

        /// <summary>
        /// Both modes read CurrentWorkOrderStarted.Value, which throws if no start time is cached.
        /// </summary>
        public RunningWorkOrderPopup(bool stop = false)
        {
            InitializeComponent();
            this.BindingContext = this;
            // Background taps are ignored, so the popup closes only through its buttons.
            CloseWhenBackgroundIsClicked = false;
            HasStopped = stop;
            if (stop)
            {
                var elapsed = DateTime.UtcNow - UserCache.Instance.Config.CurrentWorkOrderStarted.Value;
                // The hh specifier holds only the hours within a day, so 26 hours 5 minutes
                // displays as 02:05:00.
                Duration = elapsed.ToString(@"hh\:mm\:ss");
            }
            else
            {
                InitTimer();
            }

        }

        void InitTimer()
        {
            var elapsed = DateTime.UtcNow - UserCache.Instance.Config.CurrentWorkOrderStarted.Value;
            Duration = elapsed.ToString(@"hh\:mm\:ss");
            Device.StartTimer(new TimeSpan(0, 0, 1), () =>
            {
                // Returning false stops the timer once the start time has been cleared, before
                // .Value could throw.
                if (!UserCache.Instance.Config.CurrentWorkOrderStarted.HasValue)
                {
                    return false;
                }
                elapsed = DateTime.UtcNow - UserCache.Instance.Config.CurrentWorkOrderStarted.Value;
                Duration = elapsed.ToString(@"hh\:mm\:ss");
                return true;
            });
        }


        public bool HasStopped
        {
            get { return _hasStopped; }
            set
            {
                if (_hasStopped == value)
                    return;
                _hasStopped = value;

                OnPropertyChanged();
            }
        }
        public event EventHandler ApproveClicked;
        public event EventHandler SkipClicked;
        void OnCloseClicked(object sender, EventArgs e)
        {
            //Pop Popup
            Navigation.PopPopupAsyncFixed(true);
        }

        void OnSkipClicked(object sender, EventArgs e)
        {
            // Subscribers receive null event args and run before the popup is popped.
            SkipClicked?.Invoke(this, null);

            //Pop Popup
            Navigation.PopPopupAsyncFixed(true);
        }
        void OnApproveClicked(object sender, EventArgs e)
        {
            ApproveClicked?.Invoke(this, null);

            //Pop Popup
            Navigation.PopPopupAsyncFixed(true);
        }

    }

}
