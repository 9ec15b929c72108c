/*
 * Collects a note and photos for a work order and queues it as a SendToDispatcher action. The
 * single untitled form section binds a multi-line text entry to Comment and a photo entry to
 * Photos by property name. Persist moves the trimmed note into CompletionMessage and rebuilds the
 * work order's photos from the edited image bytes. It then adds a WorkOrderAction to the shared
 * outbox and fires it. No field is required.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Common.Caching.Synchronization;
using Common.Controls.Form;
using Common.Models;
using Common.Utilities;
using FM.Service;
using FM.PreventiveMaintenance.Caching;
using FMApp.PreventiveMaintenance.Views;
namespace FMApp.PreventiveMaintenance.ViewModels.EditWorkOrderAction
{
    public class ExternalSendToDispatcherViewModel : PMActionViewModel
    {
        public ExternalSendToDispatcherViewModel(WorkOrderMobile workOrder)
        {
            WorkOrder = workOrder;
        }

        private string comment;
        public string Comment
        {
            get => comment;
            set
            {
                if (string.Equals(comment, value, StringComparison.Ordinal))
                    return;
                comment = value;
                OnPropertyChanged(nameof(Comment));
            }
        }

        private ObservableCollection<PhotoFile> photos = new ObservableCollection<PhotoFile>();
        public ObservableCollection<PhotoFile> Photos
        {
            get => photos;
            set
            {
                // ObservableCollection does not override Equals, so this is a reference check.
                // Only assigning a different collection raises PropertyChanged for Photos; adding
                // to the current collection notifies through the collection itself.
                if (Equals(photos, value))
                    return;
                photos = value;
                OnPropertyChanged(nameof(Photos));
            }
        }

        public override List<FormSection> GetFormItems(EditWorkOrderActionPage page)
        {
            return new List<FormSection>
            {
                new FormSection
                {
                    Title = "",
                    Children = new List<FormEntry>
                    {
                        new global::Common.Controls.Form.Entries.TextMultiLineFormEntry(this, nameof(Comment), "")
                        {
                            // The label passes through Language.Translate. MinimumLines = 1 keeps
                            // the multi-line entry at one line or more.
                            Label = Language.Translate("Note"), MinimumLines = 1
                        },
                        new global::Common.Controls.Form.Entries.PhotoFormEntry(page, this, nameof(Photos))
                    }
                }
            };
        }

        protected override void Persist()
        {
            WorkOrder.CompletionMessage = Comment?.Trim();
            WorkOrder.Photos = Photos.Select(x => new MobilePhoto
            {
                Data = x.EditedImageBytes
            }).ToList();
            // The action is built from the same WorkOrder instance whose CompletionMessage and
            // Photos were just overwritten, so it carries those values.
            var action = new WorkOrderAction(WorkOrder, WorkOrderMobileAction.SendToDispatcher);
            Outbox<WorkOrderAction>.Instance.AddAction(action);
            Outbox<WorkOrderAction>.Instance.Fire();
        }
		
        protected override bool IsValid(List<string> missingFields) => true;
    }
}
