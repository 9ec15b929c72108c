/*
 * Builds the UI pieces of the drawing view: breadcrumb labels for the selected building, floor or
 * drawing path, icon buttons for callouts, overlay polygons from a room's triangle data, the sign
 * positions near a tap, and local tile-cache paths. Breadcrumbs go through params label builders
 * that drop nulls and put a grey ► span between names. Nothing is stored between calls; device
 * size, idiom and platform are read on each breadcrumb call, so the label follows the current
 * orientation.
 */
using BIMProxy;
using Common;
using Common.Controls;
using Common.DependencyServices;
using Common.Models;
using Common.Overlay;
using Common.Utilities;
using FM.Service;
using Plugin.Connectivity;
using System.IO;
using System;
using System.Collections.Generic;
using System.Linq;
using Xamarin.Forms;
using Xamarin.Forms.Internals;

namespace FMApp.Common.Helpers {
	class DrawingUtilities {

		public static FormattedString GetFormattedDrawingBreadCrumb( FMApp.DependencyServices.BimSelection selection ) {
			if ( selection?.Drawing == null ) {
				return GetFormattedBreadCrumbLabel( L.T( "Select drawing" ) );
			}

			var deviceDim = DependencyService.Get<IAppUtils>().GetDeviceDimensions();

			// Landscape or tablet shows the building followed either by the whole hierarchy path,
			// when it has more than two levels, or by the floor; a portrait phone shows only the
			// floor on Android and building plus floor elsewhere.
			if ( deviceDim.Width > deviceDim.Height || Device.Idiom == TargetIdiom.Tablet ) {

				if ( selection.DrawingHierarchyPath?.Count > 2 ) {
					// showing name of the deepest specific drawing
					return GetFormattedBreadCrumbLabel( selection.Building?.Name, selection.DrawingHierarchyPath );
				} else {
					return GetFormattedBreadCrumbLabel( selection.Building?.Name, selection.Floor?.Name );
				}

			}

			// Portrait mode, on phone
			if ( Device.RuntimePlatform == Device.Android ) {
				return GetFormattedBreadCrumbLabel( selection.Floor?.Name );
			} else {
				return GetFormattedBreadCrumbLabel( selection.Building?.Name, selection.Floor?.Name );
			}

		}

		/// <summary>
		/// Null labels are dropped before counting, so ("B1", null, "F2") gives "B1 ► F2" and a
		/// single label gets no separator; empty strings are kept, and all-null input gives an
		/// empty FormattedString.
		/// </summary>
		private static FormattedString GetFormattedBreadCrumbLabel( params string[] labels ) {
			var formattedLabel = new FormattedString();

			var nonNullLabels = labels.Where( x => x != null ).ToList();

			bool isFirst = true;
			foreach ( var item in nonNullLabels ) {
				if ( !isFirst && nonNullLabels.Count > 1 ) {
					formattedLabel.Spans.Add( new Span {
						Text = " ► ",
						FontFamily = "Arial",
						ForegroundColor = Color.FromHex( "#C8C7CC" ),
						FontSize = Device.GetNamedSize( NamedSize.Micro, typeof( Label ) )
					} );
				}

				formattedLabel.Spans.Add( new Span {
					Text = item,
					ForegroundColor = Color.Black,
					FontSize = Device.GetNamedSize( NamedSize.Small, typeof( Label ) )
				} );
				isFirst = false;
			}

			return formattedLabel;
		}

		/// <summary>
		/// The building name comes first, then each hierarchy item's Label in order; a null
		/// building name is removed by the builder. items must be non-null, which the caller
		/// ensures by checking Count first.
		/// </summary>
		private static FormattedString GetFormattedBreadCrumbLabel( string buildingName, List<DrawingHierarchyItem> items ) {
			var list = new List<string>() { buildingName };
			list.AddRange( items.Select( x => x.Label ) );

			return GetFormattedBreadCrumbLabel( list.ToArray() );
		}

