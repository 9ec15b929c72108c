/*
 * Carries a picked room with its map coordinates and the drawing and floor IDs.
 */
using FM.Service;

namespace FMApp.Common.ViewModels
{
		public class RoomMobileAndMapPos
		{
				public RoomMobile RoomMobile { get; set; }
				public double MapX { get; set; }
				public double MapY { get; set; }
				public int DrawingMasterID { get; set; }
				public int FloorMasterID { get; set; }
		}
}
