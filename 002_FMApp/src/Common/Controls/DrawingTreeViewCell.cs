/*
 * Declares a view cell that adds a bindable string Detail beside the base cell content, plus a
 * public NativeCell field that the shown code never reads.
 */
using System;

using Xamarin.Forms;

namespace FMApp.Common.Controls {
  public class DrawingTreeViewCell : ViewCell {
    public static readonly BindableProperty DetailProperty = BindableProperty.Create(
      nameof(Detail),
      typeof(string),
      typeof(DrawingTreeViewCell));

    public object NativeCell;

    public string Detail {
      get { return (string)GetValue(DetailProperty); }
      set {
        // The comparison is ordinal, so a change in letter case counts as a new value; an
        // identical string returns early without setting the value or raising a notification.
        if (string.Equals(Detail, value, StringComparison.Ordinal)) {
          return;
        }

        SetValue(DetailProperty, value);
        OnPropertyChanged(nameof(Detail));
      }
    }

    public DrawingTreeViewCell() {

    }
  }
}