		/// <summary>
		/// These factories differ only in icon and automation id; the given action is stored as the
		/// click handler and not invoked here.
		/// </summary>
		public static DrawingCalloutButton Create3DButton( Action click ) {
			return new DrawingCalloutButton() {
				Image = CalbedexUtil.GetIcon( "ThreeD.png", false ),
				AutomationID = "SecondaryButton",
				Click = click,
			};
		}

		public static DrawingCalloutButton CreatePeelButton( Action click ) {
			return new DrawingCalloutButton() {
				Image = CalbedexUtil.GetIcon( "RemoveCube.png", false ),
				AutomationID = "SecondaryButtonPeel",
				Click = click,
			};
		}
		
		public static DrawingCalloutButton CreateCutButton( Action click ) {
			return new DrawingCalloutButton() {
				Image = CalbedexUtil.GetIcon( "Scissors.png", false ),
				AutomationID = "SecondaryButtonCut",
				Click = click,
			};
		}

		public static DrawingCalloutButton CreateAssetButton( Action click ) {
			return new DrawingCalloutButton() {
				Image = CalbedexUtil.GetIcon( "assetBtn.png", false ),
				AutomationID = "SecondaryButtonAsset",
				Click = click,
			};
		}

		public static PolygonOverlayElement RoomToPolygon( ViewRoom room, TileEngine.TileProvider.TileProviderBase provider, Mapping2D3D drawing2Site, Mapping2D3D room2Site ) {
			// Dig out coordinates and triangle indicies
			var coordContainer = System.Xml.Linq.XElement.Parse( room.Triangles );

			// "coords" holds space-separated numbers read with invariant culture as x,y pairs, and
			// "indices" holds integer positions into those pairs; a missing attribute or
			// unparsable number throws.
			var coords = coordContainer.Attribute( "coords" ).Value.Split( ' ' ).Select( f => double.Parse( f, System.Globalization.CultureInfo.InvariantCulture ) ).ToList();
			var triangleIndices = coordContainer.Attribute( "indices" ).Value.Split( ' ' ).Select( int.Parse ).ToList();

			var worldCoords = new List<Calbedex.Shared.Geometry2D.Double2>();
			// Transform all the points, RoomLocal -> World(Site) -> Screen(Floor view).
			for ( int rawListIndex = 0; rawListIndex < coords.Count; rawListIndex += 2 ) {
				var raw = new Calbedex.Shared.Geometry2D.Double2( coords[rawListIndex], coords[rawListIndex + 1] );
				// Each pair goes room-local to site through room2Site.To3D, then site to drawing
				// through drawing2Site.To2D; an odd number count throws on the missing y.
				var transformedRaw = drawing2Site.To2D( room2Site.To3D( raw ) );	 // It's labelled as 2D, but the math is the same. There's an issue with to distinguish 3D/2D Double2's
				worldCoords.Add( transformedRaw );
			}

			// Use the triange indicies to build a list of points where some and very likely most are shared between triangles
			var trianglePoints = new List<Calbedex.Shared.Geometry2D.Double2>();
			// Every index copies its transformed point, so trianglePoints has one entry per index
			// and shared vertices repeat; an index past the point list throws.
			for ( int trIndex = 0; trIndex < triangleIndices.Count; trIndex++ ) {
				var coordIndex = triangleIndices[trIndex];
				var coord = worldCoords[coordIndex];
				trianglePoints.Add( coord );
			}

			// Build a polygon of points, join the list of triangle points into a list of lists.
			// Create a physical polygon
			return new PolygonOverlayElement( provider, trianglePoints, false, null ) { ScaleWithZoom = true };
		}

