/*
 * Runs the augmented-reality alignment screen for a selected BIM element and its model. Outside
 * code pushes engine states into SetARStatus, and each state sets IsAligning and the page-status
 * fields. While aligning, an IsTracking update runs UpdateProgress. That method polls AR.GetStatus
 * and moves the screen from searching for the floor, to the floor found with accept enabled, to
 * StopAlignment once the status reports Done. Bound commands stop or restart alignment, nudge the
 * floor height and close the page. Each of these raises an event for the hosting page to react to.
 */
using Common.AR;
using static Common.BimEngine.Loader;
using System;
using System.Collections.Generic;
using System.Linq;
using Common.ViewModels;
using System.Diagnostics;
using Common.Utilities;
using FM.Service;
using System.Xml.Linq;
using System.Windows.Input;

namespace FMApp.Common.ViewModels
{
    public class ARViewModel : ViewModelBase
    {
        /// <summary>
        /// Static, so every ARViewModel shares one instance. It is created only when still null,
        /// and whatever alignment state it holds carries over to later view models, which is why
        /// StartAlignment checks Done before restarting.
        /// </summary>
        public static AugmentedReality AR { get; private set; }

        private FMApp.DependencyServices.BimSelection _Selection;
        public FMApp.DependencyServices.BimSelection Selection
        {
            get => _Selection;
            private set
            {
                if (Equals(_Selection, value))
                {
                    return;
                }
                _Selection = value;
                OnPropertyChanged(nameof(Selection));
            }
        }

        private LoadedModelData _FreeModelData;
        public LoadedModelData FreeModelData
        {
            get => _FreeModelData;
            private set
            {
                if (Equals(_FreeModelData, value))
                {
                    return;
                }
                _FreeModelData = value;
                OnPropertyChanged(nameof(FreeModelData));
            }
        }

        private int _ViewFilterID;
        public int ViewFilterID
        {
            get => _ViewFilterID;
            private set
            {
                if (_ViewFilterID == value)
                {
                    return;
                }
                _ViewFilterID = value;
                OnPropertyChanged(nameof(ViewFilterID));
            }
        }

        private bool _IsAligning;
        public bool IsAligning
        {
            get => _IsAligning;
            private set
            {
                if (_IsAligning == value)
                {
                    return;
                }
                _IsAligning = value;
                OnPropertyChanged(nameof(IsAligning));
            }
        }

        private bool _Debug;
        public bool Debug
        {
            get => _Debug;
            private set
            {
                if (_Debug == value)
                {
                    return;
                }
                _Debug = value;
                // DebugModeEnabled is a computed alias of Debug, so it must be raised here or
                // bindings to it would keep the old value.
                OnPropertyChanged(nameof(DebugModeEnabled));
                OnPropertyChanged(nameof(Debug));
            }
        }

        private string _StatusMessage;
        public string StatusMessage
        {
            get => _StatusMessage;
            set
            {
                if (string.Equals(_StatusMessage, value, StringComparison.Ordinal))
                {
                    return;
                }
                _StatusMessage = value;
                OnPropertyChanged(nameof(StatusMessage));
                // StatusMessageEnabled is derived from this text and has no setter of its own, so
                // it is raised together with StatusMessage.
                OnPropertyChanged(nameof(StatusMessageEnabled));
            }
        }

        /// <summary>
        /// True only for text that contains a non-whitespace character. SetARStatus sets the
        /// message to null on every call, which makes this false until a new message is set.
        /// </summary>
        public bool StatusMessageEnabled => !string.IsNullOrWhiteSpace(StatusMessage);

        private string _DebugText;
        public string DebugText
        {
            get => _DebugText;
            set
            {
                if (string.Equals(_DebugText, value, StringComparison.Ordinal))
                {
                    return;
                }
                _DebugText = value;
                OnPropertyChanged(nameof(DebugText));
                OnPropertyChanged(nameof(DebugModeEnabled));
            }
        }

        /// <summary>
        /// Guard set around the offset change and the AdjustFloorHeight call. Any re-entrant
        /// increase or decrease during that window returns without changing anything.
        /// </summary>
        private bool processingHeightOffset;
        /// <summary>
        /// Net count of floor-height steps since the last StartAlignment reset it to 0. For
        /// example, two increases and one decrease give 1. The public setter only stores the value
        /// and does not call AdjustFloorHeight.
        /// </summary>
        private int _HeightOffset;
        public int HeightOffset
        {
            get => _HeightOffset;
            set
            {
                if (_HeightOffset == value)
                {
                    return;
                }
                _HeightOffset = value;
                OnPropertyChanged(nameof(HeightOffset));
            }
        }

