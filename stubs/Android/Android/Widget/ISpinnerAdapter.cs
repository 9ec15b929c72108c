// Stand-in for Android.Widget.ISpinnerAdapter (Android API): the adapter type ActionBar's list navigation takes.
namespace Android.Widget
{
    public interface ISpinnerAdapter
    {
    }
}
