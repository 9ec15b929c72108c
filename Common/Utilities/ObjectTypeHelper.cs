/*
 * Maps an object kind to the title of a list of that kind, folding related kinds together:
 * Equipment goes with Asset, BuildingPart with Building, and Space with RoomMasterRecord.
 */
using FM.Service;

namespace Common.Utilities
{
    public static class ObjectTypeHelper
    {
        /// <summary>The name of the kind of object, as a list of them is titled ("Work orders").</summary>
        public static string GetStringForType(CalbedexFmObjectTypeEnum type)
        {
            switch (type)
            {
                // Aliases such as PMWO and Ticket share these values, so they land in the same
                // cases.
                case CalbedexFmObjectTypeEnum.WorkOrder:
                    return L.T("Work orders");
                case CalbedexFmObjectTypeEnum.HelpDesk:
                    return L.T("Tickets");
                case CalbedexFmObjectTypeEnum.Asset:
                case CalbedexFmObjectTypeEnum.Equipment:
                    return L.T("Assets");
                case CalbedexFmObjectTypeEnum.Building:
                case CalbedexFmObjectTypeEnum.BuildingPart:
                    return L.T("Buildings");
                case CalbedexFmObjectTypeEnum.Space:
                case CalbedexFmObjectTypeEnum.RoomMasterRecord:
                    return L.T("Rooms");
                case CalbedexFmObjectTypeEnum.Lot:
                    return L.T("Lots");
                default:
                    // Other kinds fall back to their enum name, for example "Report", passed
                    // through WorkOrderUtilities.Words and then L.T.
                    return L.T(WorkOrderUtilities.Words(type.ToString()));
            }
        }
    }
}
