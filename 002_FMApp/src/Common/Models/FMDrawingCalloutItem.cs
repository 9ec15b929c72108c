/*
 * Turns a work order's sign position into a drawing callout item carrying its ID, name, detail,
 * type, a coloured dot icon and a single Reply action bound to the given command.
 */
using Common.Controls;
using Common.Utilities;
using FM.Service;
using System.Collections.Generic;
using System.Windows.Input;
using Xamarin.Forms;

namespace FMApp.Common.Models {
	public class FMDrawingCalloutItem : DrawingCalloutItem {
		public SignPosition WorkOrder;

		public FMDrawingCalloutItem(SignPosition workOrder, ICommand replyCommand) {
			WorkOrder = workOrder;
			ID = workOrder.MasterID;
			Text = workOrder.Name;
			Detail = workOrder.Detail;
			Image = GetPhotoForColor(workOrder.Color);
			TypeID = (int)workOrder.ObjectType;

			Actions = new List<MenuItem>() {
				new MenuItem() { Text = L.T( "Reply" ), Icon = "ReplyFAB.png", Command = replyCommand }
			};
		}

		/// <summary>
		/// Only the listed packed colour values map to grey, red or yellow dots; every other value
		/// gives the green dot.
		/// </summary>
		private string GetPhotoForColor(uint color) {
			if (color == 4282275943) { return "Dot_Gray.png"; }
			if (color == 4286611584) { return "Dot_Gray.png"; }
			if (color == 4293407800 || color == 4292556346) { return "Dot_Red.png"; }
			if (color == 4294437438) { return "Dot_Yellow.png"; }
			return "Dot_Green.png";
		}
	}
}
