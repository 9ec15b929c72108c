/*
 * A bare View that only holds a MobileContactPerson and raises a change notification when a
 * different one is assigned. It defines no layout or rendering of its own.
 */
using FM.Service;
using Xamarin.Forms;

namespace FMApp.Common.Controls
{
    public class CustomContactPersonView : View
    {
        private MobileContactPerson _contactPerson;

        public MobileContactPerson ContactPerson
        {
            get { return _contactPerson; }
            set
            {
                // Assigning an equal person is ignored, so bindings are not refreshed needlessly.
                if (Equals(_contactPerson, value))
                {
                    return;
                }

                _contactPerson = value;
                OnPropertyChanged("ContactPerson");
            }
        }

        public CustomContactPersonView(MobileContactPerson contactPerson)
        {
            ContactPerson = contactPerson;
        }
    }
}
