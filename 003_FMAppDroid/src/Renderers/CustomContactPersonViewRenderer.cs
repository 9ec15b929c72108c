// Stands in for the head's Android renderer of CustomContactPersonView, the native contact card: the stand-in
// host draws no card, so the renderer says what the card shows, and a tap on the card opens the contact popup.
using System.Collections.Generic;
using System.Linq;
using Common.Extensions;
using Common.Views;
using FMApp.Common.Controls;
using FMApp.Droid.Renderers;
using Xamarin.Forms;

[assembly: ExportRenderer(typeof(CustomContactPersonView), typeof(CustomContactPersonViewRenderer))]

namespace FMApp.Droid.Renderers
{
    /// <summary>The card of one contact: its name, e-mail and phone; a tap offers mail, phone and SMS.</summary>
    public class CustomContactPersonViewRenderer
    {
        readonly CustomContactPersonView view;

        public CustomContactPersonViewRenderer(CustomContactPersonView view)
        {
            this.view = view;
        }

        public IEnumerable<string> Describe()
        {
            var person = view.ContactPerson;
            return new[] { person?.Name, person?.Email, person?.PhoneNumber }.Where(text => !string.IsNullOrEmpty(text));
        }

        public void Tap()
        {
            view.Navigation.PushPopupAsyncFixed(new ContactPopupPage(new ContactPopupViewModel(view.ContactPerson)));
        }
    }
}
