/*
 * Gathers what is needed to approve an external order: a note, an execution date bounded by the
 * work order's EndDate deadline, an expected cost and photos. GetFormItems lays these out in three
 * sections, shows the deadline read-only, and binds the entries to the properties by name. IsValid
 * requires an execution date. Persist writes the values onto WorkOrder and queues an
 * ExternalApproveOrder action in the outbox, firing the outbox at once.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using Common.Caching.Synchronization;
using Common.Controls.Form;
using Common.Controls.Form.Entries;
using Common.Models;
using Common.Utilities;
using FM.PreventiveMaintenance.Caching;
using FM.Service;
using FMApp.PreventiveMaintenance.Views;
using Newtonsoft.Json;
using Xamarin.Forms;

namespace FMApp.PreventiveMaintenance.ViewModels.EditWorkOrderAction {
   public class ExternalApproveOrderViewModel : PMActionViewModel {
      private String comment;
      private ObservableCollection<PhotoFile> photos = new ObservableCollection<PhotoFile>();
      private double externalExpectedCost;
      private DateTime? _ExecutionDate;
      public ExternalApproveOrderViewModel(WorkOrderMobile workOrder) {
         WorkOrder = workOrder;
      }

      public String Comment {
         get { return comment; }
         set {
            if (String.Equals(comment, value)) return;
            comment = value;
            OnPropertyChanged(nameof(Comment));
         }
      }

      public ObservableCollection<PhotoFile> Photos {
         get { return photos; }
         set {
            if (Object.Equals(photos, value)) return;
            photos = value;
            OnPropertyChanged(nameof(Photos));
         }
      }

      public double ExternalExpectedCost { get { return externalExpectedCost; } set { if (externalExpectedCost == value) { return; } externalExpectedCost = value; OnPropertyChanged(nameof(ExternalExpectedCost)); } }

      /// <summary>
      /// The getter reports null both when nothing is stored and when the stored value has zero
      /// ticks (DateTime.MinValue), so a default date reads as unset.
      /// </summary>
      public DateTime? ExecutionDate { get { return (_ExecutionDate?.Ticks ?? 0L) == 0L ? default(DateTime?) : _ExecutionDate; } set {
            if (Equals(_ExecutionDate, value)) return;
            // Only the date part is kept, so a pick of 14:30 on some day is stored as midnight of
            // that day. A date later than WorkOrder.EndDate is rejected with an alert; it is not
            // stored and no change notification is raised. A null value compares false against
            // EndDate and so clears the date.
            if (value.HasValue) value = value.Value.Date;
            if (value > WorkOrder.EndDate) {
               ShowAlert(L.T("Invalid execution date title"), L.T("Execution date set after deadline"));
               return;
            }
            _ExecutionDate = value;
            OnPropertyChanged(nameof(ExecutionDate)); 
         } }

      public String DeadlineDisplayText {
         get {
            // The deadline is always formatted with the da-DK culture, so the month name appears
            // in Danish whatever the device language is.
            CultureInfo dkCulture = new CultureInfo("da-DK");
            return WorkOrder.EndDate.ToString("MMMM d yyyy", dkCulture);
         }
      }
      public override List<FormSection> GetFormItems(EditWorkOrderActionPage page) {
         List<FormSection> items = new List<FormSection>();
         items.Add(new FormSection() {
            Children = new List<FormEntry>() {
            new TextMultiLineFormEntry(this, nameof(Comment), "") {
               Label = Language.Translate("Note"),
               MinimumLines = 1
            },
         }
         });
         items.Add(new FormSection() {
            Children = new List<FormEntry>() {
               new LabelFormEntry() {
                  Label = L.T("Customer deadline"),
                  Value = DeadlineDisplayText
               },
               new DateFormEntry(this, nameof(ExecutionDate)) {
                  Label = L.T("Execution date"),
                  IsRequired = true,
                  MinimumDate = DateTime.Now,
                  MaximumDate = WorkOrder.EndDate
               },
               new FloatFormEntry(this, nameof(ExternalExpectedCost)) {
                  Label= L.T("Expected cost")
               }
            }
         });
         items.Add(new FormSection() {
            Children = new List<FormEntry>() {
               new PhotoFormEntry(page, this, nameof(Photos))
            }
         });
         return items;
      }

      protected override void Persist() {

         WorkOrder.CompletionMessage = Comment?.Trim();
         WorkOrder.ExternalExpectedCost = ExternalExpectedCost;
         // Without an execution date, the work order's existing ExecutionDate is left as it is.
         if (ExecutionDate.HasValue) WorkOrder.ExecutionDate = ExecutionDate.Value;
         WorkOrder.Photos = this.Photos.Select(x => new MobilePhoto { Data = x.EditedImageBytes }).ToList();
         //Save
         var action = new WorkOrderAction(WorkOrder, WorkOrderMobileAction.ExternalApproveOrder);
         Outbox<WorkOrderAction>.Instance.AddAction(action);
         Outbox<WorkOrderAction>.Instance.Fire();
      }

      protected override bool IsValid(List<String> missingFields) {
         // Any entries already in the list also make this return false.
         if (!ExecutionDate.HasValue) missingFields.Add(Language.Translate("Execution date"));

         return missingFields.Count == 0;
      }
   }
}
