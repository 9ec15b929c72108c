using Common.Utilities;
using System;
using Xamarin.Forms;

namespace FMApp.Common.Models {
	public class FMAppRater : AppRater<FMAppRaterData> {

		/// <summary>
		/// The popup can only be considered once the score reaches 50.
		/// </summary>
		protected override int MinimumScore => 50;

		public FMAppRater() : base( new FMAppRaterData() ) { }

		/// <summary>
		/// Saved right away so the count survives the app being closed.
		/// </summary>
		public void WorkOrderCreated() {
			Data.WorkOrdersCreated++;
			Data.Save();
		}

		public override bool ShouldShowRatingPopup() {
			if (!base.ShouldShowRatingPopup()) {
				return false;
			}

			return true;
		}

		protected override int ComputeScore () => 
			Math.Min( Data.ReportsOpened, 20 ) + Data.ReportActionsTaken + Data.WorkOrdersCreated;
	}

	public class FMAppRaterData : AppRaterData {
		/// <summary>
		/// Gets or sets a value indicating how many work orders have been created
		/// </summary>
		/// <value>The work orders created.</value>
		public int WorkOrdersCreated { get; set; }
	}

}