		public static List<SignPosition> GetNearestRegistrations( List<SignPosition> signPositions, Calbedex.Shared.Geometry2D.Double2 tapPosition, Func<Calbedex.Shared.Geometry2D.Double2, Calbedex.Shared.Geometry2D.Double2> mapToCanvasSpace, double zoomLevel ) {
			// The threshold is a squared canvas distance growing 1250 per zoom unit: zoom 1 gives
			// 3000 + 1250 = 4250, zoom 4 gives 8000.
			var minDistanceSQ = 3000 + zoomLevel * 2 / 8 * 5000; //maximum distance (+1250 EXTRA when zoomfactor is 1)
			if ( signPositions == null ) {
				return new List<SignPosition>();
			}
			var foundPositions = new List<SignPosition>();
			// A position is kept when either its map point or its latitude/longitude point, both
			// mapped to canvas space, lies within the threshold; matches come back in input order,
			// not sorted by distance. Latitude goes in as X and longitude as Y.
			foreach ( var signPosition in signPositions ) {
				var locScreen = mapToCanvasSpace( new Calbedex.Shared.Geometry2D.Double2( signPosition.MapX, signPosition.MapY ) );
				var gpsScreen = mapToCanvasSpace( new Calbedex.Shared.Geometry2D.Double2( signPosition.Latitude, signPosition.Longitude ) );
				var locDistanceSq = Calbedex.Shared.Geometry2D.Double2.LengthSq( tapPosition, locScreen );
				var gpsDistanceSq = Calbedex.Shared.Geometry2D.Double2.LengthSq( tapPosition, gpsScreen );
				if ( locDistanceSq < minDistanceSQ || gpsDistanceSq < minDistanceSQ ) {
					foundPositions.Add( signPosition );
				}
			}

			return foundPositions;

		}

		/// <summary>
		/// Gets the formatted breadcrumb label.
		/// </summary>
		/// <param name="building">The building.</param>
		/// <param name="floor">The floor.</param>
		public static FormattedString GetFormattedBreadcrumbLabel( BuildingInfo building, FloorInfo floor ) {
			// Without both building and floor only the translated "Select drawing" prompt is
			// shown; otherwise the first crumb is the translated word Building, the name and the
			// address in parentheses, then the floor name.
			if ( building == null || floor == null ) {
				return GetFormattedBreadcrumbLabel( L.T( "Select drawing" ) );
			}

			string buildingTitle = $"{L.T("Building")} {building.Name} ({building.Address})";
			return GetFormattedBreadcrumbLabel(new List<string>() { buildingTitle, floor.Name }.ToArray() );
		}

		/// <summary>
		/// Same span layout as GetFormattedBreadCrumbLabel: nulls dropped, grey micro separator
		/// between entries, black small text per entry.
		/// </summary>
		private static FormattedString GetFormattedBreadcrumbLabel( params string[] labels ) {
			var formattedLabel = new FormattedString();

			var nonNullLabels = labels.Where( x => x != null ).ToList();

			bool isFirst = true;
			foreach ( var item in nonNullLabels ) {
				if ( !isFirst && nonNullLabels.Count > 1 ) {
					formattedLabel.Spans.Add( new Span {
						Text = " ► ",
						FontFamily = "Arial",
						ForegroundColor = Color.FromHex( "#C8C7CC" ),
						FontSize = Device.GetNamedSize( NamedSize.Micro, typeof( Label ) )
					} );
				}

				formattedLabel.Spans.Add( new Span {
					Text = item,
					ForegroundColor = Color.Black,
					FontSize = Device.GetNamedSize( NamedSize.Small, typeof( Label ) )
				} );
				isFirst = false;
			}

			return formattedLabel;
		}

		public static string GetLocalDrawingPath(ViewDrawing drawing) {
			// Hashing the geometry cache path gives each drawing a fixed folder name under the
			// Tiles cache folder, so the same drawing always maps to the same directory.
			var hash = DependencyServiceFactory.AppUtils.HashMD5(drawing.Geometry.CachePath);
			return System.IO.Path.Combine(GetLocalTilePath(), hash.SanitizePath());
		}

		public static bool LocalDrawingExists(ViewDrawing drawing) {
			var localPath = GetLocalDrawingPath(drawing);
			// Only the folder's existence is checked; its contents are not inspected.
			return DependencyServiceFactory.FileSystem.DirectoryExists(localPath);
		}

		public static string GetLocalTilePath() {
			return Path.Combine(DependencyServiceFactory.FileSystem.CacheFolderPath, "Tiles");
		}
	}
}
