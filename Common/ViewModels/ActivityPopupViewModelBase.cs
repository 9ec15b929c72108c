using System;
using System.Windows.Input;
using Common.Utilities;
using Xamarin.Forms;

namespace Common.ViewModels
{
    /// <summary>
    /// A popup that shows the progress of one piece of work: Start begins it (the popup calls it
    /// when shown), Stop aborts it. The button cancels while busy and closes once done; the popup
    /// closes when Closed is raised.
    /// </summary>
    public abstract class ActivityPopupViewModelBase : ViewModelBase
    {
        public enum ClosedEvent
        {
            /// <summary>The work was stopped with the button while it ran.</summary>
            Cancel,
            /// <summary>The popup was closed after the work ended.</summary>
            Closed,
            Completed,
            OkClicked,
            Success
        }

        public event EventHandler<ClosedEvent> Closed;

        string label;
        string headerLabel;
        string buttonLabel;
        bool showButton = true;
        bool showCancelButton = true;
        bool showProgress;
        double progress;
        ICommand buttonCommand;

        protected ActivityPopupViewModelBase()
        {
            buttonCommand = new Command(ButtonHandler);
            PropertyChanged += (sender, e) =>
            {
                if (e.PropertyName == nameof(IsBusy))
                    OnPropertyChanged(nameof(ButtonLabel));
                if (e.PropertyName == nameof(IsBusy) || e.PropertyName == nameof(ShowButton) || e.PropertyName == nameof(ShowCancelButton))
                    OnPropertyChanged(nameof(IsButtonVisible));
            };
        }

        public string Label
        {
            get => label;
            set => Set(ref label, value);
        }

        public string HeaderLabel
        {
            get => headerLabel;
            set => Set(ref headerLabel, value);
        }

        /// <summary>The button text; when empty it reads Cancel while busy and OK after.</summary>
        public string ButtonLabel
        {
            get => string.IsNullOrEmpty(buttonLabel) ? L.T(IsBusy ? "Cancel" : "OK") : buttonLabel;
            set => Set(ref buttonLabel, value);
        }

        public bool ShowButton
        {
            get => showButton;
            set => Set(ref showButton, value);
        }

        /// <summary>Whether the button is offered while the work runs (to cancel it).</summary>
        public bool ShowCancelButton
        {
            get => showCancelButton;
            set => Set(ref showCancelButton, value);
        }

        /// <summary>Whether the popup shows its button now.</summary>
        public bool IsButtonVisible => ShowButton && (!IsBusy || ShowCancelButton);

        public bool ShowProgress
        {
            get => showProgress;
            set => Set(ref showProgress, value);
        }

        /// <summary>From 0 to 1.</summary>
        public double Progress
        {
            get => progress;
            private set => Set(ref progress, value);
        }

        public ICommand ButtonCommand
        {
            get => buttonCommand;
            set => Set(ref buttonCommand, value);
        }

        public abstract void Start();

        /// <summary>Aborts the work; a subclass that can stop its work overrides it.</summary>
        public virtual void Stop()
        {
            IsBusy = false;
            ShowProgress = false;
        }

        public void SetProgress(double value)
        {
            Progress = Math.Max(0, Math.Min(1, value));
        }

        /// <summary>The default button action: stop and cancel while busy, otherwise close.</summary>
        protected void ButtonHandler()
        {
            if (IsBusy)
            {
                Stop();
                DispatchClosedEvent(ClosedEvent.Cancel);
            }
            else
            {
                DispatchClosedEvent(ClosedEvent.Closed);
            }
        }

        protected void DispatchClosedEvent(ClosedEvent closedEvent)
        {
            Device.BeginInvokeOnMainThread(() => Closed?.Invoke(this, closedEvent));
        }

        protected void DispatchSucceededEvent() => DispatchClosedEvent(ClosedEvent.Success);

        public override void DisposeViewModel()
        {
            Closed = null;
            base.DisposeViewModel();
        }
    }
}
