/*
 * Parses the text of a scanned QR label into an object type, ids and an optional label, rejecting
 * text that does not fit the pattern. It can also turn the result into the helpdesk object
 * description used elsewhere.
 */
using System;
using FM.Service;

namespace FM.Common.Models
{
    /// <summary>
    /// What a QR label names: "{ObjectType}:{MasterID}[:{BuildingMasterId}[:{AssetLabel}]]", e.g. "Asset:201:1:P-01".
    /// </summary>
    public class QRObject
    {
        public CalbedexFmObjectTypeEnum ObjectType { get; set; }
        public int MasterID { get; set; }
        public int BuildingMasterId { get; set; }
        public string AssetLabel { get; set; }

        /// <summary>The scanned text as a QR object, or null when it is not one of ours.</summary>
        public static QRObject Parse(string text)
        {
            // Splitting into at most four parts keeps any further colons in the label. For
            // example, "Asset:201:1:P-01:B" gives the label "P-01:B".
            var parts = (text ?? "").Trim().Split(new[] { ':' }, 4);
            int masterID = 0, buildingMasterID = 0;
            // Null is returned for fewer than two parts, an unknown type name (case ignored), an
            // id that is not a positive integer, or a third part that is present but not an
            // integer. For example, "Asset:201:" fails because its third part is empty.
            if (parts.Length < 2 || !Enum.TryParse(parts[0], true, out CalbedexFmObjectTypeEnum type) || !int.TryParse(parts[1], out masterID) || masterID <= 0
                || parts.Length > 2 && !int.TryParse(parts[2], out buildingMasterID))
                return null;
            return new QRObject
            {
                ObjectType = type,
                MasterID = masterID,
                BuildingMasterId = type == CalbedexFmObjectTypeEnum.Building ? masterID : buildingMasterID,
                AssetLabel = parts.Length > 3 ? parts[3] : ""
            };
        }

        public HelpdeskObjectInfo ToHelpdeskObjectInfo()
        {
            return new HelpdeskObjectInfo { MasterID = MasterID, ObjectType = ObjectType, BuildingMasterId = BuildingMasterId, Name = AssetLabel };
        }
    }
}
