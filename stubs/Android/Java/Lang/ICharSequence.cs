// Stand-in for Java.Lang.ICharSequence (Xamarin.Android binding of java.lang.CharSequence).
namespace Java.Lang
{
    public interface ICharSequence
    {
    }
}
