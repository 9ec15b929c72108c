/*
 * Popup page that shows a contact person's email and phone number, with buttons to mail, call or
 * text them. The constructor binds the view model and hooks its cancel event, which closes the
 * popup. SetupUI then builds the label text and buttons from whichever fields are non-empty. Each
 * button hands a mailto, tel or sms URI to the platform.
 */
using System;
using System.Collections.Generic;
using Common.Extensions;
using Common.Utilities;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Common.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ContactPopupPage : Rg.Plugins.Popup.Pages.PopupPage
    {
        ContactPopupViewModel ViewModel;
        /// <summary>
        /// SetupUI must run after InitializeComponent, because it uses UserLabel and Container from
        /// the XAML.
        /// </summary>
        public ContactPopupPage(ContactPopupViewModel viewModel)
        {
            ViewModel = viewModel;
            BindingContext = ViewModel;

            ViewModel.OnCancelPressed += ViewModel_CancelClicked;

            InitializeComponent();
            SetupUI();
        }

        private void ViewModel_CancelClicked(object sender, EventArgs e) => Navigation.PopPopupAsyncFixed(true);

        private void SetupUI()
        {
            var userInfo = "";
            var buttons = new List<Button>();

            // The phone line starts with a newline, so a contact with only phone 12345678 shows
            // "\nTlf: 12345678" with an empty first line.
            if (!string.IsNullOrEmpty(ViewModel.contactPerson.Email))
            {
                userInfo += $"Email: {ViewModel.contactPerson.Email}";
                buttons.Add(new Button
                {
                    Text = "Send mail",
                    Command = new Command(() => SendMail(ViewModel.contactPerson.Email)),
                });
            }
            // A phone number adds two buttons, so a contact with both fields gets three, in the
            // order mail, call, SMS.
            if (!string.IsNullOrEmpty(ViewModel.contactPerson.PhoneNumber))
            {
                userInfo += $"\nTlf: {ViewModel.contactPerson.PhoneNumber}";
                buttons.Add(new Button
                {
                    Text = "Ring op",
                    Command = new Command(() => CallPhoneNumber(ViewModel.contactPerson.PhoneNumber)),
                });
                buttons.Add(new Button
                {
                    Text = "Send SMS",
                    Command = new Command(() => SMSPhoneNumber(ViewModel.contactPerson.PhoneNumber)),
                });
            }

            // Label text and buttons are applied on the main thread, and each button gets the same
            // transparent, green, medium-size styling.
            Device.BeginInvokeOnMainThread(() =>
            {
                UserLabel.Text = userInfo;
                foreach (var b in buttons)
                {
                    b.BackgroundColor = Color.Transparent;
                    b.TextColor = CalbedexUtil.CalbedexGreenColor;
                    b.FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label));
                    b.HorizontalOptions = LayoutOptions.FillAndExpand;
                    Container.Children.Add(b);
                }
            });
        }

        void SendMail(string email)
        {
            Device.OpenUri(new Uri($"mailto:{email}"));
        }

        void SMSPhoneNumber(string phoneNumber)
        {
            Device.OpenUri(new Uri($"sms:{phoneNumber}"));
        }

        void CallPhoneNumber(string phoneNumber)
        {
            Device.OpenUri(new Uri($"tel:{phoneNumber}"));
        }

    }
}
