/*
 * Edits the search text of a SignFilter in place. SearchText reads and writes the instance passed
 * to the constructor, or a new filter when that is null, so the caller's object sees every change.
 * Clear sets the text to null.
 */
using System;
using Common.ViewModels;
using Common.Utilities;

namespace FMApp.Common.ViewModels
{
    public class SignFilterMainViewModel : ViewModelBase
    {
				private SignFilter _SignFilter;
				public SignFilter SignFilter
				{
						get => _SignFilter;
						private set
						{
								if (Equals(_SignFilter, value))
										return;

								_SignFilter = value;

								// SearchText comes from the filter, so replacing the filter also
								// notifies it.
								OnPropertyChanged(nameof(SearchText));
								OnPropertyChanged(nameof(SignFilter));
						}
				}

				public string SearchText
				{
						get => SignFilter.SearchText;
						set
						{
								// Ordinal comparison; two nulls count as equal, so clearing twice
								// raises no second notice.
								if (string.Equals(SearchText, value, StringComparison.Ordinal))
										return;

								SignFilter.SearchText = value;
								OnPropertyChanged(nameof(SearchText));
						}
				}

				public SignFilterMainViewModel(SignFilter signFilter)
				{
						PageTitle = L.T("Filter");
						SignFilter = signFilter ?? new SignFilter();
        }

        public void Clear()
        {
						SearchText = null;
        }
    }
}