        public bool DebugModeEnabled => Debug;

        private bool _AcceptAlignmentEnabled;
        public bool AcceptAlignmentEnabled
        {
            get => _AcceptAlignmentEnabled;
            set
            {
                if (_AcceptAlignmentEnabled == value)
                {
                    return;
                }
                _AcceptAlignmentEnabled = value;
                OnPropertyChanged(nameof(AcceptAlignmentEnabled));
            }
        }

        private bool _RealignmentEnabled;
        public bool RealignmentEnabled
        {
            get => _RealignmentEnabled;
            set
            {
                if (_RealignmentEnabled == value)
                {
                    return;
                }
                _RealignmentEnabled = value;
                OnPropertyChanged(nameof(RealignmentEnabled));
            }
        }

        /// <summary>
        /// CloseIcon depends on ShowNoData but is not raised when ShowNoData changes, so
        /// SetARStatus raises it explicitly at its end.
        /// </summary>
        public string CloseIcon => ShowNoData ? "CloseBlack.png" : "CloseWhite.png";

        private ICommand _StopAligningCommand;
        public ICommand StopAligningCommand
        {
            get => _StopAligningCommand;
            private set
            {
                if (Equals(_StopAligningCommand, value))
                {
                    return;
                }
                _StopAligningCommand = value;
                OnPropertyChanged(nameof(StopAligningCommand));
            }
        }

        private ICommand _RealigningCommand;
        public ICommand RealigningCommand
        {
            get => _RealigningCommand;
            private set
            {
                if (Equals(_RealigningCommand, value))
                {
                    return;
                }
                _RealigningCommand = value;
                OnPropertyChanged(nameof(RealigningCommand));
            }
        }

        private ICommand _IncreaseOffsetCommand;
        public ICommand IncreaseOffsetCommand
        {
            get => _IncreaseOffsetCommand;
            private set
            {
                if (Equals(_IncreaseOffsetCommand, value))
                {
                    return;
                }
                _IncreaseOffsetCommand = value;
                OnPropertyChanged(nameof(IncreaseOffsetCommand));
            }
        }

        private ICommand _DecreaseOffsetCommand;
        public ICommand DecreaseOffsetCommand
        {
            get => _DecreaseOffsetCommand;
            private set
            {
                if (Equals(_DecreaseOffsetCommand, value))
                {
                    return;
                }
                _DecreaseOffsetCommand = value;
                OnPropertyChanged(nameof(DecreaseOffsetCommand));
            }
        }

        private ICommand _CloseCommand;
        public ICommand CloseCommand
        {
            get => _CloseCommand;
            private set
            {
                if (Equals(_CloseCommand, value))
                {
                    return;
                }
                _CloseCommand = value;
                OnPropertyChanged(nameof(CloseCommand));
            }
        }

        /// <summary>
        /// Raised for the hosting page with EventArgs.Empty. Each is invoked null-conditionally, so
        /// having no subscribers is fine.
        /// </summary>
        public event EventHandler AlignmentStopped;
        public event EventHandler AlignmentStarted;
        public event EventHandler AlignmentChanged;
        public event EventHandler FoundFloor;
        public event EventHandler PageClosed;
        public event EventHandler Close3DCallout;

        /// <summary>
        /// Only the first constructed view model creates AR. Setting the Starting status makes
        /// IsAligning true, so the first IsTracking update is processed rather than ignored.
        /// </summary>
        public ARViewModel(DependencyServices.BimSelection selection, LoadedModelData modelData, int viewFilterID)
        {
            if (AR == null)
            {
                AR = new AugmentedReality();
            }

            Selection = selection;
            FreeModelData = modelData;
            ViewFilterID = viewFilterID;

            SetARStatus(ARStatus.Starting);

            StopAligningCommand = new Xamarin.Forms.Command(StopAlignment);
            RealigningCommand = new Xamarin.Forms.Command(StartAlignment);
            IncreaseOffsetCommand = new Xamarin.Forms.Command(IncreaseFloorHeight);
            DecreaseOffsetCommand = new Xamarin.Forms.Command(DecreaseFloorHeight);
            CloseCommand = new Xamarin.Forms.Command(ClosePage);
        }

