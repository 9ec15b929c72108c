/*
 * Filters sign positions by free-text search over each sign's name and detail, always sorts by
 * modified date with the newest first, and builds a readable description of the active filter.
 * Each item is copied into a small FilterItem before the search text is checked against it.
 */
using Common.ViewModels;
using Common.Models;
using Common.Utilities;
using FM.Service;
using Xamarin.Forms;

namespace FMApp.Common.ViewModels
{
    public class SignFilter : IItemFilter<SignPosition>
    {
        public CalbedexFmObjectTypeEnum ObjectType { get; set; } = CalbedexFmObjectTypeEnum.Sign;
        public string SearchText { get; set; }

        public bool IncludeItem(SignPosition item)
        {
            return IncludeItem(new FilterItem(item));
        }

        private bool IncludeItem(FilterItem item)
        {
            return HasSearchString(item);
        }

        private bool HasSearchString(FilterItem item)
        {
            // A null or empty search matches every item; otherwise the test is done by
            // CalbedexUtil.ContainsWords on the title and the identification field.
            return string.IsNullOrEmpty(SearchText) || CalbedexUtil.ContainsWords(SearchText,
                item.Title, item.IdentificationField);
        }

        /// <summary>
        /// excludeFolder does not affect the result; only a non-empty search counts as filtering.
        /// </summary>
        public bool IsFiltering(bool excludeFolder = false)
        {
            return !string.IsNullOrEmpty(SearchText);
        }

        public SortType GetSortOrder()
        {
            return SortType.ModifiedDateDesc;
        }

        /// <summary>
        /// Only SearchText is copied; ObjectType falls back to its default of Sign.
        /// </summary>
        IItemFilter<SignPosition> IItemFilter<SignPosition>.Clone()
        {
            return new SignFilter()
            {
                SearchText = SearchText,
            };
        }

        public override string ToString()
        {
            var typeStr = ObjectTypeHelper.GetStringForType(ObjectType);
            // For a search of "exit", the description is the type string, a space, the translated
            // "containing", a space, and 'exit' in quotes.
            if (!string.IsNullOrEmpty(SearchText))
                typeStr += " " + L.T("containing") + " '" + SearchText + "'";

            return typeStr;
        }

        public bool ShowButton()
        {
            // The button is hidden while a search is active.
            if (!string.IsNullOrEmpty(SearchText))
                return false;

            return true;
        }

        private class FilterItem
        {
            public int ContractID;
            public int TypeID;
            public string Title;
            public string IdentificationField;
            public string ZoneName;
            public int? BuildingBaseID;

            /// <summary>
            /// Only TypeID, Title and IdentificationField are filled; the other fields keep their
            /// defaults.
            /// </summary>
            public FilterItem(SignPosition item)
            {
                TypeID = (int)item.ObjectType;
                Title = item.Name;
                IdentificationField = item.Detail;
            }
        }
    }
}
