/*
 * Builds a pressable tile showing an optional text label and an optional amount, each hidden while
 * empty. Changes to Label or Amount flow through the OnPropertyChanged override into UpdateLabel,
 * which copies them into the two inner labels. Pressing down turns the tile green with white text.
 * Releasing restores a white background and secondary-color text, then runs ButtonCommand with the
 * tile as parameter and raises ButtonClicked.
 */
using System;
using System.Windows.Input;

using Common.Utilities;

using MR.Gestures;

using Xamarin.Forms;

namespace FMApp.Common.Controls {
  public partial class GridButton : MR.Gestures.StackLayout {
    public static readonly BindableProperty ButtonCommandProperty = BindableProperty.Create(
      nameof(ButtonCommand),
      typeof(ICommand),
      typeof(GridButton));

    public static readonly BindableProperty LabelProperty = BindableProperty.Create(
      nameof(Label),
      typeof(string),
      typeof(GridButton));

    public static readonly BindableProperty AmountProperty = BindableProperty.Create(
      nameof(Amount),
      typeof(string),
      typeof(GridButton));

    public event EventHandler ButtonClicked;

    public ICommand ButtonCommand {
      get { return (ICommand)GetValue(ButtonCommandProperty); }
      set {
        // Object equality, so assigning the same command instance again is ignored.
        if (Equals(ButtonCommand, value)) {
          return;
        }

        SetValue(ButtonCommandProperty, value);
        OnPropertyChanged(nameof(ButtonCommand));
      }
    }

    public string Label {
      get { return (string)GetValue(LabelProperty); }
      set {
        if (string.Equals(Label, value, StringComparison.Ordinal)) {
          return;
        }

        SetValue(LabelProperty, value);
        OnPropertyChanged(nameof(Label));
      }
    }

    public string Amount {
      get { return (string)GetValue(AmountProperty); }
      set {
        if (string.Equals(Amount, value, StringComparison.Ordinal)) {
          return;
        }

        SetValue(AmountProperty, value);
        OnPropertyChanged(nameof(Amount));
      }
    }

    public GridButton() {
      InitializeComponent();
      // Must follow InitializeComponent, which creates TextLabel and AmountLabel; with both
      // properties still null, both labels start hidden.
      UpdateLabel();
    }

    protected override void OnPropertyChanged(string propertyName = null) {
      base.OnPropertyChanged(propertyName);

      // Any other property name, including null, goes only to the base handler.
      if (propertyName == nameof(Label) || propertyName == nameof(Amount)) {
        UpdateLabel();
      }
    }

    private void UpdateLabel() {
      TextLabel.Text = Label;
      // A null or empty Label hides its label.
      TextLabel.IsVisible = !string.IsNullOrEmpty(Label);

      AmountLabel.Text = Amount;
      AmountLabel.IsVisible = !string.IsNullOrEmpty(Amount);
    }

    private void MainContainer_OnDown(object sender, DownUpEventArgs e) {
      BackgroundColor = CalbedexUtil.CalbedexGreenColor;
      TextLabel.TextColor = Color.White;
      AmountLabel.TextColor = Color.White;
    }

    private void MainContainer_OnUp(object sender, DownUpEventArgs e) {
      BackgroundColor = Color.White;
      TextLabel.TextColor = CalbedexUtil.CardSecondaryColor;
      AmountLabel.TextColor = CalbedexUtil.CardSecondaryColor;
      // Runs only on release, never on press; the command executes before the event fires.
      ButtonCommand?.Execute(this);
      ButtonClicked?.Invoke(this, EventArgs.Empty);
    }
  }
}