        /// <summary>
        /// Reached from StopAligningCommand and from UpdateProgress when the status is Done. The UI
        /// flags and the AlignmentStopped event come first, then the engine is completed.
        /// </summary>
        private void StopAlignment()
        {
            StatusMessage = L.T("Calibration is done");
            IsAligning = false;
            AcceptAlignmentEnabled = false;
            RealignmentEnabled = true;
            AlignmentStopped?.Invoke(this, EventArgs.Empty);
            var status = AR.GetStatus();
            // True when the status is null or Done is false. When UpdateProgress calls this
            // because the status is already Done, CompleteAlignment is not called a second time.
            if (status?.Done != true)
            {
                AR.CompleteAlignment();
            }
        }

        /// <summary>
        /// Bound to RealigningCommand. It resets HeightOffset to 0 without calling
        /// AdjustFloorHeight, and restarts the engine only when the previous alignment reports
        /// Done. A null status causes no restart.
        /// </summary>
        private void StartAlignment()
        {
            IsAligning = true;
            AcceptAlignmentEnabled = false;
            RealignmentEnabled = false;
            AlignmentStarted?.Invoke(this, EventArgs.Empty);
            HeightOffset = 0;

            var status = AR.GetStatus();
            if (status?.Done ?? false)
            {
                AR.Restart();
            }
        }

        /// <summary>
        /// Called by UpdateProgress on every tracking update where the floor is found but alignment
        /// is not done. The haptic feedback and the FoundFloor event can therefore repeat on each
        /// such update.
        /// </summary>
        private void FloorFound()
        {
            AR.PerformHapticFeedback();
            AcceptAlignmentEnabled = true;
            RealignmentEnabled = false;

            FoundFloor?.Invoke(this, EventArgs.Empty);
        }

