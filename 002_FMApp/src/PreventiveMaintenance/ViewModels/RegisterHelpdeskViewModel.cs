/*
 * Collects a new helpdesk ticket for one object and queues it for sending. The constructor builds
 * a fresh HelpDeskMobile marked as new and as a create action, loads the topics that apply to the
 * object, and links the ticket to a room, building or building part according to the object's
 * type. The bound properties Description, PlacementDescription and Topic write straight into that
 * HelpDesk, and Photos collects the images. Send first checks that a topic is chosen. It then
 * copies the photo bytes into the ticket, queues it in the outbox and raises SendHandler; if the
 * check fails, it raises MissingFieldsHandler with the translated names of the missing fields
 * instead.
 */
using Common.Caching;
using Common.Caching.Synchronization;
using Common.Controls;
using Common.Models;
using Common.Utilities;
using Common.ViewModels;
using FM.Service;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using Xamarin.Forms;
using FM.Common.Caching;
using FM.PreventiveMaintenance.Caching;
using System.Collections.ObjectModel;

namespace FMApp.PreventiveMaintenance.ViewModels
{
    public class RegisterHelpdeskViewModel : ViewModelBase
    {
        /// <summary>
        /// Set once in the constructor; the Building property reads its BuildingMasterId when it
        /// first loads.
        /// </summary>
        public HelpdeskObjectInfo ObjectInfo;

        private ICommand _SendCommand;
        public ICommand SendCommand
        {
            get { return _SendCommand; }
            private set
            {
                // The equality guard skips the change notification when the same command is
                // assigned again.
                if (Equals(_SendCommand, value))
                {
                    return;
                }

                _SendCommand = value;
                OnPropertyChanged("SendCommand");
            }
        }


        private HelpDeskMobile _HelpDesk;
        public HelpDeskMobile HelpDesk
        {
            get { return _HelpDesk; }
            set
            {
                if (Equals(_HelpDesk, value))
                {
                    return;
                }

                _HelpDesk = value;
                // PlacementDescription and Description read through HelpDesk, so replacing the
                // ticket must also announce them, or bound fields would keep showing the old
                // ticket's text.
                OnPropertyChanged("PlacementDescription");
                OnPropertyChanged("Description");
                OnPropertyChanged("HelpDesk");
            }
        }

        private BuildingInfo _Building;
        public BuildingInfo Building
        {
            get
            {
                // Loaded on first read and kept afterwards; if the cache returns null, the lookup
                // runs again on the next read.
                if (_Building == null)
                {
                    _Building = FM.Common.Caching.BuildingCache.Instance.GetBuilding(this.ObjectInfo.BuildingMasterId);
                }
                return _Building;
            }
        }

        private FormattedString _FormattedDescription;
        public FormattedString FormattedDescription
        {
            get { return _FormattedDescription; }
            set
            {
                if (Equals(_FormattedDescription, value))
                {
                    return;
                }
                _FormattedDescription = value;
                OnPropertyChanged("FormattedDescription");
            }
        }

        private string _BuildingName = "Bygning 101";
        private string _EstateName = "Example Campus";
        private string _LocationName = "Exampletown";
        private string _RoomName = "Rum 1.002";

        private ObservableCollection<PhotoFile> _Photos;
        public ObservableCollection<PhotoFile> Photos
        {
            get { return _Photos; }
            set
            {
                if (Equals(_Photos, value))
                {
                    return;
                }

                _Photos = value;
                OnPropertyChanged("Photos");
            }
        }

        public RegisterHelpdeskViewModel(HelpdeskObjectInfo objectInfo)
        {
            ObjectInfo = objectInfo;

            // Built once from ObjectInfo; later changes to ObjectInfo do not refresh it.
            FormattedDescription = RpcUtilities.GetFormattedDescription(ObjectInfo);

            // The command has no can-execute check, so Send validates the form itself each time it
            // runs.
            this.SendCommand = new Command(this.Send);
            Photos = new ObservableCollection<PhotoFile>();

            this.PageTitle = L.T("New ticket");
            // The ticket must exist before the switch below, because each case writes a related
            // master ID into it.
            HelpDesk = new HelpDeskMobile { GUID = Guid.Empty.ToString(), HDStatus = HelpDeskStatusEnum.HDStatusRegisteredNew, Action = WorkOrderActionEnum.Create };
            AvailableTopics = FM.Common.Caching.TopicCache.Instance.GetTopics(objectInfo);
            // The placeholder topic has MasterId 0. Choosing it sets HelpDesk.TopicMasterId to 0,
            // which ValidateForm still reports as a missing Topic.
            if( AvailableTopics.Count == 0 )
            {
                // add special topic meaning no topics define
                AvailableTopics.Add(new TopicMobile { MasterId = 0, Name = L.T("No topics defined") } );
            }

            // Only these three object types set a related ID; for any other type, none of the
            // three is set.
            switch (objectInfo.ObjectType)
            {
                case CalbedexFmObjectTypeEnum.RoomMasterRecord:
                    HelpDesk.RelatedRoomMasterID = objectInfo.MasterID;
                    break;
                case CalbedexFmObjectTypeEnum.Building:
                    HelpDesk.RelatedBuildingMasterID = objectInfo.MasterID;
                    break;
                case CalbedexFmObjectTypeEnum.BuildingPart:
                    HelpDesk.RelatedBuildingPartMasterID = objectInfo.MasterID;
                    break;

            }
        }

