/*
 * Makes a form row of a transparent button whose text is bound to Value; a press on the button or
 * a tap on the cell runs Clicked.
 */
using System;
using Xamarin.Forms;

namespace Common.Controls.Form.Entries
{
    /// <summary>A row that is one button: Value is its text, Clicked its action.</summary>
    public class ButtonFormEntry : FormEntry<string>
    {
        public Action Clicked { get; set; }
        public Color TextColor { get; set; } = Color.Default;

        protected override View CreateView()
        {
            // TextColor is read only here, when the view is built.
            var button = new Button { BindingContext = this, TextColor = TextColor, BackgroundColor = Color.Transparent };
            button.SetBinding(Button.TextProperty, nameof(Value));
            button.Clicked += (sender, e) => Clicked?.Invoke();
            Cell.Tapped += (sender, e) => Clicked?.Invoke();
            return new StackLayout { Padding = new Thickness(15, 0), Children = { button } };
        }
    }
}
