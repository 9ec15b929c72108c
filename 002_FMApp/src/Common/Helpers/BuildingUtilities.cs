using Common.Utilities;
using FM.Service;
using System.Collections.Generic;
using System.Linq;

namespace FMApp.Common.Helpers
{
	public static class BuildingUtilities {

		/// <summary>
		/// Display names are translated once when the class first loads, so a later language change
		/// does not update them.
		/// </summary>
		private static List<System.Tuple<BuildingActionEnum, string>> Actions = new List<System.Tuple<BuildingActionEnum, string>>() {
			new System.Tuple<BuildingActionEnum, string>( BuildingActionEnum.EditBuilding, L.T("Edit Building") )
		};

		/// <summary>
		/// Gets the display name from enum action
		/// </summary>
		/// <param name="action">The action.</param>
		/// <returns></returns>
		public static string GetDisplayName( this BuildingActionEnum action )
		{
			var item = Actions.FirstOrDefault( x => x.Item1 == action );

			if ( item?.Item2 != null ) {
				return item.Item2;
			}

			return L.T("Unknown action");
		}


		/// <summary>
		/// Gets the actionEnum from displayname
		/// </summary>
		/// <param name="displayName">Display name</param>
		/// <returns>Action enum</returns>
		public static BuildingActionEnum DisplayNameToAction( string displayName )
		{
			// Matches against the already translated text; an unknown name returns 0, whether or
			// not 0 is a defined action.
			var item = Actions.FirstOrDefault( x => x.Item2 == displayName );

			if ( item != null ) {
				return item.Item1;
			}

			return 0;
		}

		/// <summary>
		/// Gets the actions as display name list.
		/// </summary>
		/// <param name="actions">The actions.</param>
		/// <returns>List of displayname</returns>
		public static string[] GetSortedList( List<BuildingActionEnum> actions )
		{
			// Actions follow their position in Actions; actions not listed sort last and show
			// "Unknown action".
			return actions.OrderBy( x => GetSortOrder( x ) ).Select( x => GetDisplayName( x ) ).ToArray();
		}

		/// <summary>
		/// Gets the sort order.
		/// </summary>
		/// <param name="action">The action.</param>
		/// <returns></returns>
		private static int GetSortOrder( BuildingActionEnum action )
		{
			var item = Actions.FirstOrDefault( x => x.Item1 == action );

			if ( item == null ) {
				return int.MaxValue;
			}

			return Actions.IndexOf( item );
		}
	}
}
