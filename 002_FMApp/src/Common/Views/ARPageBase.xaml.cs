/*
 * Runs an augmented reality view of a BIM model. It seeds a ViewController from the selection's
 * stored world position and camera direction, loads the rooms, and hands both to the shared AR
 * engine. The returned view is placed beneath the overlay grids. View model events fade the
 * realign, accept-alignment, move-hint and gesture-hint grids in and out, while boolean fields
 * shared between async void methods stop or repeat the hint loops. Picking an element opens a 3D
 * callout drawer, and closing the page writes the AR camera pose back to the selection in world
 * coordinates.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using BIMProxy;
using Calbedex.Shared.Geometry3D;
using Common;
using Common.BimEngine;
using static Common.BimEngine.Loader;
using Common.Controls;
using Common.DependencyServices;
using Common.Extensions;
using Common.Utilities;
using Common.Views;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace FMApp.Common.Views
{
    [XamlCompilation( XamlCompilationOptions.Compile )]
    public partial class ARPageBase : ExtendedContentPage
    {
        /// <summary>
        /// Static and taken from ARViewModel, so every page instance drives the same engine;
        /// OnSleep and OnResume reach it without a page.
        /// </summary>
        public static global::Common.AR.AugmentedReality AR => ViewModels.ARViewModel.AR;
        /// <summary>
        /// Set by the engine-ready callback passed to AR.Init; DisposePage reads the pose from it
        /// and then nulls it, so the pose is written back only once.
        /// </summary>
        public global::Common.BimEngine.Camera arCam;
        private MR.Gestures.ContentView arView;
        /// <summary>
        /// Set when alignment starts and checked by FadeOutMessage, so a fade that is already
        /// scheduled restores opacity instead of clearing the status message.
        /// </summary>
        public bool animationCancelled;
        /// <summary>
        /// Cleared by FoundFloor; ShowMoveHintDelayed checks it after its 3 second wait and skips
        /// the hint if it is false.
        /// </summary>
        public bool showMoveHint;
        public bool showGestureHint;
        /// <summary>
        /// When true, the move hint animations return at once, and ShowMoveHintDelayed resets the
        /// grid and ends its loop instead of scheduling another round.
        /// </summary>
        public bool moveHintAnimationCancelled;
        public bool gestureHintAnimationCancelled;

        private bool isPositionChanged;
        /// <summary>
        /// Raises PropertyChanged only when the value changes; DisposePage sets it to true after it
        /// has copied the AR camera pose into the selection.
        /// </summary>
        public bool IsPositionChanged
        {
            get => isPositionChanged;
            private set
            {
                if ( value == isPositionChanged ) return;
                isPositionChanged = value;
                OnPropertyChanged( nameof( IsPositionChanged ) );
            }
        }

        public ViewModels.ARViewModel ViewModel;
        public ElementFilter elementFilter;
        public Drawer Callout3D;
        public global::Common.AR.PickInfo pickInfo;
        public Action<byte[]> screenshotReady;
        public MR.Gestures.Grid MainGrid;
        /// <summary>
        /// Makes sure only the first AlignmentChanged starts the repeating move hint.
        /// </summary>
        public bool firstRun = true;
        /// <summary>
        /// Lets OnAppearing skip AR.OnResume on the first appearance, when the session is started
        /// through AR.Init instead.
        /// </summary>
        public bool justCreated = true;

        /// <summary>
        /// The view model is bound before InitializeComponent, and CreateCallout3D runs after it
        /// because it adds the drawer to the XAML grid.
        /// </summary>
        public ARPageBase( FMApp.DependencyServices.BimSelection selection, LoadedModelData freeModelData, int viewFilterID )
        {
            ViewModel = new ViewModels.ARViewModel( selection, freeModelData, viewFilterID );
            BindingContext = ViewModel;

            InitializeComponent();

            NavigationPage.SetHasNavigationBar( this, false );

            MainGrid = grid;

            CreateCallout3D();

            ViewModel.AlignmentStopped += ViewModel_AlignmentStopped;
            ViewModel.AlignmentStarted += ViewModel_AlignmentStarted;
            ViewModel.AlignmentChanged += ViewModel_AlignmentChanged;
            ViewModel.FoundFloor += ViewModel_FoundFloor;
            ViewModel.PageClosed += ViewModel_PageClosed;
            ViewModel.Close3DCallout += ViewModel_Close3DCallout;

            // The engine is static, so it is stopped here before availability is checked for this
            // page.
            AR.Stop();
            // The first callback runs when AR is available; the second passes a status to the view
            // model.
            AR.IsARAvailable( () =>
            {
                // Moved onto the main thread because it awaits the room query and adds the AR view
                // to the grid.
                Device.BeginInvokeOnMainThread( async () =>
                {
                    var modeldata = ViewModel.FreeModelData;
                    var vc = new ViewController();
                    if ( ViewModel.Selection.WorldPosition != null )
                    {
                        // Turns the stored world position into render space, e.g. world (1000, 5,
                        // 2000) with offset (1000, 0, 2000) gives eye (0, 5, 0); DisposePage
                        // reverses this by adding the offset back.
                        vc.EyePos = ViewModel.Selection.WorldPosition.Value - modeldata.RenderOffset;
                        vc.RenderOffset = modeldata.RenderOffset;
                    }

                    if ( ViewModel.Selection.CameraDirection != null )
                    {
                        var vd = ViewModel.Selection.CameraDirection.Value;
                        // Heading is π plus atan2(X, Z): direction (0, 0, 1) gives π, and (1, 0,
                        // 0) gives π/2 + π = 3π/2.
                        vc.Heading = Math.PI + Math.Atan2( vd.X, vd.Z );
                    }

                    // Rooms are keyed by ExternalID, so a repeated ID overwrites the earlier
                    // entry.
                    var rooms = new Dictionary<String, ViewRoom>();
                    // The base GetBimRooms throws, so a subclass must override it or this lambda
                    // fails before AR.Init is reached.
                    var response = await GetBimRooms();
                    var room2Site = response.Room2Site;

                    foreach ( var r in response.Rooms )
                    {
                        rooms[r.ExternalID] = new ViewRoom()
                        {
                            DisplayName = r.DisplayName,
                            Name = r.Name,
                            RoomNumber = r.RoomNumber,
                            ExternalID = r.ExternalID,
                            BimID = r.BimID,
                            Area = r.Area,
                            MinElevation = r.MinElevation,
                            MaxElevation = r.MaxElevation,
                            Triangles = r.Triangles
                        };
                    }

                    // The callbacks passed here, in order, report status, prepare the engine once
                    // the camera exists, receive picks, receive screenshots and signal manual
                    // alignment; a null return means no AR view could be made.
                    arView = AR.Init( vc, rooms.Values.ToList(), room2Site, ( status ) =>
                    {
                        ViewModel.SetARStatus( status );
                    }, ( arengine, cam ) =>
                    {
                        // Keeps the camera for DisposePage, drops the engine's GPU buffers and
                        // gives it a new list built from CloneNoGPU of each model node.
                        arCam = cam;
                        vc.RenderOffset = modeldata.RenderOffset;
                        arengine.DisposeGPUBuffers();
                        arengine.Nodes = modeldata.Nodes.Select( x => x.CloneNoGPU() ).ToList();

                        elementFilter = new ElementFilter( arengine );
                        // The filter is sized by the model's MaxID; a ViewFilterID below zero
                        // means no saved filter is loaded.
                        elementFilter.Reset( modeldata.MaxID );
                        if ( ViewModel.ViewFilterID >= 0 )
                            elementFilter.SetFromFile( ViewModel.Selection.BuildingBaseID, ViewModel.ViewFilterID, () => { }, true );
                    }, SetPickInfo, OnScreenshotTaken,
                    ManualAlignmentStarted );

                    // A null view is reported as a missing camera, and the page gets no AR layer.
                    if ( arView == null )
                        ViewModel.SetARStatus( global::Common.AR.ARStatus.NoCamera );
                    else
                    {
                        grid.Children.Add( arView, 0, 0 );
                        // Lowering the AR view keeps it behind the callout and the hint grids,
                        // which were added earlier.
                        grid.LowerChild( arView );

                        // Both buttons stay hidden until the alignment events fade one of them in.
                        RealignGrid.Opacity = 0;
                        AcceptAlignmentGrid.Opacity = 0;
                    }
                } );
            },
                        ( status ) =>
                        {
                            ViewModel.SetARStatus( status );
                        }
            );

            // Initial safe-area margins; OnSizeAllocated later recomputes them with an extra 20 at
            // the bottom.
            var safeArea = DependencyServiceFactory.AppUtils.GetSafeAreaInset();
            topGrid.Margin = new Thickness( 0, safeArea.Top, 0, 0 );
            AcceptAlignmentGrid.Margin = new Thickness( 0, 0, 0, safeArea.Bottom );
            RealignGrid.Margin = new Thickness( 0, 0, 0, safeArea.Bottom );
        }

        private void ViewModel_Close3DCallout( object sender, EventArgs e )
        {
            // Closes without animation.
            CloseCallout3D(false);
        }

        private void ViewModel_PageClosed( object sender, EventArgs e )
        {
            Navigation.PopModalAsyncFixed();
        }

        private void ViewModel_AlignmentChanged( object sender, EventArgs e )
        {
            // Later alignment changes do nothing, because the move hint loop then repeats by
            // itself.
            if ( firstRun )
            {
                firstRun = false;
                ShowMoveHintDelayed();
            }
        }

        private async void ViewModel_AlignmentStarted( object sender, EventArgs eventArgs )
        {
            // Cancels any pending message fade from an earlier stop, so a message posted for the
            // new alignment is not cleared.
            animationCancelled = true;
            CloseCallout3D( true );
            try
            {

                await Task.WhenAll(
                    AcceptAlignmentGrid.FadeTo( 0, 250 ),
                    RealignGrid.FadeTo( 0, 250 ) );
            }
            catch ( InvalidOperationException )
            {
                Device.BeginInvokeOnMainThread( () =>
                {
                    AcceptAlignmentGrid.Opacity = 0;
                    RealignGrid.Opacity = 0;
                }
                );
            }
        }

        private async void ViewModel_AlignmentStopped( object sender, EventArgs e )
        {
            // Cleared before the fade is scheduled, so FadeOutMessage clears the message unless
            // alignment restarts within the 2.5 seconds.
            animationCancelled = false;

            // Fade out message after 2.5 seconds
            FadeOutMessageDelayed();

            HideGestureHint();

            try
            {
                await Task.WhenAll(
                    RealignGrid.FadeTo( 1, 250 ),
                    AcceptAlignmentGrid.FadeTo( 0, 250 ) );
            }
            catch ( InvalidOperationException )
            {
                Device.BeginInvokeOnMainThread( () =>
                {
                    AcceptAlignmentGrid.Opacity = 0;
                    RealignGrid.Opacity = 1;
                }
                );
            }
        }

        private async void ViewModel_FoundFloor( object sender, EventArgs e )
        {
            // Setting both flags ends the move hint loop: a waiting ShowMoveHintDelayed skips the
            // hint, resets the grid and clears the cancel flag.
            showMoveHint = false;
            moveHintAnimationCancelled = true;

            try
            {
                await Task.WhenAll(
                    AcceptAlignmentGrid.FadeTo( 1, 250 ),
                    MoveHintGrid.FadeTo( 0, 250 ),
                    RealignGrid.FadeTo( 0, 250 ) );
            }
            catch ( InvalidOperationException )
            {
                Device.BeginInvokeOnMainThread( () =>
                {
                    AcceptAlignmentGrid.Opacity = 1;
                    RealignGrid.Opacity = 0;
                    MoveHintGrid.Opacity = 0;
                }
                );
            }

            // Starts only after the fades have completed or been forced by the fallback.
            ShowGestureHint();
        }

        private void ManualAlignmentStarted()
        {
            HideGestureHint();
        }

        /// <summary>
        /// Repeats by calling itself: each round sets showMoveHint, waits 3 seconds, plays the hint
        /// twice and then checks moveHintAnimationCancelled. If the flag is still false, it starts
        /// another round.
        /// </summary>
        private async void ShowMoveHintDelayed()
        {
            showMoveHint = true;
            await Task.Delay( 3000 );
            if ( showMoveHint )
            {
                try
                {
                    // Fade out the Status message
                    await StatusMessageLabel.FadeTo( 0, 250 );
                    // Called while the label is at opacity 0, before it fades back to 0.7.
                    ViewModel.ShowMoveHint();

                    await Task.WhenAll(
                    StatusMessageLabel.FadeTo( 0.7, 250 ),
                    MoveHintGrid.FadeTo( 1, 250 ) );

                    await AnimateMoveHint();
                    await AnimateMoveHint();
                    await ResetMoveHint();
                }
                catch ( InvalidOperationException )
                {
                    Device.BeginInvokeOnMainThread( () =>
                    {
                        MoveHintGrid.Opacity = 0;
                        MoveHintGrid.TranslationX = 0;
                        MoveHintGrid.TranslationY = 0;
                        MoveHintGrid.Scale = 1;
                    }
                    );
                }
            }

            // Runs even if the hint was skipped, so the grid and label are reset before the flag
            // is cleared for any later loop.
            if ( moveHintAnimationCancelled )
            {
                try
                {
                    await Task.WhenAll(
                    MoveHintGrid.FadeTo( 0, 250 ),
                    MoveHintGrid.TranslateTo( 0, 0, 250 ),
                    MoveHintGrid.ScaleTo( 1, 250 ),
                    StatusMessageLabel.FadeTo( 0.7, 250 ) );
                }
                catch ( InvalidOperationException )
                {
                    Device.BeginInvokeOnMainThread( () =>
                    {
                        MoveHintGrid.Opacity = 0;
                        MoveHintGrid.TranslationX = 0;
                        MoveHintGrid.TranslationY = 0;
                        MoveHintGrid.Scale = 1;
                        StatusMessageLabel.Opacity = 0.7;
                    }
                    );
                }

                moveHintAnimationCancelled = false;
            }
            else
                ShowMoveHintDelayed();
        }

        private async Task AnimateMoveHint()
        {
            // Returns early so a cancel that arrives between the two AnimateMoveHint calls ends
            // the motion.
            if ( moveHintAnimationCancelled ) return;

            // Offsets are a quarter of the AR view size, e.g. a 400 by 800 view gives 100 sideways
            // and 200 up and down.
            var xoffset = arView.Width / 4;
            var yoffset = arView.Height / 4;

            // A zero duration jumps to the top. The grid then sweeps down, shrinks to 0.6 on its
            // way to the left, sweeps right and grows back to the top.
            await MoveHintGrid.TranslateTo( 0, -yoffset, 0 );
            await MoveHintGrid.TranslateTo( 0, yoffset, 1000, Easing.SinInOut );
            await Task.WhenAll( MoveHintGrid.ScaleTo( 0.6, 600 ), MoveHintGrid.TranslateTo( -xoffset, 0, 600 ) );
            await MoveHintGrid.TranslateTo( xoffset, 0, 1000, Easing.SinInOut );
            await Task.WhenAll( MoveHintGrid.ScaleTo( 1, 600 ), MoveHintGrid.TranslateTo( 0, -yoffset, 600 ) );
        }

        private async Task ResetMoveHint()
        {
            if ( moveHintAnimationCancelled ) return;

            await Task.WhenAll(
                MoveHintGrid.ScaleTo( 1, 300 ),
                MoveHintGrid.TranslateTo( 0, 0, 300, Easing.SinIn ),
                MoveHintGrid.FadeTo( 0, 300 ) );
        }

        /// <summary>
        /// Waits 2.5 seconds and returns if HideGestureHint ran during the wait. Otherwise it
        /// clears the cancel flag, fades the hint in and plays it every 2.5 seconds until
        /// cancelled.
        /// </summary>
        private async void ShowGestureHint()
        {
            showGestureHint = true;

            await Task.Delay( 2500 );

            if ( !showGestureHint ) return;
            gestureHintAnimationCancelled = false;

            try
            {
                await GestureHintGrid.FadeTo( 1, 250 );
            }
            catch ( InvalidOperationException )
            {
                Device.BeginInvokeOnMainThread( () =>
                {
                    GestureHintGrid.Opacity = 1;
                }
                );
            }

            // The loop only ends after HideGestureHint sets the flag; a running AnimateGestureHint
            // finishes its current step first.
            while ( !gestureHintAnimationCancelled )
            {
                await Task.Delay( 2500 );
                await AnimateGestureHint();
            }
        }

        private async void HideGestureHint()
        {
            showGestureHint = false;
            // Setting both flags covers a ShowGestureHint that is still waiting as well as one
            // already looping.
            gestureHintAnimationCancelled = true;
            try
            {
                await Task.WhenAll(
                    GestureHintGrid.RotateTo( 0, 250 ),
                    GestureHintGrid.TranslateTo( 0, 0, 250 ),
                    GestureHintGrid.FadeTo( 0, 250 ) );
            }
            catch ( InvalidOperationException )
            {
                Device.BeginInvokeOnMainThread( () =>
                {
                    GestureHintGrid.Opacity = 0;
                    GestureHintGrid.TranslationX = 0;
                    GestureHintGrid.TranslationY = 0;
                    GestureHintGrid.Rotation = 0;
                }
                );
            }
        }

        private async Task AnimateGestureHint()
        {
            if ( gestureHintAnimationCancelled ) return;

            try
            {
                // Each step takes 250 ms: tilt to 45° and back, then down 60, up to −60 and home,
                // 1.25 seconds in all.
                await GestureHintGrid.RotateTo( 45, 250 );
                await GestureHintGrid.RotateTo( 0, 250 );
                await GestureHintGrid.TranslateTo( 0, 60, 250 );
                await GestureHintGrid.TranslateTo( 0, -60, 250 );
                await GestureHintGrid.TranslateTo( 0, 0, 250 );
            }
            catch ( InvalidOperationException )
            {
                Device.BeginInvokeOnMainThread( () =>
                {
                    GestureHintGrid.Rotation = 0;
                    GestureHintGrid.TranslationX = 0;
                    GestureHintGrid.TranslationY = 0;
                }
                );
            }
        }

        private async void FadeOutMessageDelayed()
        {
            await Task.Delay( 2500 );
            FadeOutMessage();
        }

        private async void FadeOutMessage()
        {
            // The flag set by AlignmentStarted is used up here: opacity is restored and the
            // message is kept.
            if ( animationCancelled )
            {
                animationCancelled = false;
                ResetMessageOpacity();
                return;
            }

            try
            {
                await StatusMessageLabel.FadeTo( 0, 250 );
            }
            catch ( InvalidOperationException )
            {
                Device.BeginInvokeOnMainThread( () =>
                {
                    StatusMessageLabel.Opacity = 0;
                }
                );
            }

            // Cleared only after the fade, and opacity returns to 0.7 so the next message is
            // visible.
            ViewModel.StatusMessage = null;

            ResetMessageOpacity();
        }

        private void ResetMessageOpacity()
        {
            Device.BeginInvokeOnMainThread( () =>
            {
                StatusMessageLabel.Opacity = 0.7;
            }
        );
        }

        public static void OnSleep()
        {
            AR?.OnPause();
        }

        public static void OnResume()
        {
            AR?.OnResume();
        }

        /// <summary>
        /// Stops the shared engine and converts the camera back to world space, the reverse of the
        /// constructor's subtraction. Nulling arCam keeps a second call from overwriting the
        /// selection.
        /// </summary>
        public override void DisposePage()
        {
            base.DisposePage();

            AR.Stop();

            if ( arCam != null )
            {
                ViewModel.Selection.WorldPosition = arCam.EyePos + ViewModel.FreeModelData.RenderOffset;
                ViewModel.Selection.CameraDirection = arCam.GetViewDirection();
                ViewModel.Selection.TwinBIM = false;
                IsPositionChanged = true;
                arCam = null;
            }
        }

        protected void SetOpenGLVisibility( bool visible )
        {
            // Only Android toggles the AR view, and only when AR.Init returned one.
            if ( Device.RuntimePlatform == Device.Android && arView != null )
            {
                arView.IsVisible = visible;
            }
        }

        protected override void OnAppearing()
        {
            SetOpenGLVisibility( true );

            // Resumes only on later appearances, because on the first one the session starts
            // through AR.Init.
            if ( !justCreated )
                AR?.OnResume();
            justCreated = false;
            base.OnAppearing();
        }

        protected override void OnDisappearing()
        {
            SetOpenGLVisibility( false );

            base.OnDisappearing();
        }

        /// <summary>
        /// Starts at the enum's default value, so the first size pass that yields a different
        /// orientation updates the margins.
        /// </summary>
        ScreenOrientation screenOrientation;

        protected override void OnSizeAllocated( double width, double height )
        {
            base.OnSizeAllocated( width, height );
            // Width and Height have been computed
            var orientation = ( Width > Height ) ? ScreenOrientation.Landscape : ScreenOrientation.Portrait;
            // Margins are recomputed only when the width/height comparison flips the orientation,
            // not on every size pass.
            if ( orientation != screenOrientation )
            {
                screenOrientation = orientation;

                var safe = DependencyServiceFactory.AppUtils.GetSafeAreaInset();
                topGrid.Margin = new Thickness( 0, safe.Top, 0, 0 );
                AcceptAlignmentGrid.Margin = new Thickness( 0, 0, 0, safe.Bottom + 20 );
                RealignGrid.Margin = new Thickness( 0, 0, 0, safe.Bottom + 20 );

                if ( Callout3D != null )
                    Callout3D.BottomPadding = safe.Bottom;
            }
        }


        public void TakeScreenshot( Action<byte[]> ready )
        {
            // Only the latest callback is kept; a second request before the first result arrives
            // replaces it.
            screenshotReady = ready;
            AR.TakeScreenshot();
        }

        public void OnScreenshotTaken( byte[] data )
        {
            screenshotReady?.Invoke( data );
        }


        public virtual void SetPickInfo( global::Common.AR.PickInfo pickinfo )
        {
            pickInfo = pickinfo;
            // An ID above zero counts as a pick; zero, a negative ID or a null pickinfo closes the
            // callout.
            if ( pickinfo?.ID > 0 )
            {
                elementFilter?.SetMarked( pickinfo.ID );
                Device.BeginInvokeOnMainThread( () =>
                {
                    // The drawer shows a loading state until GetElementName's callback fills it
                    // from the result.
                    Callout3D.SetLoading();
                    Callout3D.Show( true );
                    GetElementName( pickinfo.ID, ( name, hasFiles ) =>
                    {
                        Callout3D?.SetFromResult( name, hasFiles );
                    } );
                } );
            }
            else
            {
                Device.BeginInvokeOnMainThread( () =>
                {
                    CloseCallout3D();
                } );
            }
        }

        /// <summary>
        /// This version only stores the ID in the selection and clears its name and external ID; it
        /// does not invoke the callback.
        /// </summary>
        public virtual void GetElementName( int elementID, Action<string, bool> callback )
        {
            ViewModel.Selection.ElementID = elementID;       // Set id
            ViewModel.Selection.ElementName = null;
            ViewModel.Selection.ElementExternalID = null;
        }

        public virtual void CreateCallout3D()
        {
            Callout3D = new Drawer
            {
                PrimaryButtonCommand = new Command( CreateRegistration ),
                FileStoreButtonCommand = new Command( OpenFileStore ),
                PeelButtonCommand = new Command( Peel ),
                InfoButtonCommand = new Command( OpenElementInfo ),
                PrimaryButtonEnabled = true,
                IsVisible = false,
            };
            grid.Children.Add( Callout3D, 0, 0 );
            grid.RaiseChild( Callout3D );
            // Moves the drawer far below the screen while it stays hidden, which keeps it out of
            // view until Show is called.
            Callout3D.TranslationY = 100000;
            Callout3D.BottomPadding = DependencyServiceFactory.AppUtils.GetSafeAreaInset().Bottom;

            if ( Device.Idiom == TargetIdiom.Tablet )
            {
                var dimensions = DependencyService.Get<IAppUtils>().GetDeviceDimensions();
                Callout3D.HorizontalOptions = LayoutOptions.Center;
                // On tablets the width is 80% of the shorter device side, e.g. 768 by 1024 gives
                // 614.4.
                Callout3D.WidthRequest = 0.8 * Math.Min( dimensions.Width, dimensions.Height );
            }
        }

        public virtual void CreateRegistration() { }

        /// <summary>
        /// Zero is the no-element value, matching the ID above zero check in SetPickInfo.
        /// </summary>
        public virtual void CloseCallout3D( bool animate = true )
        {
            Callout3D?.Hide( animate );
            if ( ViewModel.Selection != null )
                ViewModel.Selection.ElementID = 0;
            elementFilter?.SetMarked( 0 );
        }

        public void Peel()
        {
            // Hides the picked element in the filter and closes the drawer, but leaves
            // Selection.ElementID unchanged, unlike CloseCallout3D.
            ViewModel.Selection.AddElementToPeeling();
            if ( pickInfo?.ID > 0 )
                elementFilter.AddHidden( pickInfo.ID );
            Callout3D.Hide( true );
        }

        public virtual void OpenFileStore() { }
        public virtual void OpenElementInfo() { }

        public virtual Task<BIMProxy.ResponseRoom> GetBimRooms()
        {
            // The constructor awaits this for the room list, so a usable subclass has to override
            // it.
            throw new Exception( "No implementation" );
        }
    }
}
