using Xamarin.Forms;

namespace Common.Extensions
{
    public static class LayoutExtensions
    {
        /// <summary>Adds the view to the grid at row and column, spanning rowSpan rows and columnSpan columns.</summary>
        public static void AddChild(this Grid grid, View view, int row, int column, int rowSpan = 1, int columnSpan = 1)
        {
            Grid.SetRow(view, row);
            Grid.SetColumn(view, column);
            Grid.SetRowSpan(view, rowSpan);
            Grid.SetColumnSpan(view, columnSpan);
            grid.Children.Add(view);
        }

        public static Thickness Add(this Thickness thickness, Thickness other)
        {
            return new Thickness(thickness.Left + other.Left, thickness.Top + other.Top, thickness.Right + other.Right, thickness.Bottom + other.Bottom);
        }
    }
}
