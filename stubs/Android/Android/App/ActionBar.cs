// Stand-in for Android.App.ActionBar (Android API): the abstract members an ActionBar subclass overrides.
using Android.Graphics.Drawables;
using Android.Runtime;
using Android.Widget;
using Java.Lang;

namespace Android.App
{
    [System.Flags]
    public enum ActionBarDisplayOptions
    {
        UseLogo = 1,
        ShowHome = 2,
        HomeAsUp = 4,
        ShowTitle = 8,
        ShowCustom = 16
    }

    public enum ActionBarNavigationMode
    {
        Standard = 0,
        List = 1,
        Tabs = 2
    }

    public abstract class ActionBar
    {
        public abstract Android.Views.View CustomView { get; set; }
        public abstract ActionBarDisplayOptions DisplayOptions { get; set; }
        public abstract int Height { get; }
        public abstract bool IsShowing { get; }
        public abstract int NavigationItemCount { get; }
        public abstract ActionBarNavigationMode NavigationMode { get; set; }
        public abstract int SelectedNavigationIndex { get; }
        public abstract Tab SelectedTab { get; }
        public abstract ICharSequence SubtitleFormatted { get; set; }
        public abstract int TabCount { get; }
        public abstract ICharSequence TitleFormatted { get; set; }

        public abstract void AddOnMenuVisibilityListener(IOnMenuVisibilityListener listener);
        public abstract void AddTab(Tab tab);
        public abstract void AddTab(Tab tab, int position);
        public abstract void AddTab(Tab tab, bool setSelected);
        public abstract void AddTab(Tab tab, int position, bool setSelected);
        public abstract Tab GetTabAt(int index);
        public abstract void Hide();
        public abstract Tab NewTab();
        public abstract void RemoveAllTabs();
        public abstract void RemoveOnMenuVisibilityListener(IOnMenuVisibilityListener listener);
        public abstract void RemoveTab(Tab tab);
        public abstract void RemoveTabAt(int position);
        public abstract void SelectTab(Tab tab);
        public abstract void SetBackgroundDrawable(Drawable d);
        public abstract void SetCustomView(int resId);
        public abstract void SetCustomView(Android.Views.View view, LayoutParams layoutParams);
        public abstract void SetDisplayHomeAsUpEnabled(bool showHomeAsUp);
        public abstract void SetDisplayOptions([GeneratedEnum] ActionBarDisplayOptions options, [GeneratedEnum] ActionBarDisplayOptions mask);
        public abstract void SetDisplayShowCustomEnabled(bool showCustom);
        public abstract void SetDisplayShowHomeEnabled(bool showHome);
        public abstract void SetDisplayShowTitleEnabled(bool showTitle);
        public abstract void SetDisplayUseLogoEnabled(bool useLogo);
        public abstract void SetIcon(int resId);
        public abstract void SetIcon(Drawable icon);
        public abstract void SetListNavigationCallbacks(ISpinnerAdapter adapter, IOnNavigationListener callback);
        public abstract void SetLogo(int resId);
        public abstract void SetLogo(Drawable logo);
        public abstract void SetSelectedNavigationItem(int position);
        public abstract void SetSubtitle(int resId);
        public abstract void SetTitle(int resId);
        public abstract void Show();

        /// <summary>
        /// Tab has no members here, unlike Android's ActionBar.Tab, which declares setters and
        /// getters such as SetText, SetIcon and SetTabListener.
        /// </summary>
        public abstract class Tab
        {
        }

        public interface IOnMenuVisibilityListener
        {
            void OnMenuVisibilityChanged(bool isVisible);
        }

        public interface IOnNavigationListener
        {
            bool OnNavigationItemSelected(int itemPosition, long itemId);
        }

        /// <summary>
        /// This class is empty, unlike Android's ActionBar.LayoutParams, which extends
        /// ViewGroup.MarginLayoutParams and has a Gravity field.
        /// </summary>
        public class LayoutParams
        {
        }
    }
}
