/*
 * Records the completion of a work order carried out externally: a note, photos and, unless QR
 * check-in is on, the minutes spent. The constructor prefills the minutes from the work order.
 * GetFormItems builds the form and adds the time entry only in that non-QR case, and IsValid
 * applies the time rule under the same condition. Persist writes the values to WorkOrder and
 * clears the current work order from the saved user config. It then queues an
 * ItemIsCompletedExternal action in the outbox and fires the outbox.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net.Http;
using Common.Caching.Synchronization;
using Common.Controls;
using Common.Controls.Form;
using Common.Controls.Form.Entries;
using Common.Extensions;
using Common.Models;
using Common.Utilities;
using Common.ViewModels;
using Common.Views;
using FM.Common.Caching;
using FM.PreventiveMaintenance.Caching;
using FM.Service;
using FMApp.PreventiveMaintenance.Views;
using Newtonsoft.Json;
using Xamarin.Forms;

namespace FMApp.PreventiveMaintenance.ViewModels.EditWorkOrderAction {
   public class ExternalCompletedViewModel : PMActionViewModel {
      private String comment;
      /// <summary>
      /// -1 means no time has been entered. The constructor overwrites it only with a positive
      /// value from the work order.
      /// </summary>
      private int minutesRegistered = -1;
      private String timeAccountName;
      private int timeAccountMasterID;
      private ObservableCollection<PhotoFile> photos = new ObservableCollection<PhotoFile>();
      public ExternalCompletedViewModel(WorkOrderMobile workOrder) {
         WorkOrder = workOrder;
         // A work order that already has 30 minutes opens with 30 in the field. A value of 0 or
         // below keeps -1, which IsValid counts as missing.
         if (workOrder.MinutesRegistered > 0) MinutesRegistered = workOrder.MinutesRegistered;
      }

      public String Comment {
         get { return comment; }
         set {
            if (String.Equals(comment, value)) return;
            comment = value;
            OnPropertyChanged(nameof(Comment));
         }
      }

      public int MinutesRegistered { get { return minutesRegistered; } set { if (minutesRegistered == value) { return; } minutesRegistered = value; OnPropertyChanged(nameof(MinutesRegistered)); } }

      public String TimeAccountName { get { return timeAccountName; } set { if (String.Equals(timeAccountName, value)) { return; } timeAccountName = value; OnPropertyChanged(nameof(TimeAccountName)); } }

      public int TimeAccountMasterID { get { return timeAccountMasterID; } set { if (timeAccountMasterID == value) { return; } timeAccountMasterID = value; OnPropertyChanged(nameof(TimeAccountMasterID)); } }

      public ObservableCollection<PhotoFile> Photos { get { return photos; } set { if (Object.Equals(photos, value)) { return; } photos = value; OnPropertyChanged(nameof(Photos)); } }

      public override List<FormSection> GetFormItems(EditWorkOrderActionPage page) {
         SetupAddReportingFooter();
         List<FormSection> items = new List<FormSection>();
         items.Add(new FormSection {
            Title = "",
            Children = new List<FormEntry>() {
            new TextMultiLineFormEntry(this, nameof(Comment), "") {
               Label = Language.Translate("Note"),
               MinimumLines = 1
            },
            new PhotoFormEntry(page, this, nameof(Photos))
         }
         });

         // At this point the list holds only the section just created, so First() returns it.
         FormSection section = items.First();
         if (!UserCache.Instance.Settings.IsQRCheckInEnabled) {
            // Index 1 places the time entry between the note at index 0 and the photo entry. With
            // QR check-in enabled the entry is left out entirely, which matches IsValid skipping
            // the time check in that case.
            section.Children.Insert(1, new TimeDurationFormEntry(this, nameof(MinutesRegistered)) {
               Label = L.T("Time spent"),
               IsRequired = UserCache.Instance.Settings.TimeRegistrationRequired,
            });
         }
         // The add-reporting section appears only when IncludeAddReporting is true, after
         // SetupAddReportingFooter has run at the top of this method.
         if (IncludeAddReporting) {
            items.Add(new FormSection {
               Title = this.CompletionLabelText,
               Children = new List<FormEntry>() {
               new NavigateFormEntry(this,nameof(AddReportingProperty)) {
                  Label = this.CompletionButtonText,
                  CellAccessory = AccessoryType.Disclosure,
                  Clicked = () => { AddReporting(); },
                  Image = "Plus.png",
                  ImageTintColor = DaluxUtil.DaluxDarkGreenColor, LabelColor = DaluxUtil.DaluxDarkGreenColor
               }
            }
            });
         }
            return items;
      }

      /// <summary>
      /// Fetches the time accounts and pushes a picker listing them by name; the picker's handlers
      /// write the chosen account back. If the fetch or the page setup throws, the exception is
      /// caught and no picker opens.
      /// </summary>
      private async void TimeAccount_Tapped() {
         try {
            var accs = await WS.S.GetTimeAccountMobilesAsync();
            var page = new SelectItemPage(L.T("Select time account"), accs.Select(t => new ListItem {
               Data = t,
               Name = t.Name
            }).ToList());
            page.Cancelled += AccountCancelled;
            page.ItemSelected += AccountSelected;
            NavigateToPage(page);
         }catch(Exception) {
         }
      }

      private void AccountCancelled(Object sender, EventArgs e) {
         var page = sender as SelectItemPage;
         page.ItemSelected -= AccountSelected;
         PopPage();
      }

      private void AccountSelected(Object sender, ListItem e) {
         var page = sender as SelectItemPage;
         page.ItemSelected -= AccountSelected;
         // A null item, or one without Data, leaves the current account untouched, and the picker
         // is popped either way.
         if (e?.Data != null) {
            TimeAccountName = (e.Data as TimeAccountMobile).Name;
            TimeAccountMasterID = (e.Data as TimeAccountMobile).MasterID; 
         }
         PopPage();
      }

      protected override void Persist() {
         WorkOrder.MinutesRegistered = MinutesRegistered;
         WorkOrder.TimeAccountName = TimeAccountName;
         WorkOrder.TimeAccountMasterID = TimeAccountMasterID;

         WorkOrder.CompletionMessage = Comment?.Trim();
         WorkOrder.Photos = Photos.Select(x => new MobilePhoto { Data = x.EditedImageBytes }).ToList();

         //Update config
         UserCache.Instance.Config.CurrentWorkOrderMasterID = -1;
         UserCache.Instance.Config.Save();

         // Persist WO action
         var action = new WorkOrderAction(WorkOrder, WorkOrderMobileAction.ItemIsCompletedExternal);
         Outbox<WorkOrderAction>.Instance.AddAction(action);
         Outbox<WorkOrderAction>.Instance.Fire();
      }

      protected override bool IsValid(List<String> missingFields) {
         // With QR check-in enabled, this returns true without looking at the list, so entries
         // already in missingFields do not block the submit. Without QR check-in, time spent is
         // required only when TimeRegistrationRequired is set: -1 or 0 fail and 20 passes.
         if (!UserCache.Instance.Settings.IsQRCheckInEnabled) {
            if (MinutesRegistered <= 0 && UserCache.Instance.Settings.TimeRegistrationRequired) { missingFields.Add(Language.Translate("Time spent")); }
            return missingFields.Count == 0;
         }
         return true;
      }
   }
}
