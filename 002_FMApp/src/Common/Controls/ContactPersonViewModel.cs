/*
 * Wraps a MobileContactPerson for data binding. The constructor first reduces the person's
 * PhoneNumber to a single number, then stores the person and creates three commands. Each command
 * raises a matching string event that carries the current Email or PhoneNumber. The hosting view
 * handles these events, and the view model opens nothing itself. The text properties fall back to
 * "" when no person is set, and setting ContactPerson raises a change notification for every
 * property derived from it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Common.ViewModels;
using FM.Service;
using Xamarin.Forms;

namespace FMApp.Common.Controls
{
    public class ContactPersonViewModel : ViewModelBase
    {
        private MobileContactPerson _contactPerson;

        public MobileContactPerson ContactPerson
        {
            get { return _contactPerson; }
            set
            {
                // The static object.Equals is used here, so assigning a person that is equal by
                // its own Equals raises no notifications.
                if (Equals(_contactPerson, value))
                {
                    return;
                }

                _contactPerson = value;
                // Each derived property reads _contactPerson on every get and caches nothing, so
                // all of them must be notified when the person changes.
                OnPropertyChanged("IncludeName");
                OnPropertyChanged("ContactPerson");
                OnPropertyChanged("Title");
                OnPropertyChanged("Name");
                OnPropertyChanged("PhoneNumber");
                OnPropertyChanged("Email");
                OnPropertyChanged("IncludePhoneNumber");
                OnPropertyChanged("IncludeEmail");
            }
        }

        public string Title
        {
            get { return ContactPerson?.Description ?? ""; }
        }

        public string Name
        {
            get { return ContactPerson?.Name ?? ""; }
        }

        public string PhoneNumber
        {
            get { return ContactPerson?.PhoneNumber ?? "" ; }
        }

        public string Email
        {
            get { return ContactPerson?.Email ?? ""; }
        }

        /// <summary>
        /// Set once by the constructor. The setter still notifies, so a later replacement would
        /// rebind the view.
        /// </summary>
        private Command _emailClicked;
        public event EventHandler<string> EmailClickedHandler;
        

        public Command EmailClicked
        {
            get { return _emailClicked; }
            set
            {
                if (Equals(_emailClicked, value))
                {
                    return;
                }

                _emailClicked = value;
                OnPropertyChanged("EmailClicked");
            }
        }


        public bool IncludePhoneNumber
        {
            // These three flags read ContactPerson without a null check, so they need a person to
            // be set. A value that is only whitespace counts as absent.
            get { return !String.IsNullOrWhiteSpace(ContactPerson.PhoneNumber);  }
        }

        public bool IncludeEmail
        {
            get { return !String.IsNullOrWhiteSpace(ContactPerson.Email); }
        }

        public bool IncludeName
        {
            get { return  !String.IsNullOrWhiteSpace(ContactPerson.Name); }
        }

        /// <summary>
        /// Filled only by ComplexParsePhonenumber. It stays empty when the original number already
        /// parsed as a single number.
        /// </summary>
        public List<string> PhoneNumbers = new List<string>();

        
        private Command _phoneClicked;
        
        public event EventHandler<string> PhoneClickedHandler;
        public Command PhoneClicked
        {
            get { return _phoneClicked; }
            set
            {
                if (Equals(_phoneClicked, value))
                {
                    return;
                }

                _phoneClicked = value;
                OnPropertyChanged("PhoneClicked");
            }
        }

        private Command _messageClicked;
        public event EventHandler<string> MessageClickedHandler;
        public Command MessageClicked
        {
            get { return _messageClicked; }
            set
            {
                if (Equals(_messageClicked, value))
                {
                    return;
                }

                _messageClicked = value;
                OnPropertyChanged("MessageClicked");
            }
        }

        /// <summary>
        /// contactPerson must not be null. Its PhoneNumber is overwritten in place when it is not a
        /// single number, spaces aside. For example, "12 34 / 56" becomes "12 34", and null or
        /// unparsable text becomes "". A single number such as "+45 12 34" is left as it is.
        /// </summary>
        public ContactPersonViewModel(MobileContactPerson contactPerson)
        {
            long num;
            // Removing the spaces first lets "12 34 56" count as one number. A null number stays
            // null and fails TryParse, so it also takes the complex path.
            if (!Int64.TryParse(contactPerson.PhoneNumber?.Replace(" ", ""), out num))
            {
                ComplexParsePhonenumber(contactPerson.PhoneNumber);
                if (PhoneNumbers.Count() > 0)
                {
                    // Only the first extracted number is kept on the person, and any others remain
                    // in PhoneNumbers.
                    contactPerson.PhoneNumber = PhoneNumbers.First();
                }
                else
                {
                    contactPerson.PhoneNumber = "";
                }
            }
            // Assigned after the number is reduced, so the notifications and derived properties
            // see the final value.
            ContactPerson = contactPerson;

            EmailClicked = new Command(() =>
            {
                // Email is read when the command runs, not when the command is created.
                EmailClickedHandler?.Invoke(this, Email);
            });
            PhoneClicked = new Command(() =>
            {
                PhoneClickedHandler?.Invoke(this, PhoneNumber);
            });


            MessageClicked = new Command(() =>
            {
                MessageClickedHandler?.Invoke(this, PhoneNumber);
            });


        }

        /// <summary>
        /// The text is split on '/' if it contains one, otherwise on spaces. Parts that are not a
        /// number, spaces aside, are skipped; the others are kept as written. For example,
        /// "12/34 56/ab" yields "12" and "34 56".
        /// </summary>
        private void ComplexParsePhonenumber(string phoneNumber)
        {
            if (string.IsNullOrEmpty(phoneNumber))
            {
                return;
            }

            // A '/' takes priority over spaces. Parts may contain spaces, which are ignored only
            // for the number check.
            if (phoneNumber.Contains("/"))
            {
                var firstSplit = phoneNumber.Split('/');
                foreach (var number in firstSplit)
                {
                    long num;
                    string n = number.Trim();
                    if (Int64.TryParse(n.Replace(" ", ""), out num))
                    {
                        PhoneNumbers.Add(n);
                    }
                }
            }
            else if (phoneNumber.Contains(" "))
            {
                // Here each token is checked as written. For example, "12 ab" splits into "12" and
                // "ab", and only "12" is kept.
                var firstSplit = phoneNumber.Split(' ');
                foreach (var number in firstSplit)
                {
                    long num;
                    string n = number.Trim();
                    if (Int64.TryParse(n, out num))
                    {
                        PhoneNumbers.Add(n);
                    }
                }
            }
        }
    }
}
