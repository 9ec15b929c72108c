using System;
using Common.Converters;
using Common.ViewModels;
using System.Linq;
using Rg.Plugins.Popup.Pages;
using Rg.Plugins.Popup.Services;
using Xamarin.Forms;

namespace Common.Views
{
    /// <summary>
    /// The popup of an ActivityPopupViewModelBase: header, text, spinner, progress bar and button,
    /// bound to the view model. Showing it starts the work; when the view model reports the work
    /// closed, Closed passes that on and the popup goes.
    /// </summary>
    public class ActivityPopupPage : PopupPage
    {
        public event EventHandler<ActivityPopupViewModelBase.ClosedEvent> Closed;

        readonly ActivityPopupViewModelBase viewModel;
        bool started;

        public ActivityPopupPage(ActivityPopupViewModelBase viewModel)
        {
            this.viewModel = viewModel;
            BindingContext = viewModel;
            CloseWhenBackgroundIsClicked = false;
            viewModel.Closed += ViewModel_Closed;

            var header = new Label { FontAttributes = FontAttributes.Bold, HorizontalTextAlignment = TextAlignment.Center };
            header.SetBinding(Label.TextProperty, nameof(viewModel.HeaderLabel));
            header.SetBinding(IsVisibleProperty, nameof(viewModel.HeaderLabel), converter: new StringNonEmptyConverter());
            var text = new Label { HorizontalTextAlignment = TextAlignment.Center };
            text.SetBinding(Label.TextProperty, nameof(viewModel.Label));
            var spinner = new ActivityIndicator();
            spinner.SetBinding(ActivityIndicator.IsRunningProperty, nameof(viewModel.IsBusy));
            spinner.SetBinding(IsVisibleProperty, nameof(viewModel.IsBusy));
            var progress = new ProgressBar();
            progress.SetBinding(ProgressBar.ProgressProperty, nameof(viewModel.Progress));
            progress.SetBinding(IsVisibleProperty, nameof(viewModel.ShowProgress));
            var button = new Button { BackgroundColor = Color.Transparent };
            button.SetBinding(Button.TextProperty, nameof(viewModel.ButtonLabel));
            button.SetBinding(Button.CommandProperty, nameof(viewModel.ButtonCommand));
            button.SetBinding(IsVisibleProperty, nameof(viewModel.IsButtonVisible));

            Content = new Frame
            {
                Margin = new Thickness(40, 0),
                VerticalOptions = LayoutOptions.Center,
                BackgroundColor = Color.White,
                Content = new StackLayout { Spacing = 10, Children = { header, text, spinner, progress, button } }
            };
        }

        /// <summary>The work ended: listeners hear it, then the popup closes unless a listener closed it.</summary>
        async void ViewModel_Closed(object sender, ActivityPopupViewModelBase.ClosedEvent e)
        {
            Closed?.Invoke(this, e);
            if (PopupNavigation.Instance.PopupStack.Contains(this))
                await PopupNavigation.Instance.RemovePageAsync(this);
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            if (started)
                return;
            started = true;
            viewModel.Start();
        }

        /// <summary>The back key does what the popup's button does; without a button it is ignored.</summary>
        protected override bool OnBackButtonPressed()
        {
            if (viewModel.IsButtonVisible && viewModel.ButtonCommand?.CanExecute(null) == true)
                viewModel.ButtonCommand.Execute(null);
            return true;
        }
    }
}
