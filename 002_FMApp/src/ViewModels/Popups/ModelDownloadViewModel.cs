/*
 * Drives a popup that downloads a BIM building model while showing progress, errors or success. It
 * is built from either a selection or a bare building base ID. Start asks the web service for a
 * site ID, then passes it to the loader with callbacks for completion, failure and progress.
 * Success is dispatched through CheckSucceeded, while Stop and load failures both go through
 * Abort.
 */
using System;
using System.Linq;
using System.Xml.Linq;

using FM.Service;

using Common.BimEngine;
using Common.ViewModels;
using BaseFloor = Common.BimEngine.BaseFloor;
using Common.Utilities;
using FMApp.DependencyServices;

namespace FMApp.ViewModels.Popups
{
    class ModelDownloadViewModel : ActivityPopupViewModelBase
    {
        public BimSelection Selection
        {
            get => selection;
            set
            {
                if (Object.Equals(selection, value))
                    return;
                selection = value;
                OnPropertyChanged(nameof(Selection));
            }
        }

        public Int32 BIMBuildingBaseID
        {
            get => bimBuildingBaseID;
            set
            {
                if (bimBuildingBaseID == value)
                    return;
                bimBuildingBaseID = value;
                OnPropertyChanged(nameof(BIMBuildingBaseID));
            }
        }
        /// <summary>
        /// Only read when Selection is null; the selection constructor leaves it at -1.
        /// </summary>
        private Int32 bimBuildingBaseID = -1;
        private BimSelection selection;
        private Boolean getRooms;
        private Boolean gotRooms;
        private Boolean gotModel;

        public ModelDownloadViewModel(BimSelection selection)
        {
            Selection = selection;
            // The selection and its Building must be non-null here, or construction throws.
            HeaderLabel = Selection.Building.Name;
            ShowProgress = false;
        }

        public ModelDownloadViewModel(Int32 bimBuildingBaseID)
        {
            BIMBuildingBaseID = bimBuildingBaseID;
            ShowProgress = false;
        }

        public override void Start()
        {
            ButtonLabel = L.T("Cancel");
            Label = L.T("Downloading model...");

            IsBusy = true;
            // Prefers the selection's ID and falls back to BIMBuildingBaseID when no selection was
            // given; Abort resolves the ID the same way so it targets the same download.
            var buildingBaseID = Selection?.BuildingBaseID ?? BIMBuildingBaseID;
            WS.S.BeginGetSiteID(delegate(Exception e, XElement x)
            {
                // The loader has not been started on this path, so no abort is requested.
                IsBusy = false;
                HeaderLabel = L.T("Error");
                Label = e.Message;
                ButtonLabel = L.T("OK");
            }, delegate(Int32 r)
            {
                Loader.Download(WS.Bim, r, buildingBaseID, false, false,
                    delegate
                    {
                        gotModel = true;
                        CheckSucceeded();
                    },
                    delegate(String e)
                    {
                        IsBusy = false;
                        HeaderLabel = L.T("Error");
                        Label = e;
                        ButtonLabel = L.T("OK");
                        Abort();
                    },
                    delegate(Int32 done, Int32 total)
                    {
                        // The label shows the item in progress, so done=0 of total=5 reads "1 of
                        // 5"; Math.Min stops done=5 from reading "6 of 5". The bar uses done
                        // itself, running 0.0 to 1.0.
                        var progress = Math.Min(total, done + 1);
                        Label = L.T("Downloading model...") + " " + String.Format(L.T("{0} of {1}"), progress, total);
                        ShowProgress = true;
                        SetProgress((Double)done / total);
                    }
                );
            });
        }

        private void CheckSucceeded()
        {
            if (!gotModel)
                return;
            // With getRooms false, the room flag is ignored and the model alone completes the
            // download.
            if (!getRooms || gotRooms)
            {
                IsBusy = false;
                DispatchSucceededEvent();
            }
        }

        public override void Stop()
        {
            Abort();
        }

        private void Abort()
        {
            IsBusy = false;
            ShowProgress = false;
            Loader.RequestAbort(Selection?.BuildingBaseID ?? BIMBuildingBaseID);
        }
    }
}
