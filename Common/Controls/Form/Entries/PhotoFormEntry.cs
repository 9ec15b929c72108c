/*
 * Shows how many photos the bound list holds and, on a cell tap, offers an action sheet to take a
 * photo, run an extra item or remove the last photo. A taken photo is added to the same list, and
 * the count label refreshes through CountText whenever the value changes or the observable
 * collection present at construction changes. The form's page hosts both the action sheet and the
 * modal camera page.
 */
using System.Collections;
using System.Collections.Specialized;
using System.Linq;
using Common.Extensions;
using Xamarin.Forms;

namespace Common.Controls.Form.Entries
{
    /// <summary>
    /// The photos of a form: the property is a collection of PhotoFile. A tap offers "Take photo"
    /// (a camera page whose photo is added to the collection), the extra items, and removing the
    /// last photo.
    /// </summary>
    public class PhotoFormEntry : FormEntry
    {
        readonly Page page;
        readonly ActionSheetItem[] extraItems;

        public PhotoFormEntry(Page page, object source, string propertyName, ActionSheetItem[] extraItems = null)
            : base(source, propertyName)
        {
            this.page = page;
            this.extraItems = extraItems ?? new ActionSheetItem[0];
            Label = T("Photos");
            if (Photos is INotifyCollectionChanged collection)
                collection.CollectionChanged += (sender, e) => OnPropertyChanged(nameof(CountText));
        }

        /// <summary>
        /// Null when the raw value is missing or not an IList; the members below treat that as zero
        /// photos.
        /// </summary>
        IList Photos => RawValue as IList;

        public string CountText => string.Format(T("{0} photos"), Photos?.Count ?? 0);

        public override bool IsEmpty => (Photos?.Count ?? 0) == 0;

        protected override void OnValueChanged()
        {
            base.OnValueChanged();
            OnPropertyChanged(nameof(CountText));
        }

        protected override View CreateView()
        {
            var count = new Label { BindingContext = this, TextColor = Color.Gray, HorizontalTextAlignment = TextAlignment.End };
            count.SetBinding(Xamarin.Forms.Label.TextProperty, nameof(CountText));
            Cell.Tapped += (sender, e) => ShowChoices();
            return Row(count);
        }

        async void ShowChoices()
        {
            var take = T("Take photo");
            var remove = T("Remove last photo");
            var choices = new[] { take }.Concat(extraItems.Select(i => i.Text));
            // Removal is offered only while there is a photo, so RemoveAt never sees an empty
            // list.
            if (!IsEmpty)
                choices = choices.Concat(new[] { remove });
            var answer = await page.DisplayActionSheet(Label, T("Cancel"), null, choices.ToArray());
            // Answers are matched by text in this order, so an extra item labelled like "Take
            // photo" never runs; Cancel matches no extra item unless one has the same text.
            if (answer == take)
                await page.Navigation.PushModalAsyncFixed(new NavigationPage(CreateCameraPage()));
            else if (answer == remove)
                Photos.RemoveAt(Photos.Count - 1);
            else
                extraItems.FirstOrDefault(i => i.Text == answer)?.Action?.Invoke();
        }

        ContentPage CreateCameraPage()
        {
            var camera = new CameraPreview { VerticalOptions = LayoutOptions.FillAndExpand };
            var shutter = new Button { Text = T("Take photo") };
            // The camera page sits inside a NavigationPage so its Cancel toolbar item has a bar to
            // appear in.
            var cameraPage = new ContentPage
            {
                Title = Label,
                Content = new StackLayout { Children = { camera, shutter } }
            };
            cameraPage.ToolbarItems.Add(new ToolbarItem(T("Cancel"), null, () => page.Navigation.PopModalAsyncFixed()));
            shutter.Clicked += (sender, e) => camera.TakePhoto();
            // The save may be reported off the UI thread, so the list change and the pop run on
            // the main thread; a null photo still closes the page.
            camera.PhotoSaved += (sender, photo) => Device.BeginInvokeOnMainThread(async () =>
            {
                if (photo != null)
                    Photos?.Add(photo);
                await page.Navigation.PopModalAsyncFixed();
            });
            return cameraPage;
        }
    }
}