        private void ClosePage()
        {
            PageClosed?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Each call first clears StatusMessage and then sets IsAligning and the page status for
        /// the given state. Restarting leaves IsAligning unchanged.
        /// </summary>
        public void SetARStatus(ARStatus status)
        {
            // Clearing here wipes any move hint on every update, including tracking updates.
            // UpdateProgress then sets a fresh message.
            StatusMessage = null;

            switch (status)
            {
                case ARStatus.Starting:
                    IsAligning = true;
                    SetPageStatus(L.T("Starting TwinBIM..."));
                    break;
                case ARStatus.ARCoreNotSupported:
                    IsAligning = false;
                    SetPageStatus(L.T("TwinBIM could not be started"));
                    break;
                case ARStatus.NotInstalled:
                // NotInstalled and IsInstalled fall through to the same message and state.
                case ARStatus.IsInstalled:
                    IsAligning = false;
                    SetPageStatus(L.T("Please install ARCore to use TwinBIM"));
                    break;
                case ARStatus.CameraPermissionNotAvailable:
                    IsAligning = false;
                    SetPageStatus(L.T("TwinBIM needs access to the camera to work"));
                    break;
                case ARStatus.NotInRoom:
                    IsAligning = false;
                    SetPageStatus(L.T("Not inside room"), L.T("You need to be in the same room in reality and in the model on your device when you open TwinBIM."));
                    break;
                case ARStatus.Error:
                    IsAligning = false;
                    SetPageStatus(L.T("No room found"), L.T("A valid room could not be found at your currenct location. Please contact your administrator."));
                    break;
                case ARStatus.NoRoomInModel:
                    IsAligning = false;
                    SetPageStatus(L.T("No rooms in model"), L.T("Please contact your administrator."));
                    break;
                case ARStatus.RoomInModel:
                    IsAligning = false;
                    SetPageStatus(L.T("Room left"), L.T("Please restart TwinBIM from the 3D model to use it in this room."));
                    // Only this state also raises Close3DCallout.
                    Close3DCallout?.Invoke(this, EventArgs.Empty);
                    break;
                case ARStatus.Restarting:
                    SetPageStatus(L.T("Restarting..."));
                    break;
                case ARStatus.IsTracking:
                    // After StopAlignment sets IsAligning to false, tracking updates are ignored
                    // until StartAlignment sets it back. This early return also skips the
                    // CloseIcon notification below, but StatusMessage has already been cleared.
                    if (!IsAligning)
                    {
                        return;
                    }
                    // A null title and detail make ShowNoData false and clear NoDataText,
                    // NoDataDetail and IsBusy.
                    SetPageStatus(null);
                    UpdateProgress();
                    break;
            }

            // Raised after every state except an ignored IsTracking, because ShowNoData may have
            // just changed.
            OnPropertyChanged(nameof(CloseIcon));
        }

        /// <summary>
        /// The text is stored before the flag, so DebugModeEnabled is raised once by each setter.
        /// </summary>
        internal void SetDebugText(string text, bool debug)
        {
            DebugText = text;
            Debug = debug;
        }

        /// <summary>
        /// Each tap changes HeightOffset by 1 and passes the same step of 1 to AdjustFloorHeight,
        /// so the two stay in step.
        /// </summary>
        private void IncreaseFloorHeight()
        {
            if (processingHeightOffset)
            {
                return;
            }
            processingHeightOffset = true;
            HeightOffset++;
            AR?.AdjustFloorHeight(1);
            processingHeightOffset = false;
        }
        /// <summary>
        /// Mirror of IncreaseFloorHeight with a step of -1.
        /// </summary>
        private void DecreaseFloorHeight()
        {
            if (processingHeightOffset)
            {
                return;
            }
            processingHeightOffset = true;
            HeightOffset--;
            AR.AdjustFloorHeight(-1);
            processingHeightOffset = false;
        }
        /// <summary>
        /// Position in the two-entry hint list, cycling 0, 1, 0, and so on across calls.
        /// </summary>
        private int moveHintIndex;
        /// <summary>
        /// A hint is shown only when the status is null, or when neither the floor is found nor
        /// alignment is done. The index advances on every call, even when nothing is shown. For
        /// example, calls 1, 2 and 3 pick entries 0, 1 and 0.
        /// </summary>
        public void ShowMoveHint()
        {
            var statusMessageList = new List<string>() { L.T("Move around the room"), L.T("Point the camera at the floor") };
            var status = AR.GetStatus();
            if (status == null || (!status.FloorFound && !status.Done))
            {
                StatusMessage = statusMessageList[moveHintIndex];
            }
            // With two entries, (0 + 1) % 2 = 1 and (1 + 1) % 2 = 0.
            moveHintIndex = (moveHintIndex + 1) % statusMessageList.Count;
        }

        /// <summary>
        /// Three cases. A null status or no floor sets the searching message. A floor found but not
        /// done sets the move-and-rotate message and calls FloorFound. Done calls StopAlignment,
        /// which sets its own message. Done with the floor found matches neither of the first two
        /// branches. AlignmentChanged is raised in every case.
        /// </summary>
        private void UpdateProgress()
        {
            var status = AR.GetStatus();
            if (status == null || !status.FloorFound)
            {
                StatusMessage = L.T("Searching for floor");
            }
            else if (status.FloorFound && !status.Done)
            {
                StatusMessage = L.T("Move and rotate the model with your fingers");
                FloorFound();
            }
            // Checked independently of the branches above, so Done with FloorFound false first
            // sets the searching message, which StopAlignment then overwrites.
            if (status?.Done == true)
            {
                StopAlignment();
            }

            AlignmentChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// ShowNoData becomes true when either the title or the detail is non-empty. Because busy
        /// defaults to false, every call in this class clears IsBusy.
        /// </summary>
        private void SetPageStatus(string title, string detail = null, bool busy = false)
        {
            ShowNoData = !string.IsNullOrEmpty(title)
                         || !string.IsNullOrEmpty(detail);
            NoDataText = title;
            NoDataDetail = detail;
            IsBusy = busy;
        }

        /// <summary>
        /// ElementID is set and the name and external ID are cleared before the request, so the
        /// selection never pairs the new ID with old names. The callback must not be null, because
        /// it is invoked directly.
        /// </summary>
        public void GetElementName(int element, Action<string, AssetMobile, BIMElement> callback)
        {
            Selection.ElementID = element;
            Selection.ElementName = null;
            Selection.ElementExternalID = null;

            WS.S.BeginCheckBIMElementID(Selection.Building.BIM_BuildingBaseID, element, (Exception e, XElement x) =>
            {
            },
            (BIMCheckResult r) =>
            {
                // The name stored on the selection falls back to "BIM element". The callback
                // instead receives an empty string when there is no element, along with the asset
                // from AssetReport, which may be null.
                Selection.ElementExternalID = r.UniqueID;
                Selection.ElementName = r.BIMElement?.Name ?? "BIM element";
                callback.Invoke(
                r.BIMElement?.Name ?? "",
                r.AssetReport?.Asset,
                r.BIMElement);
            });
        }
    }
}
