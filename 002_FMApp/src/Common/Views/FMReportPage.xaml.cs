/*
 * Turns a view model's report into a scrolling stack of card frames and keeps the toolbar and
 * navigation in step with that view model. The constructor subscribes to the view model's events.
 * When ReportReady fires, the incoming ViewReport is converted into an FMReport made of group
 * items, and SetupUI turns each group into a card by its type: header columns become key/value
 * grids, body entries become header cards with a thumbnail gallery, and a placement becomes
 * tappable 2D or 2D/3D image tiles. The converted report is kept in CachedReport so a change of
 * orientation can rebuild every card. Each rebuild also rebuilds the toolbar from ShowEdit and
 * IsContactIncluded. Drawing selection data is loaded by GetBimSelection into bimSelection, which
 * later placement taps read to open a drawing page.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xamarin.Forms;
using Common.Utilities;
using Xamarin.Forms.Xaml;
using System.Windows.Input;
using Common.Extensions;
using FM.Service;
using FM.Common.Caching;
using MR.Gestures;
using Grid = Xamarin.Forms.Grid;
using Label = Xamarin.Forms.Label;
using StackLayout = Xamarin.Forms.StackLayout;
using Common.Controls;
using FMApp.Common.ViewModels;
using FMApp.Models;
using FMApp.Common.Controls;
using FMApp.DependencyServices;
using Rg.Plugins.Popup.Pages;
using Calbedex.Shared.Geometry2D;
using Calbedex.Shared.Geometry3D;
using FMApp.Common.Views;
using Common.ViewModels;
using FM.Common.Views;
using FM.Common.Models;
using FM.Common.ViewModels;
using Common.DependencyServices;
using Common.Models;
using Common.Views;

namespace FMApp.Common.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class FMReportPage : ContentPage, global::Common.Controls.IPoppingPage
    {
        /// <summary>
        /// Supplies the report, the toolbar commands and the action names. The constructor
        /// subscribes to its events, and each rebuild reads ShowEdit, IsContactIncluded and Actions
        /// from it.
        /// </summary>
        public FMReportViewModelBase ViewModel;
        /// <summary>
        /// Last report converted by ViewModel_ReportReady. OnSizeAllocated hands it back to
        /// SetupUI, so a rotation rebuilds the cards without asking the view model again. It stays
        /// null until the first ReportReady.
        /// </summary>
        private FMReport CachedReport;
        /// <summary>
        /// Orientation recorded by the most recent SetupUI. It stays Undefined until the first
        /// build, which keeps OnSizeAllocated from rebuilding before any report exists.
        /// </summary>
        private ScreenOrientation CurrentScreenOrientation = ScreenOrientation.Undefined;
        /// <summary>
        /// The toolbar items are created once in the constructor and then added to or removed from
        /// ToolbarItems. Because the same instances are reused, the Contains checks in
        /// ViewModel_ContactIncludedChanged find them.
        /// </summary>
        public ToolbarItem DownloadButton;
        public ToolbarItem ContactButton;
        public ToolbarItem EditButton;
        /// <summary>
        /// Built by GetBimSelection from cached building and floor data plus the drawing info.
        /// Placement taps copy their position into it and open the drawing page. While it is null,
        /// a tap only starts loading it.
        /// </summary>
        BimSelection bimSelection;
        /// <summary>
        /// Set while a drawing info request is pending so GetBimSelection does not start a second
        /// one. Both the error callback and the success callback clear it, so a later call can
        /// request again.
        /// </summary>
        bool GetBimSelectionCalled = false;

        /// <summary>
        /// A phone always counts as narrow. On iOS, a device of any other idiom also counts as
        /// narrow when the width reported by AppUtils is 375 or less. The value is recomputed on
        /// every read and decides single or double column layout, grid column ratios and the extra
        /// line breaks in ReformatLongStrings.
        /// </summary>
        public static bool IsNarrowDevice
        {
            get
            {
                if (Device.Idiom == TargetIdiom.Phone)
                    return true;
                if (Device.RuntimePlatform == Device.iOS && global::Common.DependencyServices.DependencyServiceFactory.AppUtils.GetDeviceDimensions().Width <= 375)
                    return true;

                return false;
            }
        }

        public FMReportPage(FMReportViewModelBase viewModel)
        {
            // Tells AppRater that a report was opened before any setup work runs.
            CalbedexUtil.AppRater.ReportOpened();
            ViewModel = viewModel;
            // BindingContext is set before InitializeComponent, so the XAML bindings resolve
            // against the view model as soon as the page is built.
            BindingContext = ViewModel;
            this.SetViewModel(ViewModel);
            InitializeComponent();
            // The handlers are attached before the Update(true) call below, so a ReportReady or
            // ContactIncludedChanged raised during that update still reaches this page.
            ViewModel.ReportReady += ViewModel_ReportReady;
            ViewModel.ReplyClicked += ViewModel_ReplyClicked;
            ViewModel.ContactIncludedChanged += ViewModel_ContactIncludedChanged;
            ViewModel.NavigateToPageRequested += ViewModel_NavigateToPageRequested;
            ViewModel.NavigateToPopupRequested += ViewModel_NavigateToPopupRequested;
            ViewModel.NavigateToPageModalRequested += ViewModel_NavigateToPageModalRequested;
            ViewModel.PopPageRequested += ViewModel_PopPage;
            ViewModel.PopPopupPageRequested += ViewModel_PopPopupPage;

            // Update runs before the toolbar items exist. ResetToolbar is called here, and again
            // in every rebuild, so the Edit and Contact items are added in either order.
            ViewModel.Update(true);
            DownloadButton = new ToolbarItem()
            {
                Text = L.T("Download"),
                Icon = "Download.png",
                Order = ToolbarItemOrder.Primary,
                Priority = 2,
                Command = ViewModel.DownloadCommand
            };
            // Contact and Edit both have Priority 1, so their relative order in the toolbar comes
            // from the order in which ResetToolbar adds them: Edit first, then Contact.
            ContactButton = new ToolbarItem()
            {
                Text = L.T("Contact"),
                Icon = "Phone.png",
                Order = ToolbarItemOrder.Primary,
                Priority = 1,
                Command = ViewModel.ContactCommand
            };
            EditButton = new ToolbarItem
            {
                Text = L.T("Edit"),
                Icon = "PencilWhite.png",
                Order = ToolbarItemOrder.Primary,
                Priority = 1,
                Command = ViewModel.EditCommand
            };
            ResetToolbar();
        }

        /// <summary>
        /// This handler and the four that follow pass the view model's navigation requests to this
        /// page's Navigation through the Fixed extension methods, always with animation on.
        /// </summary>
        private void ViewModel_PopPopupPage(object sender, EventArgs e)
        {
            this.Navigation.PopPopupAsyncFixed(true);
        }

        private void ViewModel_NavigateToPopupRequested(object sender, PopupPage page)
        {
            this.Navigation.PushPopupAsyncFixed(page, true);
        }

        private void ViewModel_PopPage(object sender, EventArgs e)
        {
            this.Navigation.PopAsyncFixed(true);
        }

        private void ViewModel_NavigateToPageRequested(object sender, Page page)
        {
            Navigation.PushAsyncFixed(page, true);
        }

        private void ViewModel_NavigateToPageModalRequested(object sender, Page page)
        {
            this.Navigation.PushModalAsyncFixed(page, true);
        }

        /// <summary>
        /// Detaches the report, reply, contact and page-navigation handlers from the view model, so
        /// the view model no longer calls into this page for those events.
        /// </summary>
        public void DisposePage()
        {
            ViewModel.ReportReady -= ViewModel_ReportReady;
            ViewModel.ReplyClicked -= ViewModel_ReplyClicked;
            ViewModel.ContactIncludedChanged -= ViewModel_ContactIncludedChanged;
            ViewModel.NavigateToPageRequested -= ViewModel_NavigateToPageRequested;
        }

        /// <summary>
        /// Rebuilds only when the orientation flips after a first build. Example: width 800 and
        /// height 400 give Landscape, and if the last build recorded Portrait, SetupUI runs again
        /// with CachedReport. Equal width and height count as Portrait. Repeated size changes
        /// within the same orientation do nothing.
        /// </summary>
        protected override void OnSizeAllocated(double width, double height)
        {
            base.OnSizeAllocated(width, height);
            ScreenOrientation newOrientation = width > height ? ScreenOrientation.Landscape : ScreenOrientation.Portrait;
            if (CurrentScreenOrientation != ScreenOrientation.Undefined && CurrentScreenOrientation != newOrientation)
            {
                SetupUI(CachedReport);
            }
        }

        /// <summary>
        /// The base version throws, so a page whose view model raises ReplyClicked needs a subclass
        /// that overrides this handler.
        /// </summary>
        public virtual async void ViewModel_ReplyClicked(object sender, EventArgs e)
        {
            throw new Exception("Should be overridden!");
        }

        /// <summary>
        /// Names that are not in ViewModel.Actions are ignored, so callers can pass any string. The
        /// AppRater action count goes up only after PerformAction has finished.
        /// </summary>
        protected async void Action(string viewModelAction)
        {
            if (!ViewModel.Actions.Contains(viewModelAction))
                return;

            await ViewModel.PerformAction(this, viewModelAction);

            CalbedexUtil.AppRater.ReportActionTaken();
        }

        /// <summary>
        /// The toolbar change runs on the main thread. The Contains checks make each branch act
        /// only when the state differs, so repeated events with the same flag never add a second
        /// Contact item or remove one that is absent.
        /// </summary>
        private void ViewModel_ContactIncludedChanged(object sender, EventArgs eventArgs)
        {
            Device.BeginInvokeOnMainThread(() =>
            {
                if (ViewModel.IsContactIncluded && !ToolbarItems.Contains(ContactButton))
                {
                    ToolbarItems.Add(ContactButton);
                }
                else if (!ViewModel.IsContactIncluded && ToolbarItems.Contains(ContactButton))
                {
                    ToolbarItems.Remove(ContactButton);
                }
            });
        }

        /// <summary>
        /// The report is converted and cached on the thread that raised the event. SetupUI then
        /// queues the UI work, and a later rotation reuses the same FMReport.
        /// </summary>
        private void ViewModel_ReportReady(object sender, ViewReport report)
        {
            CachedReport = ViewReportToReport(report);
            SetupUI(CachedReport);
        }

        /// <summary>
        /// All UI work is queued to the main thread. The orientation recorded here is what
        /// OnSizeAllocated compares against. Reset removes the earlier cards and rebuilds the
        /// toolbar, so every call redraws the whole report from scratch.
        /// </summary>
        private void SetupUI(FMReport report)
        {
            Device.BeginInvokeOnMainThread(() =>
            {
                CurrentScreenOrientation = this.Width > this.Height ? ScreenOrientation.Landscape : ScreenOrientation.Portrait;
                Reset();
                AddTitleEntry(report.Title, report.Number, report.Color);
                // Groups render in list order. ViewReportToReport puts the header columns first,
                // then one placement card if the report has a placement, then the body entries.
                // Group types that match no branch are skipped.
                foreach (var reportGroup in report.Groups)
                {
                    if (reportGroup is FMReportColumn)
                    {
                        // Narrow devices merge both halves of a column into one key/value list.
                        // Wider devices show ColumnA and ColumnB side by side.
                        if (IsNarrowDevice)
                            AddSingleColumn(reportGroup as FMReportColumn);
                        else
                            AddDoubleColumn(reportGroup as FMReportColumn);
                    }
                    else if (reportGroup is FMReportEntry)
                    {
                        AddEntry(reportGroup as FMReportEntry);
                    }
                    else if (reportGroup is FMReportLocation2D)
                    {
                        // The cast's static type picks the AddPlacementImages overload: the 2D
                        // location overload here, the 2D/3D overload below.
                        AddPlacementImages(reportGroup as FMReportLocation2D);

                    }
                    else if (reportGroup is FMReportPlacement2D3D)
                    {
                        AddPlacementImages(reportGroup as FMReportPlacement2D3D);
                    }
                }

                // The footer card is added after all groups, and only when the report has
                // non-empty footer text.
                if (!string.IsNullOrEmpty(report.FooterText))
                {
                    AddFooterText(report.FooterText);
                }

                // Adds 80 units of bottom padding to the scroll view whenever the view model
                // exposes at least one action.
                if(ViewModel.Actions.Length > 0)
                {
                    ReportScrollView.Padding = new Thickness(0,0,0,80);
                }
            });
        }

        /// <summary>
        /// Maps the service report into page groups. Every header becomes a two-column
        /// FMReportColumn. The placement, when present, becomes either a 2D location or a 2D/3D
        /// placement. Every body part becomes an FMReportEntry together with its attachments.
        /// </summary>
        public FMReport ViewReportToReport(ViewReport report)
        {
            var fmReport = new FMReport()
            {
                Number = report.IdentificationField,
                Title = report.TitleField,
                Groups = new List<IFMReportGroupItem>()
            };
            foreach (var header in report.Headers)
            {
                FMReportColumn fmColumn = new FMReportColumn()
                {
                    Title = header.Title,
                    Formatting = global::Common.Models.RowFormatting.TwoColumns,
                    ColumnA = header.ReportColumnA.Select(x => new FMReportLine(x)).ToList(),
                    ColumnB = header.ReportColumnB.Select(x => new FMReportLine(x)).ToList()
                };
                // The meter data header is recognised by its title, either the localised "Meter
                // data" or the literal "Målerdata". Only for that header, and only when the user
                // setting AllowAddReading is on, an "Add reading" action line is attached.
                if (header.Title == L.T("Meter data") || header.Title == "Målerdata")
                {
                    if (UserCache.Instance.Settings.AllowAddReading)
                    {
                        // A Label line with IsCreate set is drawn by AddActionRow as a green row
                        // with a plus icon. Tapping it passes this line to ViewModel.LineTapped.
                        FMReportLine addButton = new FMReportLine()
                        {
                            LineType = ReportLineTypeEnum.Label,
                            Value = L.T("Add reading"),
                            IsCreate = true
                        };
                        fmColumn.ActionList.Add(addButton);
                        
                    }
                }
                fmReport.Groups.Add(fmColumn);
            }
            if (report.Placement != null)
            {
                // A null or empty 3D image URL selects the 2D location, which carries only near
                // and far images, IDs, map position and access. Any other value selects the 2D/3D
                // placement, which adds world position, click and camera directions, field of view
                // and element ID.
                if (string.IsNullOrEmpty(report.Placement.Image3DUrl))
                {
                    fmReport.Groups.Add(new FMReportLocation2D()
                    {
                        ImageNearURL = report.Placement.Image2DNearUrl,
                        ImageFarURL = report.Placement.Image2DFarUrl,
                        BuildingMasterID = report.Placement.BuildingMasterID,
                        DrawingMasterID = report.Placement.DrawingMasterID,
                        FloorMasterID = report.Placement.FloorMasterID,
                        MapPositionX = report.Placement.MapPositionX,
                        MapPositionY = report.Placement.MapPositionY,
                        HasAccess = report.Placement.HasAccess
                    });
                }
                else
                {
                    fmReport.Groups.Add(new FMReportPlacement2D3D()
                    {
                        DrawingMasterID = report.Placement.DrawingMasterID,
                        BuildingMasterID = report.Placement.BuildingMasterID,
                        FloorMasterID = report.Placement.FloorMasterID,
                        Image2DNearUrl = report.Placement.Image2DNearUrl,
                        Image2DFarUrl = report.Placement.Image2DFarUrl,
                        MapPositionX = report.Placement.MapPositionX,
                        MapPositionY = report.Placement.MapPositionY,
                        Image3DUrl = report.Placement.Image3DUrl,
                        WorldPositionX = report.Placement.WorldPositionX,
                        WorldPositionY = report.Placement.WorldPositionY,
                        WorldPositionZ = report.Placement.WorldPositionZ,
                        ClickDirectionX = report.Placement.ClickDirectionX,
                        ClickDirectionY = report.Placement.ClickDirectionY,
                        ClickDirectionZ = report.Placement.ClickDirectionZ,
                        CameraDirectionX = report.Placement.CameraDirectionX,
                        CameraDirectionY = report.Placement.CameraDirectionY,
                        CameraDirectionZ = report.Placement.CameraDirectionZ,
                        YFov = report.Placement.YFov,
                        ElementID = report.Placement.ElementID,
                        HasAccess = report.Placement.HasAccess
                    });
                }
            }
            foreach (var body in report.BodyParts)
            {

                // With a date string, Header1 is the date and Header2 the entry title. Without
                // one, Header1 is the title and Header2 is empty. Example: date "" and title
                // "Note" give Header1 "Note" and Header2 "", so AddEntry shows a single title
                // instead of the two-line header.
                FMReportEntry fmReportEntry = new FMReportEntry()
                {
                    Formatting = global::Common.Models.RowFormatting.TwoColumns,
                    Header1 = string.IsNullOrEmpty(body.EntryDateString) ? body.EntryTitle : body.EntryDateString,
                    Header2 = string.IsNullOrEmpty(body.EntryDateString) ? "" : body.EntryTitle,
                    Lines = body.ReportLines?.Select(x => new FMReportLine(x)).ToList()
                };
                // Attachments is left unset when the body's list is null or empty. AddEntry tests
                // it with ?.Count before building a gallery.
                if (body.Attachments?.Any() == true)
                {
                    fmReportEntry.Attachments = body.Attachments.Select(x => new FMReportAttachment()
                    {
                        Title = x.RemoteFileName,
                        FileURL = x.RemoteFileUrl,
                        ThumbnailURL = GetThumbnailURL(x),
                        FileExtension = x.FileExtension
                    }).ToList();
                }
                fmReport.Groups.Add(fmReportEntry);
            }

            return fmReport;
        }

        /// <summary>
        /// Falls back to the full file URL when no thumbnail URL is given, so every attachment tile
        /// has an image source.
        /// </summary>
        private string GetThumbnailURL(ViewCommentAttachmentBase attachment)
        {
            return string.IsNullOrEmpty(attachment.ThumbnailUrl) ? attachment.RemoteFileUrl : attachment.ThumbnailUrl;
        }

        /// <summary>
        /// Called at the start of each SetupUI. It removes every card from the report stack and
        /// then rebuilds the toolbar.
        /// </summary>
        private void Reset()
        {
            ReportStackLayout.Children.Clear();
            ResetToolbar();
        }

        /// <summary>
        /// Clears every toolbar item, including any added elsewhere. It then adds Edit before
        /// Contact when their flags are set, so the result depends only on the current view model
        /// state.
        /// </summary>
        protected void ResetToolbar()
        {
            ToolbarItems.Clear();
            if (ViewModel.ShowEdit)
            {
                ToolbarItems.Add(EditButton);
            }
            if (ViewModel.IsContactIncluded)
            {
                ToolbarItems.Add(ContactButton);
            }
        }

        public override string ToString()
        {
            return $"{base.ToString()} {this.ViewModel}";
        }

        /// <summary>
        /// Only an exact empty title skips the card. Any other title, null included, builds the
        /// number/title card.
        /// </summary>
        private void AddTitleEntry(string title, string number, uint? color = null)
        {
            if (title == "")
                return;

            // With a color, the number and title shift one column right so the dot can take column
            // 0: number in column 1 and title in column 2. Without a color they sit in columns 0
            // and 1. The third column definition is added only in the color case.
            var colorOffset = color == null ? 0 : 1;
            Grid grid = new Grid()
            {
                BackgroundColor = Color.White,
                Padding = 10
            };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            grid.Children.Add(new Label { Text = number, VerticalTextAlignment = TextAlignment.Center, FontSize = Device.GetNamedSize(NamedSize.Large, typeof(Label))}, 0 + colorOffset, 0);
            grid.Children.Add(new Label { Text = title, VerticalTextAlignment = TextAlignment.Center}, 1 + colorOffset, 0);

            if (color != null)
            {
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                grid.Children.Add(new Frame()
                {
                    BackgroundColor = Color.FromUint((uint)(color | 0xff000000)),
                    HeightRequest = 10,
                    WidthRequest = 10,
                    VerticalOptions = LayoutOptions.Center,
                    HorizontalOptions = LayoutOptions.Center,
                    CornerRadius = 5,
                    HasShadow = false,
                    Padding = 0
                }, 0, 0);
            }

            ReportStackLayout.Children.Add(new CardFrame(grid));
        }

        /// <summary>
        /// Builds one card per entry: a header area, a key/value grid of the entry's lines, and a
        /// two-wide thumbnail gallery when the entry has attachments.
        /// </summary>
        private void AddEntry(FMReportEntry entry)
        {
            StackLayout stackLayout = new StackLayout()
            {
                BackgroundColor = Color.White,
                Padding = new Thickness(10)
            };
            var hasTitle = false;

            // The two-line header is used only when both headers are non-empty: Header2 above
            // Header1, then a thin spacer. Otherwise Header1 goes through GetTitle, and hasTitle
            // records that for the iOS margin further down.
            if (!string.IsNullOrEmpty(entry.Header1) && !string.IsNullOrEmpty(entry.Header2))
            {
                StackLayout titleStackLayout = new StackLayout()
                {
                    BackgroundColor = Color.White,
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    Orientation = StackOrientation.Vertical,
                    Spacing = 2
                };
                titleStackLayout.Children.Add(new Label()
                {
                    Text = entry.Header2,
                    TextColor = global::Common.Utilities.CalbedexUtil.CardTitleColor,
                    FontSize = global::Common.Utilities.CalbedexUtil.CardTitleSize,
                    HorizontalOptions = LayoutOptions.FillAndExpand
                });
                titleStackLayout.Children.Add(new Label()
                {
                    Text = entry.Header1,
                    TextColor = global::Common.Utilities.CalbedexUtil.CardSecondaryColor,
                    FontSize = global::Common.Utilities.CalbedexUtil.CardSecondarySize,
                    HorizontalOptions = LayoutOptions.FillAndExpand
                });

                stackLayout.Children.Add(titleStackLayout);

                var line = new BoxView()
                {
                    Margin = new Thickness(0, 5),
                    BackgroundColor = Color.White,
                    HeightRequest = 0.5,
                    VerticalOptions = LayoutOptions.Center
                };
                stackLayout.Children.Add(line);
            }
            else
            {
                hasTitle = true;
                stackLayout.Children.Add(GetTitle(entry.Header1));
            }


            var grid = new Grid();
            // Narrow devices split the line grid 50/50 between key and value, other devices 30/70.
            // When the resolved formatting is TwoColumns, AddRows overwrites both widths with
            // equal half stars.
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength((IsNarrowDevice ? 0.5 : 0.3), GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength((IsNarrowDevice ? 0.5 : 0.7), GridUnitType.Star) });

            AddRows(grid, entry.Lines, 0, GetFormatting(entry));

            stackLayout.Children.Add(grid);

            // The gallery is two tiles wide. Each new row's height is the device width divided by
            // that count, so tiles come out roughly square.
            const int GalleryColumnCount = 2;
            if (entry.Attachments?.Count > 0)
            {
                var galleryGrid = new Grid();
                for (int i = 0; i < GalleryColumnCount; i++)
                {
                    galleryGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                }

                int col = 0, row = 0;
                foreach (var att in entry.Attachments)
                {
                    if (UserData.CustomerID == "dev")
                    {
                        att.FileURL = att.FileURL.Replace("localhost:51856", "192.168.1.126:45455");
                        att.ThumbnailURL = att.ThumbnailURL.Replace("localhost:51856", "192.168.1.126:45455");
                    }
                    // A row definition is added only when a pair starts. Example: a device width
                    // of 375 gives rows 187.5 high.
                    if (col == 0)
                        galleryGrid.RowDefinitions.Add(new RowDefinition { Height = DependencyServiceFactory.AppUtils.GetDeviceDimensions().Width / GalleryColumnCount });

                    // The whole attachment list goes with each tile so an image tap can open a
                    // gallery of every attachment of the same file type.
                    var gridWithImage = GetImage(att, entry.Attachments);
                    galleryGrid.Children.Add(gridWithImage, col, row);

                    // Tiles fill left to right and wrap after two. Three attachments land at
                    // (column 0, row 0), (1, 0) and (0, 1).
                    col++;
                    if (col == GalleryColumnCount)
                    {
                        col = 0;
                        row++;
                    }
                }
                stackLayout.Children.Add(galleryGrid);
            }

            var report = new CardFrame(stackLayout);
            // On iOS, cards whose header came from GetTitle get a top margin of 50 and sides of
            // -2. This pairs with the negative top margin that GetTitle gives titles on iOS.
            if (Device.RuntimePlatform == Device.iOS && hasTitle)
            {
                report.Margin = new Thickness(-2, 50, -2, 0);
            }
            ReportStackLayout.Children.Add(report);
        }

        /// <summary>
        /// Auto becomes TwoColumns on narrow devices and SingleColumn otherwise. Explicit
        /// formatting values pass through unchanged.
        /// </summary>
        private RowFormatting GetFormatting(FMReportEntry entry)
        {
            var formatting = entry.Formatting;
            if (formatting == RowFormatting.Auto)
                formatting = IsNarrowDevice ? RowFormatting.TwoColumns : RowFormatting.SingleColumn;
            return formatting;
        }

        /// <summary>
        /// Shows the footer as small grey centred text in its own card at the end of the report.
        /// </summary>
        private void AddFooterText(string text)
        {
            StackLayout stackLayout = new StackLayout()
            {
                Padding = new Thickness(10)
            };
            Label label = new Label()
            {
                Text = text,
                VerticalTextAlignment = TextAlignment.Center,
                TextColor = Color.Gray,
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label))
            };
            stackLayout.Children.Add(label);

            ReportStackLayout.Children.Add(new CardFrame(stackLayout));
        }

        /// <summary>
        /// Shows the far image on the left and the near image on the right in a single row. With
        /// access, the grid also gets press feedback and a tap that opens either a drawing page or
        /// a map location page.
        /// </summary>
        private void AddPlacementImages(FMReportLocation2D placement)
        {
            StackLayout stackLayout = new StackLayout()
            {
                BackgroundColor = Color.White,
                Padding = -5
            };

            // Half the device width, the width of one of the two star columns on a full-width
            // card. It is used as the row height, so each image is about square.
            double width = DependencyServiceFactory.AppUtils.GetDeviceDimensions().Width * 0.5;

            var grid = new MR.Gestures.Grid()
            {
                BackgroundColor = new Color(.8),
                ColumnSpacing = 1,
                RowSpacing = 1,
                AutomationId = "PlacementImages"
            };

            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(.5, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(.5, GridUnitType.Star) });
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(width) });
            grid.Children.Add(GetPlacementImage(placement.ImageFarURL, Aspect.AspectFill), 0, 0);
            grid.Children.Add(GetPlacementImage(placement.ImageNearURL, Aspect.AspectFill), 1, 0);

            stackLayout.Children.Add(grid);
            CardFrame report = new CardFrame(stackLayout);
            ReportStackLayout.Children.Add(report);

            // LayoutChanged recomputes the row height from the current device dimensions, so after
            // a rotation the row follows the new width.
            grid.LayoutChanged += LocationViewGrid_LayoutChanged;

            if (placement.HasAccess)
            {            
                // The tap handler is attached only when there is something to open: a map X that
                // is not NaN, or a drawing or floor ID above zero.
                if (!double.IsNaN(placement.MapPositionX) || placement.DrawingMasterID > 0 || placement.FloorMasterID > 0)
                {
                    // Down dims the grid to 0.6 opacity and Up restores it, which gives visible
                    // feedback while the finger is on the images.
                    grid.DownCommand = new ClickCommand(
                    (o) =>
                    {
                        grid.Opacity = 0.6;
                    });

                    grid.UpCommand = new ClickCommand(
                    (o) =>
                    {
                        grid.Opacity = 1;
                    });

                    grid.TappingCommand = new ClickCommand(
                    (o) =>
                    {
                        
                        // With a building ID, the tap opens the drawing page once bimSelection has
                        // loaded. A tap before that only starts the load and opens nothing.
                        // Without a building ID, a map-only SelectLocationPage opens at the stored
                        // map position.
                        if (placement.BuildingMasterID > 0)
                        {
                            if (bimSelection == null)
                                GetBimSelection(placement.DrawingMasterID, placement.BuildingMasterID, placement.FloorMasterID);
                            else
                            {
                                // The shared selection is overwritten with this placement's map
                                // position, building and floor before the drawing page is
                                // requested. When GetDrawingPage returns null, the tap does
                                // nothing.
                                bimSelection.MapPosition = new Double2(placement.MapPositionX, placement.MapPositionY);
                                bimSelection.BuildingMasterID = placement.BuildingMasterID;
                                bimSelection.FloorMasterID = placement.FloorMasterID;

                                var page = ViewModel.GetDrawingPage(bimSelection, Mode.ViewLocation);
                                if (page != null)
                                    Navigation.PushAsyncFixed(page, true);
                            }
                        }
                        else
                        {
                            var locationPage = new SelectLocationPage(new SelectLocationPageSettings(SelectLocationType.OnlyMap, LocationContext.BasicLocation), 0, new Double2(placement.MapPositionX, placement.MapPositionY), false, true);
                            if (locationPage != null)
                                Navigation.PushAsyncFixed(locationPage, true);
                        }
                        

                    });
                }
            }

            // Starts loading the selection as soon as the card is built, provided the drawing and
            // floor IDs are both set and access is granted, so a later tap can usually open the
            // drawing page directly.
            if (placement.DrawingMasterID > 0 && placement.FloorMasterID > 0 && placement.HasAccess)
            {
                GetBimSelection(placement.DrawingMasterID, placement.BuildingMasterID, placement.FloorMasterID);
            }
        }

        /// <summary>
        /// Without a 3D image URL the layout matches the 2D location card. With one, the far and
        /// near images stack in the left column at half height each, and the 3D image fills the
        /// right column across both rows. Example: half width 187.5 gives two left rows of 93.75
        /// and a 3D tile 187.5 high.
        /// </summary>
        private void AddPlacementImages(FMReportPlacement2D3D placement)
        {
            StackLayout stackLayout = new StackLayout()
            {
                BackgroundColor = Color.White,
                Padding = -5
            };
            double width = DependencyServiceFactory.AppUtils.GetDeviceDimensions().Width * 0.5;
            var grid = new MR.Gestures.Grid()
            {
                BackgroundColor = new Color(.8),
                ColumnSpacing = 1,
                RowSpacing = 1,
                AutomationId = "PlacementImages"
            };

            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(.5, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(.5, GridUnitType.Star) });
            if (string.IsNullOrEmpty(placement.Image3DUrl))
            {
                grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(width) });
                grid.Children.Add(GetPlacementImage(placement.Image2DFarUrl, Aspect.AspectFill), 0, 0);
                grid.Children.Add(GetPlacementImage(placement.Image2DNearUrl, Aspect.AspectFill), 1, 0);
            }
            else
            {
                grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(width / 2) });
                grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(width / 2) });
                grid.Children.Add(GetPlacementImage(placement.Image2DFarUrl, Aspect.AspectFill), 0, 0);
                grid.Children.Add(GetPlacementImage(placement.Image2DNearUrl, Aspect.AspectFill), 0, 1);
                // This Children.Add overload takes left, right, top and bottom bounds, so the 3D
                // image occupies column 1 and spans rows 0 and 1.
                grid.Children.Add(GetPlacementImage(placement.Image3DUrl, Aspect.AspectFill), 1, 2, 0, 2);
            }

            stackLayout.Children.Add(grid);
            CardFrame report = new CardFrame(stackLayout);

            ReportStackLayout.Children.Add(report);

            grid.LayoutChanged += LocationViewGrid_LayoutChanged;

            // Unlike the 2D card, the tap here is enabled whenever access is granted, with no
            // check on positions or IDs.
            if (placement.HasAccess)
            {
                grid.DownCommand = new ClickCommand(
                (o) =>
                {
                    grid.Opacity = 0.6;
                });

                grid.UpCommand = new ClickCommand(
                (o) =>
                {
                    grid.Opacity = 1;
                });
                grid.TappingCommand = new ClickCommand(
                (o) =>
                {
                    if (bimSelection == null)
                        GetBimSelection(placement.DrawingMasterID, placement.BuildingMasterID, placement.FloorMasterID);
                    else
                    {
                        // Switches the selection to a 3D location and copies world position, click
                        // and camera directions, map position and element ID into it before the
                        // drawing page is requested.
                        bimSelection.LocationType = FMApp.DependencyServices.LocationType.Location3D;
                        bimSelection.WorldPosition = new Double3(placement.WorldPositionX, placement.WorldPositionY, placement.WorldPositionZ);
                        bimSelection.ClickDirection = new Double3(placement.ClickDirectionX, placement.ClickDirectionY, placement.ClickDirectionZ);
                        bimSelection.CameraDirection = new Double3(placement.CameraDirectionX, placement.CameraDirectionY, placement.CameraDirectionZ);
                        bimSelection.MapPosition = new Double2(placement.MapPositionX, placement.MapPositionY);
                        bimSelection.ElementID = placement.ElementID;
                        var page = ViewModel.GetDrawingPage(bimSelection, Mode.ViewLocation);
                        if (page != null)
                            Navigation.PushAsyncFixed(page, true);
                    }
                });
            }
            if (placement.DrawingMasterID > 0 && placement.FloorMasterID > 0 && placement.HasAccess)
            {
                GetBimSelection(placement.DrawingMasterID, placement.BuildingMasterID, placement.FloorMasterID);
            }
        }

        /// <summary>
        /// Returns at once while a request is pending. Otherwise it queues the request on the main
        /// thread. On success the building comes from BuildingCache and the floor from the user's
        /// FloorCache. bimSelection is assigned only when the drawing status is Done, so an
        /// unfinished drawing leaves it null and the next tap requests again.
        /// </summary>
        private void GetBimSelection(int drawingMasterID, int buildingMasterID, int floorMasterID)
        {
            if (GetBimSelectionCalled)
                return;

            Device.BeginInvokeOnMainThread(() =>
            {
                GetBimSelectionCalled = true;
                // The first callback handles failure and only clears the pending flag, so a later
                // tap can retry.
                WS.S.BeginGetDrawingInfo(drawingMasterID, (e, x) => { GetBimSelectionCalled = false; }, (drawingInfo) =>
                {
                    GetBimSelectionCalled = false;

                    var building = BuildingCache.Instance.GetBuilding(buildingMasterID);
                    var floor = FM.Common.Caching.UserCache.Instance.FloorCache.GetFloor(floorMasterID);

                    if (drawingInfo.Status == DrawingStatusEnum.Done)
                    {
                        bimSelection = FMApp.DependencyServices.BimSelection.From(building,floor,drawingInfo);
                    }
                });

            });
        }

        /// <summary>
        /// Re-applies the row heights from the current device width each time a placement grid lays
        /// out. One row gets the full half width, and two rows get a quarter of the width each.
        /// Example: a device width of 800 gives 400 for a single row, or 200 for each of two rows.
        /// </summary>
        void LocationViewGrid_LayoutChanged(object sender, EventArgs e)
        {
            var width = DependencyServiceFactory.AppUtils.GetDeviceDimensions().Width * 0.5;
            Grid grid = sender as Grid;

            // The row count tells the layouts apart: the 2D layout has one row, and the 2D/3D
            // layout with a 3D image has two.
            if (grid.RowDefinitions.Count == 1)
            {
                grid.RowDefinitions[0].Height = new GridLength(width);
            }
            else if (grid.RowDefinitions.Count == 2)
            {
                grid.RowDefinitions[0].Height = new GridLength(width / 2);
                grid.RowDefinitions[1].Height = new GridLength(width / 2);
            }
        }

        /// <summary>
        /// Builds one gallery tile: a thumbnail covering both rows, an optional title strip in the
        /// bottom row, a loading spinner, a PDF badge for PDF files, and a tap that opens the file
        /// according to its type.
        /// </summary>
        private Grid GetImage(FMReportAttachment att, List<FMReportAttachment> galleryImages)
        {
            // The file type is taken from the file URL, not from the thumbnail URL, so a PDF keeps
            // its PDF automation id and badge even when its thumbnail is an image.
            var fileType = FileUtilities.GetFileType(att.FileURL);
            var image = new CachedImage(att.ThumbnailURL, false)
            {
                AutomationId = fileType == FileClass.PDF ? "PDFThumbnail" : "ImageThumbnail",
                IsOpaque = false
            };

            var indicator = new ActivityIndicator()
            {
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                VerticalOptions = LayoutOptions.CenterAndExpand
            };
            var grid = new MR.Gestures.Grid()
            {
                HorizontalOptions = LayoutOptions.Fill,
                VerticalOptions = LayoutOptions.Fill
            };

            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Star });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });

            // The thumbnail spans both rows, so the title strip added in row 1 lies over its lower
            // edge.
            grid.AddChild(image, 0, 0, 2);

            if(!string.IsNullOrWhiteSpace(att.Title))
            {
                var title = new Label
                {
                    Text = att.Title,
                    TextColor = Color.White,
                    LineBreakMode = LineBreakMode.TailTruncation,
                    FontSize = Device.GetNamedSize(NamedSize.Micro, typeof(Label)),
                    VerticalOptions = LayoutOptions.End,
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    HorizontalTextAlignment = TextAlignment.Center,
                    BackgroundColor = Color.FromHex("#c8000000"),
                    IsVisible = false,
                    BindingContext = image
                };
                
                // The title's visibility is bound to the CachedImage's ImageLoading through a
                // negating converter, so the strip appears only once the thumbnail has finished
                // loading.
                title.SetBinding(Label.IsVisibleProperty, "ImageLoading", BindingMode.Default, new global::Common.Converters.NegateBooleanConverter());

                grid.AddChild(title, 1, 0, 1, 1);
            }

            grid.AddChild(indicator, 0, 0, 2);
            // The spinner runs while the thumbnail loads. Its binding context is the image, like
            // the title and the PDF badge.
            indicator.SetBinding(ActivityIndicator.IsRunningProperty, "ImageLoading");
            indicator.BindingContext = image;
            if (fileType == FileClass.PDF)
            {
                var pdfImage = new Image
                {
                    Source = "PDFDocument.png",
                    VerticalOptions = LayoutOptions.End,
                    HorizontalOptions = LayoutOptions.End,
                    InputTransparent = true
                };
                pdfImage.SetBinding(Image.IsVisibleProperty, "ImageLoading", BindingMode.Default, new global::Common.Converters.NegateBooleanConverter());
                pdfImage.BindingContext = image;
                grid.Children.Add(pdfImage, 0, 0);
            }

            grid.DownCommand = new ClickCommand(() =>
            {
                grid.Opacity = 0.6;
            });

            grid.UpCommand = new ClickCommand(() =>
            {
                grid.Opacity = 1;
            });

            grid.TappingCommand = new ClickCommand(async () =>
            {
                // An exact lowercase "pdf" extension opens the in-app PDF viewer. Any other file
                // that is not an image opens through Device.OpenUri after HTTPSify. Images open a
                // modal gallery of all attachments whose file type matches, starting at the tapped
                // file.
                if (att.FileExtension == "pdf")
                {
                    var vm = new PDFViewerViewModel(att.FileURL, att.Title);
                    await Navigation.PushAsyncFixed(new PDFViewerPage(vm), true);
                }
                else if (fileType != FileClass.Image)
                {
                    Device.OpenUri(new Uri(global::Common.Utilities.Utilities.HTTPSify(att.FileURL)));
                }
                else
                {
                    var galleryItems = galleryImages.Where(x => FileUtilities.GetFileType(x.FileURL) == fileType).Select(x => new GalleryItem(x.FileURL, x.Title)).ToList();
                    var galleryPage = new GalleryPage(att.FileURL, galleryItems);
                    galleryPage.Closed += GalleryPage_CloseHandler;
                    await Navigation.PushModalAsyncFixed(galleryPage, true);
                }
                // Restores full opacity once the navigation or open call has returned.
                grid.Opacity = 1;
            });
            return grid;
        }

        /// <summary>
        /// The handler removes itself from the gallery page before popping it, so each gallery
        /// page's Closed handler runs at most once.
        /// </summary>
        private void GalleryPage_CloseHandler(object sender, EventArgs e)
        {
            var galleryPage = (GalleryPage)sender;
            galleryPage.Closed -= GalleryPage_CloseHandler;
            galleryPage.Navigation.PopModalAsyncFixed(true);
        }

        /// <summary>
        /// Wraps a CachedImage of the HTTPS form of the URL in a one-cell grid together with a
        /// spinner. Both the spinner's running state and its visibility are bound to ImageLoading,
        /// so it disappears once the image has loaded.
        /// </summary>
        private Grid GetPlacementImage(string url, Aspect aspect = Aspect.AspectFit)
        {
            var image = new CachedImage(url.HTTPSify(), true)
            {
                BackgroundColor = Color.White,
                Aspect = aspect,
                IsOpaque = false,
            };

            var containingGrid = new Grid() { HorizontalOptions = LayoutOptions.FillAndExpand, VerticalOptions = LayoutOptions.FillAndExpand };
            containingGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Star });
            containingGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
            containingGrid.Children.Add(image, 0, 0);

            var indicator = new ActivityIndicator() { HorizontalOptions = LayoutOptions.CenterAndExpand, VerticalOptions = LayoutOptions.CenterAndExpand, IsRunning = true, IsVisible = true };
            indicator.SetBinding(ActivityIndicator.IsRunningProperty, "ImageLoading");
            indicator.SetBinding(ActivityIndicator.IsVisibleProperty, "ImageLoading");
            indicator.BindingContext = image;
            containingGrid.Children.Add(indicator, 0, 0);
            return containingGrid;
        }

        /// <summary>
        /// Merges ColumnA and then ColumnB into one list and drops lines whose key and value are
        /// both null or empty. The rest is laid out in one key/value pair of columns below an
        /// optional title row.
        /// </summary>
        private void AddSingleColumn(FMReportColumn column)
        {
            SingleColumnGrid grid = new SingleColumnGrid();

            int nRowOffset = 0;
            var hasTitle = false;
            if (!string.IsNullOrEmpty(column.Title))
            {
                hasTitle = true;
                grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                grid.AddChild(GetTitle(column.Title), 0, 0, 1, 2);
                // With a title, the title fills row 0 and the data rows start at row 1.
                nRowOffset = 1;
            }

            List<FMReportLine> lines = new List<FMReportLine>();
            lines.AddRange(column.ColumnA);
            lines.AddRange(column.ColumnB);
            lines.RemoveAll(x => string.IsNullOrEmpty(x.Key) && string.IsNullOrEmpty(x.Value));

            AddRows(grid, lines, formatting: GetFormatting(column), rowOffset: nRowOffset);

            // The action row spans two columns here because single-column rows use only columns 0
            // and 1.
            AddActionRow(grid, column.ActionList, 2);

            var report = new CardFrame(grid);
            if(Device.RuntimePlatform == Device.iOS & hasTitle)
            {
                report.Margin = new Thickness(0,50,0,0);
            }
            ReportStackLayout.Children.Add(report);
        }

        /// <summary>
        /// Does nothing for a null or empty list. The divider goes in row Children.Count - 1 and
        /// the command stack in the row after it. Example: a grid with 7 children gets the divider
        /// in row 6 and the commands in row 7. Each line becomes a green label, with a plus icon
        /// when IsCreate is set, and a tap calls ViewModel.LineTapped with that line.
        /// </summary>
        private void AddActionRow(Grid grid, List<FMReportLine> data, int columnSpan = 0)
        {
            if (data == null || data.Count() == 0)
                return;

            int newRow = grid.Children.Count() - 1;

            var divider = new BoxView()
            {
                Margin = new Thickness(-15, 0),
                BackgroundColor = Color.LightGray,
                HeightRequest = 0.5,
                VerticalOptions = LayoutOptions.Center
            };
            grid.AddChild(divider, newRow, 0, 1, columnSpan);

            StackLayout commandStack = new StackLayout()
            {
                Padding = 0
            };
            foreach (var line in data)
            {
                var layout = new StackLayout()
                {
                    Padding = 0,
                    Orientation = StackOrientation.Horizontal,
                    Spacing = 4
                };

                if (line.IsCreate)
                {
                    var plus = new Image()
                    {
                        Source = "add_plus.png",
                        Aspect = Aspect.AspectFit,
                        VerticalOptions = LayoutOptions.Center,
                        HorizontalOptions = LayoutOptions.Center
                    };
                    plus.SetTintColor(CalbedexUtil.CalbedexDarkGreenColor);

                    layout.Children.Add(plus);
                }

                var label = new ExtendedLabel() { Text = line.Value, TextColor = CalbedexUtil.CalbedexDarkGreenColor, VerticalOptions = LayoutOptions.Center, FontSize = 16 };

                layout.Children.Add(label);

                var tapGestureRecognizer = new TapGestureRecognizer();
                tapGestureRecognizer.Tapped += (o,e) => ViewModel?.LineTapped(line);
                layout.GestureRecognizers.Add(tapGestureRecognizer);

                commandStack.Children.Add(layout);
            }
            grid.AddChild(commandStack, newRow + 1, 0, 1, columnSpan);
        }
        
        /// <summary>
        /// ColumnA fills grid columns 0 and 1 and ColumnB fills columns 2 and 3, both starting at
        /// the same row offset. Because only column 0 adds row definitions in AddRows, ColumnB's
        /// lines sit in the rows that ColumnA created.
        /// </summary>
        private void AddDoubleColumn(FMReportColumn column)
        {
            DoubleColumnGrid grid = new DoubleColumnGrid();

            int nRowOffset = 0;
            var hasTitle = false;
            if (!string.IsNullOrEmpty(column.Title))
            {
                hasTitle = true;
                grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                grid.AddChild(GetTitle(column.Title), 0, 0, 1, 2);
                nRowOffset = 1;
            }
            AddRows(grid, column.ColumnA, 0, GetFormatting(column), nRowOffset);
            AddRows(grid, column.ColumnB, 1, GetFormatting(column), nRowOffset);

            // The action row spans four columns, the full width of both key/value pairs.
            AddActionRow(grid, column.ActionList, 4);

            var report = new CardFrame(grid);
            if (Device.RuntimePlatform == Device.iOS && hasTitle)
            {
                report.Margin = new Thickness(0, 50, 0, 0);
            }
            ReportStackLayout.Children.Add(report);
        }

        /// <summary>
        /// Both platforms first pass the header through ReformatLongStrings. On iOS the text is
        /// upper-cased, uses the secondary color with no bold, and gets a -35 top margin. Elsewhere
        /// it keeps its case, uses the subheader color in bold, and gets a -10 top margin.
        /// </summary>
        private Label GetTitle(string header)
        {
            return new Label { Text = Device.RuntimePlatform == Device.iOS ? ReformatLongStrings(header).ToUpper()  : 
                ReformatLongStrings(header), TextColor = Device.RuntimePlatform == Device.iOS ? CalbedexUtil.CardSecondaryColor : CalbedexUtil.CardSubheaderColor, FontSize = CalbedexUtil.CardSubheaderSize, Margin = Device.RuntimePlatform == Device.iOS ? new Thickness(0, Device.RuntimePlatform == Device.iOS ? -35 : -10, 0, 10) : new Thickness(0, -10, 0, 10),
                FontAttributes = Device.RuntimePlatform == Device.iOS ? FontAttributes.None : FontAttributes.Bold};
        }

        /// <summary>
        /// Adds an auto-height row definition and places the header label in row 0, spanning two
        /// columns, with the same platform colors and bold rule as GetTitle.
        /// </summary>
        private void AddTitle(Grid grid, string header, RowFormatting formatting = RowFormatting.SingleColumn)
        {
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var label = new Label { Text = ReformatLongStrings(header), TextColor = Device.RuntimePlatform == Device.iOS ? CalbedexUtil.CardSecondaryColor : CalbedexUtil.CardSubheaderColor, FontSize = CalbedexUtil.CardSubheaderSize, Margin = Device.RuntimePlatform == Device.iOS ? new Thickness(0, -30, 0, 10) : new Thickness(0, -10, 0, 10),
                FontAttributes = Device.RuntimePlatform == Device.iOS ? FontAttributes.None : FontAttributes.Bold};
            grid.AddChild(label, 0, 0, 1, 2);
        }

        /// <summary>
        /// A null list adds nothing. SingleColumn puts the key and value side by side in one row
        /// per item, in columns 2*column and 2*column+1. TwoColumns stacks each item as key, value
        /// and a 6-unit spacer, each spanning two columns, and sets every grid column to a half
        /// star and row spacing to 0.
        /// </summary>
        private void AddRows(Grid grid, List<FMReportLine> items, int column = 0, RowFormatting formatting = RowFormatting.SingleColumn, int rowOffset = 0)
        {
            if (items == null)
                return;

            var nRow = rowOffset;
            if (formatting == RowFormatting.TwoColumns)
            {
                foreach (var c in grid.ColumnDefinitions)
                {
                    c.Width = new GridLength(.5, GridUnitType.Star);
                }
            }
            foreach (var item in items)
            {
                // Only column 0 creates row definitions, so a second column laid into the same
                // grid reuses the rows built for the first.
                if (column == 0)
                    grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

                var key = new Label { Text = ReformatLongStrings(item.Key), TextColor = CalbedexUtil.CardKeyColor, FontSize = CalbedexUtil.CardKeySize, LineBreakMode = LineBreakMode.CharacterWrap };
                View value = GetLabelView(item);
                if (formatting == RowFormatting.TwoColumns)
                {
                    grid.RowSpacing = 0;
                    if (column == 0)
                    {
                        // In TwoColumns mode, column 0 adds one more auto row per item and, except
                        // after the last item, a 16-high row. Together with the auto row above,
                        // each item gets three rows.
                        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                        if (item != items.Last())
                            grid.RowDefinitions.Add(new RowDefinition { Height = 16 });
                    }
                    grid.AddChild(key, nRow, (2 * column), 1, 2);
                    grid.AddChild(value, nRow + 1, (2 * column), 1, 2);
                    grid.AddChild(new BoxView
                    {
                        HeightRequest = 6
                    }, nRow + 2, (2 * column), 1, 2);
                    // Each item advances three rows. Example: two items from row offset 1 put the
                    // keys in rows 1 and 4, the values in rows 2 and 5, and the spacers in rows 3
                    // and 6.
                    nRow += 3;
                }
                else
                {
                    grid.AddChild(key, nRow, (2 * column), 1, 1);
                    grid.AddChild(value, nRow, (2 * column) + 1, 1, 1);
                    nRow++;
                }
            }
        }

        /// <summary>
        /// A link line becomes a green label followed by a right arrow icon, and tapping either
        /// passes the line to ViewModel.LineTapped. Any other line becomes a plain label in the
        /// line's own TextColor, with the InternalColor background for Picture lines.
        /// </summary>
        private View GetLabelView(FMReportLine item)
        {
            if(item.IsLink)
            {
                StackLayout label = new StackLayout()
                {
                    Orientation = StackOrientation.Horizontal,
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                };

                var valueLabel = new ExtendedLabel { Text = item.Value, TextColor = CalbedexUtil.CalbedexDarkGreenColor, FontSize = CalbedexUtil.CardValueSize, VerticalOptions = LayoutOptions.Start, HorizontalOptions = LayoutOptions.FillAndExpand};
                var tapGestureRecognizer = new TapGestureRecognizer();
                tapGestureRecognizer.Tapped += (o,e) => ViewModel?.LineTapped(item);

                label.Children.Add(valueLabel);

                label.Children.Add(new Image { Source = "Tree_ArrowRight.png", HeightRequest = 15, WidthRequest = 15, HorizontalOptions = LayoutOptions.End });

                label.GestureRecognizers.Add(tapGestureRecognizer);
                return label;
            }
            else
            {
                Label value = new Label { Text = item.Value, TextColor = item.TextColor, FontSize = CalbedexUtil.CardValueSize, VerticalOptions = LayoutOptions.Start };
                if (item.LineType == ReportLineTypeEnum.Picture)
                {
                    value.BackgroundColor = CalbedexUtil.InternalColor;
                }
                return value;
            }
        }

        /// <summary>
        /// For columns, Auto is resolved by content, not by device: ContainsLongTexts gives
        /// TwoColumns, otherwise SingleColumn.
        /// </summary>
        private RowFormatting GetFormatting(FMReportColumn column)
        {
            var formatting = column.Formatting;
            if (formatting == RowFormatting.Auto)
                formatting = column.ContainsLongTexts ? RowFormatting.TwoColumns : RowFormatting.SingleColumn;
            return formatting;
        }

        /// <summary>
        /// Only on narrow devices, three exact label strings, trailing colon included, get a line
        /// break at a fixed point so they wrap there. Every other string, and every string on wider
        /// devices, is returned unchanged.
        /// </summary>
        private string ReformatLongStrings(string value)
        {
            if (IsNarrowDevice)
            {
                switch (value)
                {
                    case "Påbegyndes senest:":
                        return "Påbegyndes\nsenest:";
                    case "Placeringsbeskrivelse:":
                        return "Placerings-\nbeskrivelse:";
                    case "Besked sendt til indmelder:":
                        return "Besked sendt\ntil indmelder:";
                }
            }
            return value;
        }
    }
}
