using System;
using Common.Converters;
using Common.ViewModels;
using Rg.Plugins.Popup.Pages;
using Xamarin.Forms;

namespace Common.Views
{
    /// <summary>
    /// The popup of an ActivityPopupViewModelBase: header, text, spinner, progress bar and button,
    /// bound to the view model. Showing it starts the work; Closed passes on the view model's.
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

        void ViewModel_Closed(object sender, ActivityPopupViewModelBase.ClosedEvent e)
        {
            Closed?.Invoke(this, e);
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            if (started)
                return;
            started = true;
            viewModel.Start();
        }

        /// <summary>The back key stops the work and closes the popup as a cancel.</summary>
        protected override bool OnBackButtonPressed()
        {
            if (viewModel.IsBusy)
                viewModel.Stop();
            Closed?.Invoke(this, ActivityPopupViewModelBase.ClosedEvent.Cancel);
            return base.OnBackButtonPressed();
        }
    }
}
