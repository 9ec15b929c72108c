/*
 * Builds its form in code: a section of object type rows with a checkmark on the chosen type, and
 * a section with one search text entry. Both are bound to a SignFilterMainViewModel that edits a
 * copy of the given filter. Choosing a type or pressing Reset changes the view model and rebuilds
 * the whole form through SetItems, so checkmarks and text show the current state. The page never
 * closes itself. It only raises SignFilterSelected, with the edited filter on Apply or the
 * original on Back.
 */
using System;
using System.Collections.Generic;
using Common.Controls.Form;
using Common.Extensions;
using Common.Utilities;
using FM.Service;
using FMApp.Common.ViewModels;
using Xamarin.Forms;

namespace FMApp.Common.Views
{
    /// <summary>
    /// Chooses which registrations a map or drawing shows as signs: one object type, and words
    /// their text must contain. Apply hands the filter to SignFilterSelected; Reset clears the words.
    /// </summary>
    public class SignFilterMainPage : ContentPage
    {
        /// <summary>
        /// Only these three types get rows. A copy that starts at Sign, the default for a null
        /// filter, therefore shows no checkmark until a row is tapped.
        /// </summary>
        static readonly CalbedexFmObjectTypeEnum[] ObjectTypes =
        {
            CalbedexFmObjectTypeEnum.Cases, CalbedexFmObjectTypeEnum.TicketIssue, CalbedexFmObjectTypeEnum.Asset
        };

        public event EventHandler<SignFilter> SignFilterSelected;
        readonly SignFilterMainViewModel ViewModel;
        /// <summary>
        /// Kept exactly as given, possibly null, so that Back can hand it back.
        /// </summary>
        readonly SignFilter Unchanged;
        readonly FormView FormView = new FormView { Intent = TableIntent.Form, HasUnevenRows = true };

        public SignFilterMainPage(SignFilter signFilter)
        {
            Unchanged = signFilter;
            // The page edits a copy, so leaving it without Apply keeps the caller's filter.
            ViewModel = new SignFilterMainViewModel(new SignFilter
            {
                ObjectType = signFilter?.ObjectType ?? CalbedexFmObjectTypeEnum.Sign,
                SearchText = signFilter?.SearchText
            });
            BindingContext = ViewModel;
            this.SetBinding(TitleProperty, nameof(ViewModel.PageTitle));
            NavigationPage.SetBackButtonTitle(this, L.T("Back"));
            var apply = new Button
            {
                Text = L.T("Apply"),
                BackgroundColor = CalbedexUtil.CalbedexGreenColor,
                TextColor = Color.White
            };
            ButtonExtensions.SetOverrideTextColor(apply, false);
            // Raises the view model's current filter, which is the edited copy, not the
            // constructor's argument.
            apply.Clicked += (s, e) => SignFilterSelected?.Invoke(this, ViewModel.SignFilter);
            var reset = new Button
            {
                Text = L.T("Reset"),
                BorderColor = CalbedexUtil.CalbedexGreenColor,
                BorderWidth = 1,
                BackgroundColor = Color.White,
                TextColor = CalbedexUtil.CalbedexGreenColor
            };
            reset.Clicked += (s, e) =>
            {
                // Clear runs before SetItems so the rebuilt entry shows the cleared text.
                ViewModel.Clear();
                SetItems();
            };
            var buttons = new Grid { Padding = 10, ColumnDefinitions = { new ColumnDefinition(), new ColumnDefinition() } };
            buttons.Children.Add(apply, 0, 0);
            buttons.Children.Add(reset, 1, 0);
            Content = new StackLayout { Spacing = 0, Children = { FormView, buttons } };
            SetItems();
        }

        /// <summary>Back ends the page as a selection of the caller's unchanged filter, so the caller closes it.</summary>
        protected override bool OnBackButtonPressed()
        {
            SignFilterSelected?.Invoke(this, Unchanged);
            // Returning true suppresses the default back navigation.
            return true;
        }

        void SetItems()
        {
            var types = new List<FormEntry>();
            foreach (var type in ObjectTypes)
            {
                types.Add(new NavigateFormEntry
                {
                    Label = ObjectTypeHelper.GetStringForType(type),
                    CellAccessory = ViewModel.SignFilter.ObjectType == type ? AccessoryType.Checkmark : AccessoryType.Empty,
                    Clicked = () =>
                    {
                        // foreach gives each lambda its own type, and the rebuild moves the
                        // checkmark to the tapped row.
                        ViewModel.SignFilter.ObjectType = type;
                        SetItems();
                    }
                });
            }
            FormView.Items = new List<FormSection>
            {
                new FormSection { Title = L.T("Show"), Children = types },
                new FormSection
                {
                    Title = L.T("Filter"),
                    Children = { new TextFormEntry(ViewModel, nameof(ViewModel.SearchText)) { Label = L.T("Enter search"), IsTitle = true } }
                }
            };
        }
    }
}
