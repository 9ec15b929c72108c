/*
 * Builds a full-screen black page that shows gallery images one at a time, with a close button, a
 * title, a position text and previous and next buttons. The index always points at the image on
 * screen. Every move goes through Show, which clamps the requested position and then refreshes the
 * image, the texts and the enabled state of both buttons. The Close button and the back button
 * only raise Closed, so whoever opened the page must remove it.
 */
using System;
using System.Collections.Generic;
using Common.Utilities;
using Xamarin.Forms;

namespace Common.Controls
{
    /// <summary>
    /// A fixed pair of an image URL and its caption.
    /// </summary>
    public class GalleryItem
    {
        public GalleryItem(string url, string title)
        {
            Url = url;
            Title = title;
        }

        public string Url { get; }

        public string Title { get; }
    }

    /// <summary>
    /// Shows images one at a time, starting at the one with the given URL, with buttons to the
    /// previous and next one. Close raises Closed; whoever opened the page closes it.
    /// </summary>
    public class GalleryPage : ContentPage
    {
        /// <summary>
        /// Never null; an empty list is allowed.
        /// </summary>
        readonly List<GalleryItem> items;
        readonly ContentView imageHolder = new ContentView { VerticalOptions = LayoutOptions.FillAndExpand };
        readonly Label titleLabel = new Label { TextColor = Color.White, HorizontalTextAlignment = TextAlignment.Center };
        readonly Label positionLabel = new Label { TextColor = Color.White, HorizontalOptions = LayoutOptions.CenterAndExpand, VerticalOptions = LayoutOptions.Center };
        readonly Button previousButton = new Button { Text = "<" };
        readonly Button nextButton = new Button { Text = ">" };
        /// <summary>
        /// Stays within the list when it has items; otherwise it remains 0.
        /// </summary>
        int index;

        public event EventHandler Closed;

        public GalleryPage(string startUrl, List<GalleryItem> items)
        {
            this.items = items ?? new List<GalleryItem>();
            // FindIndex gives -1 when no item has startUrl, and Math.Max turns that into 0, so the
            // first image is shown.
            index = Math.Max(0, this.items.FindIndex(i => i.Url == startUrl));
            BackgroundColor = Color.Black;
            var closeButton = new Button { Text = L.T("Close"), HorizontalOptions = LayoutOptions.End };
            closeButton.Clicked += (sender, e) => Closed?.Invoke(this, EventArgs.Empty);
            // Show clamps the position, so a move past either end stays on the last valid image.
            previousButton.Clicked += (sender, e) => Show(index - 1);
            nextButton.Clicked += (sender, e) => Show(index + 1);
            Content = new StackLayout
            {
                Padding = new Thickness(10),
                Children =
                {
                    closeButton,
                    imageHolder,
                    titleLabel,
                    new StackLayout { Orientation = StackOrientation.Horizontal, Children = { previousButton, positionLabel, nextButton } }
                }
            };
            // Shows the starting image; with an empty list Show returns at once, leaving the image
            // area and labels blank.
            Show(index);
        }

        protected override bool OnBackButtonPressed()
        {
            // The handlers are copied once, so the check and the call use the same delegate list.
            // A true return marks the back press as handled only when someone listens for Closed;
            // otherwise the page's default handling applies.
            var closed = Closed;
            closed?.Invoke(this, EventArgs.Empty);
            return closed != null || base.OnBackButtonPressed();
        }

        void Show(int position)
        {
            if (items.Count == 0)
                return;
            // Clamps the position to the list, e.g. with 5 items a request for 7 shows index 4 and
            // a request for -1 shows index 0.
            index = Math.Max(0, Math.Min(items.Count - 1, position));
            var item = items[index];
            // A new image view is made for every move.
            imageHolder.Content = new CachedImage(item.Url, true) { Aspect = Aspect.AspectFit };
            titleLabel.Text = item.Title;
            // With index 2 of 5 the text reads "3 / 5".
            positionLabel.Text = $"{index + 1} / {items.Count}";
            previousButton.IsEnabled = index > 0;
            nextButton.IsEnabled = index < items.Count - 1;
        }
    }
}
