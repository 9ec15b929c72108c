/*
 * Maps asset actions to display labels and back, picks icon data for a label, and sorts action
 * lists. Every lookup scans the private Actions table of (action, label) pairs, whose declaration
 * order is the sort order. Labels map back only on exact string equality with a table entry.
 * Misses fall back to a default label, AssetMobileAction.Unknown or default(ImageStruct).
 */
using System.Collections.Generic;
using System.Linq;

using FM.Assets.Caching;
using FMApp.Common.ViewModels;
using FM.PreventiveMaintenance.Utilities;
using Xamarin.Forms;
using Common.Utilities;
using System;

namespace FMApp.Assets.Utilities
{
  public static class AssetUtilities
  {
    public static string GetDisplayName(this AssetMobileAction action)
    {
      var result = Actions.FirstOrDefault(x => x.Item1 == action);
      // When the action has no tuple, result is null and the unknown-action label is returned.
      return result?.Item2 ?? L.T("Unknown action");
    }


    public static AssetMobileAction DisplayNameToAction(this string displayName)
    {
      var result = Actions.FirstOrDefault(x => x.Item2 == displayName);
      // Item1 is an enum, so the null-conditional yields a nullable value and an unmatched label
      // becomes Unknown.
      return result?.Item1 ?? AssetMobileAction.Unknown;
    }


    public static ImageStruct DisplayNameToImage(string displayName)
    {
      // Example: "Show service agreements" resolves to ServiceAgreements and returns Document.png,
      // black, secondary.
      var action = Actions.FirstOrDefault(x => x.Item2 == displayName)?.Item1 ?? AssetMobileAction.Unknown;

      switch (action)
      {
        case AssetMobileAction.CreateWorkOrder:
          return new ImageStruct { ImageSource = "ComposeFAB.png", ImageColor = Color.Green };

        case AssetMobileAction.CreateSpaceTicket:
          return new ImageStruct { ImageSource = "ComposeFAB.png", ImageColor = Color.Green };

        case AssetMobileAction.CreateReadings:
          return new ImageStruct { ImageSource = "ComposeFAB.png", ImageColor = Color.Green };

        case AssetMobileAction.WorkOrderHistory:
          return new ImageStruct { ImageSource = "InboxGrey.png", ImageColor = Color.Black, Secondary = true };

        case AssetMobileAction.ServiceAgreements:
          return new ImageStruct { ImageSource = "Document.png", ImageColor = Color.Black, Secondary = true };

        case AssetMobileAction.RecurringWorkOrders:
          return new ImageStruct { ImageSource = "RecurringWorkOrder.png", ImageColor = Color.Black, Secondary = true };

        case AssetMobileAction.UpcomingWorkOrders:
          return new ImageStruct { ImageSource = "ScheduledWorkOrder.png", ImageColor = Color.Black, Secondary = true };

        default:
          // EditAsset, DeleteAsset and unmatched labels end up here.
          return default(ImageStruct);
      }
    }


    public static string[] GetSortedList(List<AssetMobileAction> actions)
    {
      // The sort order is the order in which the actions are declared in the Actions list.
      // We need the display name, otherwise we could sort on the enum directly.
      if (!actions.Any())
        return new string[0];

      // OrderBy is stable, so duplicates and actions missing from the table (sorted last) keep
      // their input order. Example: [DeleteAsset, CreateWorkOrder] gets keys 8 and 2 and becomes
      // CreateWorkOrder first.
      var sorted = actions.OrderBy(GetSortOrder);
      return sorted.Select(x => x.GetDisplayName()).ToArray();
    }


    private static int GetSortOrder(AssetMobileAction action)
    {
      var result = Actions.FirstOrDefault(x => x.Item1 == action);
      // The int.MaxValue key pushes unlisted actions after every listed one.
      if (result == null)
        return int.MaxValue;

      return Actions.IndexOf(result);
    }


    /// <summary>
    /// Entry order sets the sort rank, and lookups take the first match, so each action and label
    /// should appear once.
    /// </summary>
    private static List<Tuple<AssetMobileAction, string>> Actions = new List<Tuple<AssetMobileAction, string>>
    {
      new Tuple<AssetMobileAction, string>(AssetMobileAction.EditAsset, L.T("Edit asset")),
      new Tuple<AssetMobileAction, string>(AssetMobileAction.CreateReadings, L.T("Add reading")),
      new Tuple<AssetMobileAction, string>(AssetMobileAction.CreateWorkOrder, L.T("Add work order")),
      new Tuple<AssetMobileAction, string>(AssetMobileAction.CreateSpaceTicket, L.T("Add ticket")),
      new Tuple<AssetMobileAction, string>(AssetMobileAction.WorkOrderHistory, L.T("Show work order history")),
      new Tuple<AssetMobileAction, string>(AssetMobileAction.UpcomingWorkOrders, L.T("Show upcoming work orders")),
      new Tuple<AssetMobileAction, string>(AssetMobileAction.RecurringWorkOrders, L.T("Show recurring work orders")),
      new Tuple<AssetMobileAction, string>(AssetMobileAction.ServiceAgreements, L.T("Show service agreements")),
      new Tuple<AssetMobileAction, string>(AssetMobileAction.DeleteAsset, L.T("Delete asset")),
    };
  }
}
