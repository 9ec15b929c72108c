/*
 * A white, padded two-column grid whose split depends on FMReportPage.IsNarrowDevice: equal halves
 * on narrow devices, otherwise 30% and 70%.
 */
using Xamarin.Forms;

namespace FMApp.Common.Views
{
    public class SingleColumnGrid : Grid
    {
        public SingleColumnGrid()
        {
            BackgroundColor = Color.White;
            Padding = 10;

            ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(FMReportPage.IsNarrowDevice ? .5 : .3, GridUnitType.Star) });
            ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(FMReportPage.IsNarrowDevice ? .5 : .7, GridUnitType.Star) });  // set default width
        }
    }
}
