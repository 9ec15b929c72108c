/*
 * Decides which follow-up actions a scanned QR code offers and keeps the scanned object's
 * description current for the page. The constructor stores the object and formats its description.
 * Initialize then publishes a first action list built from the user's cached settings and, when
 * online, asks the server for the scan result. The server reply either raises OnError, asks the
 * page to open a building's assets, or replaces the object, description and action list.
 * ActionsUpdated handlers must be attached before Initialize runs, since the local list is raised
 * synchronously inside it.
 */
using System;
using System.Collections.Generic;
using Common.Utilities;
using FM.Service;
using FM.Common.Caching;
using Common.ViewModels;
using Common.Extensions;
using Common.DependencyServices;
using Xamarin.Forms;

namespace FMApp.Common.ViewModels
{
    public class QrResultViewModel : ViewModelBase
    {
        public QrResultViewModel(HelpdeskObjectInfo helpdeskObject)
        {
            PageTitle = L.T("QR code info");
            HelpdeskObject = helpdeskObject;
            FormattedDescription = RpcUtilities.GetFormattedDescription(HelpdeskObject);
        }

        /// <summary>
        /// Building a local list first lets the page show actions without a connection. With no
        /// internet this list is final and no error is raised.
        /// </summary>
        public void Initialize()
        {
            var actions = new List<QrActionEnum>();

            var settings = UserCache.Instance.Settings;
            if (HelpdeskObject.ObjectType == CalbedexFmObjectTypeEnum.Building)
            {
                if (settings.HasBuildingPartsAccess || settings.IsExternal)
                    actions.Add(QrActionEnum.ShowAsset); // Enables the user to see the used assets
            }
            if (settings.HasHelpdeskAccess || settings.AllowEditHelpDesk || settings.AllowEditPreventiveMaintenance)
                actions.Add(QrActionEnum.RegisterHelpdesk);
            // External users never get CreateWorkOrder from this local list, even when they have
            // preventive maintenance edit rights.
            if (settings.AllowEditPreventiveMaintenance && !settings.IsExternal)
                actions.Add(QrActionEnum.CreateWorkOrder);

            // Present the actions (this may change if new info is available)
            NotifyActionsChanged(actions);

            if (DependencyServiceFactory.AppUtils.IsInternetAvailable())
            {
                WS.S.BeginGetQrScanResult(HelpdeskObject.MasterID, HelpdeskObject.ObjectType, ErrorReceived, UpdateQrObject);
            }
        }

        #region Events

        /// <summary>
        /// Set only by a successful reply, including one that lacks an object and so ends in an
        /// error. A failed request leaves it false.
        /// </summary>
        public bool ResponseReceived = false;

        public event EventHandler<string> OnError;
        public event EventHandler<QrActionEnum> ExecuteAction;
        public event EventHandler<List<QrActionEnum>> ActionsUpdated;

        #endregion

        #region Server response

        /// <summary>
        /// Both the exception and the XML are dropped, so subscribers get an empty message.
        /// </summary>
        void ErrorReceived(Exception e, System.Xml.Linq.XElement xml)
        {
            DispatchError();
        }

        void DispatchError()
        {
            OnError?.Invoke(this, "");
        }

        void UpdateQrObject(QrScanResult result)
        {
            ResponseReceived = true;

            if (result.HelpdeskObject == null)
            {
                DispatchError();
                return;
            }

            HelpdeskObject = result.HelpdeskObject;

            // A building skips the description and action updates and asks the page to open its
            // assets at once.
            if (result.HelpdeskObject.ObjectType == CalbedexFmObjectTypeEnum.Building)
            {
                ExecuteAction?.Invoke(this, QrActionEnum.ShowAsset);
                return;
            }

            FormattedDescription = RpcUtilities.GetFormattedDescription(HelpdeskObject);
            NotifyActionsChanged(result.Actions);
        }


        #endregion

        private void NotifyActionsChanged(List<QrActionEnum> actions)
        {
            ActionsUpdated?.Invoke(this, actions);
        }

        #region Helpers

        /// <summary>
        /// Any action not listed maps to an empty string.
        /// </summary>
        public string ActionToString(QrActionEnum action)
        {
            switch (action)
            {
                case QrActionEnum.ShowAsset:
                    return L.T("Open asset");
                case QrActionEnum.CreateWorkOrder:
                    return L.T("Create workorder");
                case QrActionEnum.RegisterHelpdesk:
                    return L.T("Register helpdesk");
            }
            return "";
        }

        #endregion

        #region Notifications

        private FormattedString _FormattedDescription;
        private HelpdeskObjectInfo _HelpdeskObject;

        public FormattedString FormattedDescription
        {
            get { return _FormattedDescription; }
            set
            {
                if (object.Equals(value, _FormattedDescription))
                    return;
                _FormattedDescription = value;
                OnPropertyChanged();
            }
        }

        public HelpdeskObjectInfo HelpdeskObject
        {
            get { return _HelpdeskObject; }
            set
            {
                if (object.Equals(value, _HelpdeskObject))
                    return;
                _HelpdeskObject = value;
                OnPropertyChanged();
            }
        }

        #endregion

    }
}
