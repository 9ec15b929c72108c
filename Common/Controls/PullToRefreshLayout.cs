using System.Windows.Input;
using Xamarin.Forms;

namespace Common.Controls
{
    /// <summary>
    /// Pull to refresh around any content: pulling sets IsRefreshing and runs RefreshCommand,
    /// which sets IsRefreshing back to false when done. Nothing happens while
    /// IsPullToRefreshEnabled is false.
    /// </summary>
    public class PullToRefreshLayout : RefreshView
    {
        public static readonly BindableProperty RefreshCommandProperty = BindableProperty.Create(nameof(RefreshCommand), typeof(ICommand), typeof(PullToRefreshLayout), null,
            propertyChanged: (b, o, n) => ((PullToRefreshLayout)b).UpdateCommand());

        public static readonly BindableProperty IsPullToRefreshEnabledProperty = BindableProperty.Create(nameof(IsPullToRefreshEnabled), typeof(bool), typeof(PullToRefreshLayout), true,
            propertyChanged: (b, o, n) => ((PullToRefreshLayout)b).UpdateCommand());

        public ICommand RefreshCommand
        {
            get => (ICommand)GetValue(RefreshCommandProperty);
            set => SetValue(RefreshCommandProperty, value);
        }

        public bool IsPullToRefreshEnabled
        {
            get => (bool)GetValue(IsPullToRefreshEnabledProperty);
            set => SetValue(IsPullToRefreshEnabledProperty, value);
        }

        void UpdateCommand()
        {
            Command = IsPullToRefreshEnabled ? RefreshCommand : null;
        }
    }
}
