using System;
using System.Linq;

namespace Common.Utilities
{
    /// <summary>What the user can do from a room's report.</summary>
    public enum RoomMobileAction
    {
        Unknown,
        EditRoom
    }

    public static class RoomUtilities
    {
        public static string GetDisplayName(this RoomMobileAction action) =>
            action == RoomMobileAction.Unknown ? L.T("Unknown action") : L.T(WorkOrderUtilities.Words(action.ToString()));

        /// <summary>The action whose display name is the text; Unknown when there is none.</summary>
        public static RoomMobileAction DisplayNameToAction(string displayName)
        {
            return Enum.GetValues(typeof(RoomMobileAction)).Cast<RoomMobileAction>()
                .FirstOrDefault(a => a != RoomMobileAction.Unknown && a.GetDisplayName() == displayName);
        }
    }
}
