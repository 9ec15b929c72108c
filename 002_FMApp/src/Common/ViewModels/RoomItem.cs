using Common.Extensions;
using FM.Service;

namespace FMApp.Common.ViewModels
{
    /// <summary>
    /// A room row in the selection list, with a tick shown for the selected room.
    /// </summary>
    public class RoomItem : RoomMobile
		{
				public bool Checked { get; set; }

				public AccessoryType Accessory
				{
						get
						{
								if (Checked == false)
										return AccessoryType.None;
								return AccessoryType.Checkmark;
						}
				}

				/// <summary>
				/// Copies only the listed fields; any other RoomMobile members keep their defaults.
				/// </summary>
				public static RoomItem From(RoomMobile b, bool @checked)
				{
						return new RoomItem
						{
								Name = b.Name,
								RoomName = b.RoomName,
								RoomNumber = b.RoomNumber,
								AreaText = b.AreaText,
								AssetCountText = b.AssetCountText,
								CategoryText = b.CategoryText,
								Color = b.Color,
								FloorText = b.FloorText,
								MasterID = b.MasterID,
								Checked = @checked,
						};
				}
		}
}
