/*
 * Keeps a bounded, lock-guarded list of time-stamped page paths. Each path is built by walking
 * from the main page through the current tab, the top of each navigation stack and then the modal
 * pages. BreadcrumbsString joins the entries one per line.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xamarin.Forms;

namespace Common.Utilities
{
    /// <summary>
    /// Remembers the last pages the user was on, for error reports.
    /// </summary>
    public static class BreadcrumbUtilities
    {
        const int MaxEntries = 10;
        static readonly List<string> entries = new List<string>();

        /// <summary>
        /// Records the page path now shown (tab, then the navigation stack, then modal pages).
        /// </summary>
        public static void UpdateBreadcrumb()
        {
            // Untitled container pages (a NavigationPage or a MultiPage) are dropped. An untitled
            // ordinary page appears by its type name, for example "Tickets > AssetPage".
            var path = string.Join(" > ", Path(Application.Current?.MainPage)
                .Where(p => !string.IsNullOrEmpty(p.Title) || !(p is NavigationPage || p is MultiPage<Page>))
                .Select(p => string.IsNullOrEmpty(p.Title) ? p.GetType().Name : p.Title));
            lock (entries)
            {
                // Stored entries carry a time prefix, so EndsWith detects a repeat of the last
                // path and skips it. With no main page the path is empty, and it is added only
                // when the list is empty.
                if (entries.Count > 0 && entries[entries.Count - 1].EndsWith(path, StringComparison.Ordinal))
                    return;
                entries.Add(DateTime.Now.ToString("HH:mm:ss") + " " + path);
                if (entries.Count > MaxEntries)
                    entries.RemoveAt(0);
            }
        }

        public static string BreadcrumbsString
        {
            get { lock (entries) return string.Join("\n", entries); }
        }

        static IEnumerable<Page> Path(Page page)
        {
            if (page == null)
                yield break;
            yield return page;
            Page inner = null;
            if (page is NavigationPage nav)
                inner = nav.Navigation.NavigationStack.LastOrDefault(p => p != null);
            else if (page is MultiPage<Page> multi)
                inner = multi.CurrentPage;
            if (inner != null && inner != page)
                foreach (var p in Path(inner))
                    yield return p;
            // Modal pages are walked only from the main page, so they follow the whole main-page
            // path and are not visited again from inner pages.
            if (page == Application.Current?.MainPage)
                foreach (var modal in page.Navigation.ModalStack)
                    foreach (var p in Path(modal))
                        yield return p;
        }
    }
}
