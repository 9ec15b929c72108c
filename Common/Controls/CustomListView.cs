using System.Linq;
using Xamarin.Forms;

namespace Common.Controls
{
    public class CustomListView : ListView
    {
        /// <summary>Scrolls the row at this position of ItemsSource to the top; a row that does not exist is ignored.</summary>
        public void ScrollToRow(int row)
        {
            var item = ItemsSource?.Cast<object>().ElementAtOrDefault(row);
            if (row >= 0 && item != null)
                ScrollTo(item, ScrollToPosition.Start, false);
        }
    }

    /// <summary>A list row with a task's title and a detail line.</summary>
    public class TaskViewCell : TextCell
    {
        public TaskViewCell()
        {
            TextColor = Color.Black;
            DetailColor = Color.Gray;
        }
    }
}
