/*
 * A white, padded grid with four columns: two auto-sized columns, each followed by a star column
 * with weight .5.
 */
using Xamarin.Forms;

namespace FMApp.Common.Views
{
    public class DoubleColumnGrid : Grid
    {
        public DoubleColumnGrid()
        {
            BackgroundColor = Color.White;
            Padding = 10;
                     
            // Columns 0 and 2 take their content's width, and columns 1 and 3 split the remaining
            // width equally.
            ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto});
            ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(.5, GridUnitType.Star) });  // set default width    
            ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto});
            ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(.5, GridUnitType.Star) });  // set default width    
        }  
    }
}