        private void Send()
        {
            if (!ValidateForm(dispatchEvent: true))
            {
                return;
            }
            // The photo list is rebuilt on every send from each photo's EditedImageBytes, so edits
            // made after the last send are included.
            HelpDesk.Photos = Photos.Select(x => new MobilePhoto { Data = x.EditedImageBytes }).ToList();
            HelpDeskAction action = new HelpDeskAction(HelpDesk, HelpDeskMobileAction.Create);
            // The action is added before Fire so that it is already in the queue when the outbox
            // is triggered.
            Outbox<HelpDeskAction>.Instance.AddAction(action);
            Outbox<HelpDeskAction>.Instance.Fire(immediate: false);
            // Raised once the action is queued, not when the server confirms delivery.
            SendHandler?.Invoke(this, EventArgs.Empty);
        }

        public event EventHandler SendHandler;
        public event EventHandler<List<string>> MissingFieldsHandler;

        private bool ValidateForm(bool dispatchEvent = true)
        {
            List<string> mandatoryFieldsWithErrors = new List<string>();
            // A value of 0 or below counts as no topic. That covers a ticket where no topic was
            // ever picked and the 0 placeholder.
            if( this.HelpDesk.TopicMasterId <= 0)
            {
                mandatoryFieldsWithErrors.Add(Language.Translate("Topic"));
            }

            if( mandatoryFieldsWithErrors.Count > 0 )
            {
                // Raised only when at least one field is missing. The list holds translated field
                // labels for display.
                MissingFieldsHandler?.Invoke(this, mandatoryFieldsWithErrors);
            }

            return (mandatoryFieldsWithErrors.Count == 0);
        }

        public string PlacementDescription
        {
            get { return HelpDesk?.PlacementDescription; }
            set
            {
                // The new value is compared with the current one, which is null when HelpDesk is
                // null; in that case the setter stores nothing and raises no notification.
                if (string.Equals(PlacementDescription, value, StringComparison.Ordinal))
                {
                    return;
                }
                if (HelpDesk != null)
                {
                    HelpDesk.PlacementDescription = value;
                    OnPropertyChanged("PlacementDescription");
                }
            }
        }

        public string Description
        {
            // Returns an empty string when there is no ticket or no text, whereas
            // PlacementDescription returns null in that case.
            get { return HelpDesk?.Description ?? ""; }
            set
            {
                if (string.Equals(Description, value, StringComparison.Ordinal))
                {
                    return;
                }
                if (HelpDesk != null)
                {
                    HelpDesk.Description = value;
                    OnPropertyChanged("Description");
                }
            }
        }

        public string BuildingName
        {
            get
            {
                return this._BuildingName;
            }
            set
            {
                // String == compares ordinally, so a change only in letter case still counts as a
                // change.
                if (value == this._BuildingName)
                {
                    return;
                }

                this._BuildingName = value;
                this.OnPropertyChanged("BuildingName");
            }
        }

        public string EstateName
        {
            get
            {
                return this._EstateName;
            }
            set
            {
                if (value == this._EstateName)
                {
                    return;
                }

                this._EstateName = value;
                this.OnPropertyChanged("EstateName");
            }
        }

        public string LocationName
        {
            get
            {
                return this._LocationName;
            }
            set
            {
                if (value == this._LocationName)
                {
                    return;
                }

                this._LocationName = value;
                this.OnPropertyChanged("LocationName");
            }
        }

        public string RoomName
        {
            get
            {
                return this._RoomName;
            }
            set
            {
                if (value == this._RoomName)
                {
                    return;
                }

                this._RoomName = value;
                this.OnPropertyChanged("RoomName");
            }
        }

        private string _AssetName;
        public string AssetName
        {
            get
            {
                return this._AssetName;
            }
            set
            {
                if (value == this._AssetName)
                {
                    return;
                }

                this._AssetName = value;
                this.OnPropertyChanged("AssetName");
            }
        }

        public string TopicName
        {
            get { return Topic?.Name; }
        }

        private TopicMobile _Topic;
        public TopicMobile Topic
        {
            get
            {
                return this._Topic;
            }
            set
            {
                if (Equals(this._Topic, value))
                {
                    return;
                }
                this._Topic = value;
                OnPropertyChanged("Topic");
                // The chosen topic's MasterId is written into the ticket, and clearing the topic
                // writes 0, which validation rejects. TopicName is announced afterwards because it
                // is derived from Topic.
                HelpDesk.TopicMasterId  = this._Topic?.MasterId ?? 0;
                OnPropertyChanged("TopicName");
            }
        }


        /// <summary>
        /// A plain field with no change notification, filled once in the constructor and never
        /// empty afterwards.
        /// </summary>
        public List<TopicMobile> AvailableTopics;
    }
}
