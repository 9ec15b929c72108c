/*
 * Room list row: copies chosen fields of a room and adds a Checked flag that the view shows as a
 * checkmark accessory.
 */
using Common.Extensions;
using FM.Service;

namespace FMApp.Common.ViewModels
{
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
				/// Only the listed fields are copied; everything else on the new item, such as
				/// BuildingMasterId, keeps its default.
				/// </summary>
				public static RoomItem From(RoomMobile room, bool @checked)
				{
						return new RoomItem
						{
								Name = room.Name,
								RoomName = room.RoomName,
								RoomNumber = room.RoomNumber,
								AreaText = room.AreaText,
								AssetCountText = room.AssetCountText,
								CategoryText = room.CategoryText,
								Color = room.Color,
								FloorText = room.FloorText,
								MasterID = room.MasterID,
								Checked = @checked,
						};
				}
		}
}
