/*
 * Collects the closing details a worker submits after a dispatcher has accepted their completion
 * of a work order: a note, a chosen time account, the minutes spent and photos. GetFormItems binds
 * form entries to the properties by name. The time-account entry opens a picker page, and that
 * page's handlers write the chosen account back into the properties. IsValid gates the submit.
 * Persist then copies the values onto the shared WorkOrder and queues an
 * EmployeeCompletionAcceptedByDispatcher action in the outbox, firing the outbox straight away.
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
   public class EmployeeCompletionAcceptedByDispatcherViewModel : PMActionViewModel {
      private string comment;
      /// <summary>
      /// -1 marks that nothing has been entered yet. IsValid treats any value of zero or below as
      /// missing, and Persist copies the value unchanged, so an untouched field writes -1 to the
      /// work order.
      /// </summary>
      private int minutesRegistered = -1;
      private string timeAccountName;
      private int timeAccountMasterID;
      /// <summary>
      /// Starts as an empty collection, so Persist can project it without a null check.
      /// </summary>
      private ObservableCollection<PhotoFile> photos = new ObservableCollection<PhotoFile>();
      public EmployeeCompletionAcceptedByDispatcherViewModel(WorkOrderMobile workOrder) {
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

      /// <summary>
      /// Each setter returns early on an equal value, so assigning the same value raises no
      /// PropertyChanged.
      /// </summary>
      public int MinutesRegistered { get { return minutesRegistered; } set { if (minutesRegistered == value) { return; } minutesRegistered = value; OnPropertyChanged(nameof(MinutesRegistered)); } }

      public String TimeAccountName { get { return timeAccountName; } set { if (String.Equals(timeAccountName, value)) { return; } timeAccountName = value; OnPropertyChanged(nameof(TimeAccountName)); } }

      public int TimeAccountMasterID { get { return timeAccountMasterID; } set { if (timeAccountMasterID == value) { return; } timeAccountMasterID = value; OnPropertyChanged(nameof(TimeAccountMasterID)); } }

      public ObservableCollection<PhotoFile> Photos { get { return photos; } set { if (Object.Equals(photos, value)) { return; } photos = value; OnPropertyChanged(nameof(Photos)); } }

      public override List<FormSection> GetFormItems(EditWorkOrderActionPage page) {
         // Called on every build, before IncludeAddReporting is read below.
         SetupAddReportingFooter();
         List<FormSection> items = new List<FormSection>();
         items.Add(new FormSection {
            Title = "",
            Children = new List<FormEntry>() {
            new TextMultiLineFormEntry(this, nameof(Comment), "") {
               Label = Language.Translate("Note"),
               MinimumLines = 1
            },
            new NavigateFormEntry(this, nameof(TimeAccountName)) {
               Label = Language.Translate("Time account"),
               Orientation = NavigateFormEntry.CellOrientation.Vertical,
               Clicked = () => { TimeAccount_Tapped(); }
            },
            new TimeDurationFormEntry(this, nameof(MinutesRegistered)) {
               Label = L.T("Time spent"),
               IsRequired = UserCache.Instance.Settings.TimeRegistrationRequired,
            },
            new PhotoFormEntry(page, this, nameof(Photos))
         }
         });

         // The add-reporting section appears only when IncludeAddReporting is true; otherwise the
         // form has the single first section.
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
      /// Fetches the time accounts from the web service and wraps each one in a ListItem that
      /// carries the account as Data and its name for display, then pushes a picker page. If the
      /// fetch or the page setup throws, the exception is caught and no picker opens, so the
      /// current account stays as it was.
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
         } catch (Exception) {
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
         // A null item, or one without Data, leaves the current account untouched, but the picker
         // is still popped.
         if (e?.Data != null) {
            TimeAccountName = (e.Data as TimeAccountMobile).Name;
            TimeAccountMasterID = (e.Data as TimeAccountMobile).MasterID;
         }
         PopPage();
      }

      /// <summary>
      /// The values are written onto WorkOrder before the action is built from it. The comment is
      /// trimmed, and a null comment stays null. Each photo is reduced to its edited image bytes.
      /// </summary>
      protected override void Persist() {
         WorkOrder.MinutesRegistered = MinutesRegistered;
         WorkOrder.TimeAccountName = TimeAccountName;
         WorkOrder.TimeAccountMasterID = TimeAccountMasterID;

         WorkOrder.CompletionMessage = Comment?.Trim();
         WorkOrder.Photos = Photos.Select(x => new MobilePhoto { Data = x.EditedImageBytes }).ToList();

         // Persist WO action
         var action = new WorkOrderAction(WorkOrder, WorkOrderMobileAction.EmployeeCompletionAcceptedByDispatcher);
         Outbox<WorkOrderAction>.Instance.AddAction(action);
         Outbox<WorkOrderAction>.Instance.Fire();
      }

      protected override bool IsValid(List<String> missingFields) {
         // Time spent is demanded only when the TimeRegistrationRequired setting is on. With that
         // setting on, an untouched -1 or a 0 adds "Time spent", while 45 passes. The method
         // returns false whenever the list holds any entry, including entries added before this
         // call.
         if (MinutesRegistered <= 0 && UserCache.Instance.Settings.TimeRegistrationRequired) { missingFields.Add(Language.Translate("Time spent")); }
         return missingFields.Count == 0;
      }
   }
}
