/*
 * Sets the localized title for the More page and nothing else.
 */
using Common.Utilities;
using Common.ViewModels;

namespace FMApp.Common.ViewModels
{
    class MoreViewModel : ViewModelBase
    {
        public MoreViewModel()
        {
            PageTitle = L.T("More");
        }
    }
}
