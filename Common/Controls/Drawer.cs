using System.Windows.Input;
using Common.Utilities;
using Xamarin.Forms;

namespace Common.Controls
{
    /// <summary>
    /// The panel that slides up from the bottom of the AR view for a picked element: its name, and
    /// buttons to create a registration, open its files, peel it away, show its info or its asset.
    /// </summary>
    public class Drawer : ContentView
    {
        readonly Label title = new Label { FontAttributes = FontAttributes.Bold };
        readonly ActivityIndicator busy = new ActivityIndicator();
        readonly Button primary = new Button { Text = "Create".T() };
        readonly Button fileStore = new Button { Text = "Files".T() };
        readonly Button peel = new Button { Text = "Peel".T() };
        readonly Button info = new Button { Text = "Info".T() };
        readonly Button asset = new Button { Text = "Asset".T(), IsVisible = false };
        readonly StackLayout panel;

        public Drawer()
        {
            VerticalOptions = LayoutOptions.End;
            panel = new StackLayout
            {
                BackgroundColor = Color.White,
                Padding = new Thickness(10),
                Children =
                {
                    new StackLayout { Orientation = StackOrientation.Horizontal, Children = { busy, title } },
                    new StackLayout { Orientation = StackOrientation.Horizontal, Children = { primary, fileStore, peel, info, asset } }
                }
            };
            Content = panel;
        }

        public ICommand PrimaryButtonCommand { get => primary.Command; set => primary.Command = value; }
        public ICommand FileStoreButtonCommand { get => fileStore.Command; set => fileStore.Command = value; }
        public ICommand PeelButtonCommand { get => peel.Command; set => peel.Command = value; }
        public ICommand InfoButtonCommand { get => info.Command; set => info.Command = value; }
        public ICommand AssetButtonCommand { get => asset.Command; set => asset.Command = value; }
        public bool PrimaryButtonEnabled { get => primary.IsEnabled; set => primary.IsEnabled = value; }
        public bool AssetButtonVisible { get => asset.IsVisible; set => asset.IsVisible = value; }
        public string Title { get => title.Text; set => title.Text = value; }
        public bool ShowBusyTitle { get => busy.IsRunning; set => busy.IsVisible = busy.IsRunning = value; }

        /// <summary>Space below the buttons for the device's safe area.</summary>
        public double BottomPadding
        {
            get => panel.Padding.Bottom;
            set => panel.Padding = new Thickness(10, 10, 10, 10 + value);
        }

        /// <summary>The element is being looked up: a busy title and no actions yet.</summary>
        public void SetLoading()
        {
            Title = "";
            ShowBusyTitle = true;
            AssetButtonVisible = false;
            fileStore.IsEnabled = false;
        }

        /// <summary>The looked-up element: its name, and the files button when it has files.</summary>
        public void SetFromResult(string name, bool hasFiles)
        {
            Title = name;
            ShowBusyTitle = false;
            fileStore.IsEnabled = hasFiles;
        }

        public void Show(bool animate)
        {
            IsVisible = true;
            Slide(0, animate);
        }

        public void Hide(bool animate)
        {
            Slide(Height > 0 ? Height : 100000, animate);
            IsVisible = false;
        }

        void Slide(double y, bool animate)
        {
            if (animate)
            {
                this.TranslateTo(0, y, 250, Easing.CubicOut);
            }
            else
            {
                TranslationY = y;
            }
        }
    }
}
