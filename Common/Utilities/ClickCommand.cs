using System;
using Xamarin.Forms;

namespace Common.Utilities
{
    /// <summary>
    /// The command of a tap on a button, toolbar item or cell.
    /// </summary>
    public class ClickCommand : Command
    {
        public ClickCommand(Action execute) : base(execute) { }

        public ClickCommand(Action<object> execute) : base(execute) { }
    }
}
