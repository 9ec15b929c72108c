/*
 * Shows one contact person through a ContactPersonViewModel built from it and turns that model's
 * email, phone and message events into mailto:, tel: and sms: URIs that the device opens. The
 * handlers and BindingContext are set before InitializeComponent, so the XAML bindings find the
 * view model as soon as they are created.
 */
using System;
using FM.Service;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
namespace FMApp.Common.Controls
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class ContactPersonView : ContentView
	{
        public ContactPersonViewModel ViewModel;

        public ContactPersonView(MobileContactPerson contactPerson)
	    {
            ViewModel = new ContactPersonViewModel(contactPerson);
	        Initialize();
	    }

	    private void Initialize()
	    {
	        ViewModel.EmailClickedHandler += EmailClicked;
	        ViewModel.PhoneClickedHandler += PhoneClicked;
	        ViewModel.MessageClickedHandler += MessageClicked;
	        BindingContext = ViewModel;
            InitializeComponent();
	    }

	    /// <summary>
	    /// The number comes from the view model's PhoneNumber, which its constructor has already
	    /// reduced to one number or an empty string.
	    /// </summary>
	    private void MessageClicked(object sender, string phoneNumber)
	    {
	        Device.OpenUri(new Uri($"sms:{phoneNumber}"));
	    }

	    private void PhoneClicked(object sender, string phoneNumber)
	    {
	        Device.OpenUri(new Uri($"tel:{phoneNumber}"));
	    }

	    private void EmailClicked(object sender, string email)
        {
	        Device.OpenUri(new Uri($"mailto:{email}"));
        }
    }
}
