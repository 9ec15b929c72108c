/*
 * A Xamarin.Forms tile-map view that shows a floor drawing chosen by master ID and adds room
 * polygons, a position marker, spot icons, text signs and screenshot capture on top of it.
 * SetDrawing asks the web service for drawing info. When the drawing is ready, GetMapProperties
 * loads two XML property files, either from a cache folder named after an MD5 of the URL or by
 * download. SetTileProvider then builds a Zoomify provider on the main thread and calls GetRooms,
 * whose polygon meshes SetRooms turns into hidden overlay elements used for hit testing. Most
 * overlay changes take the lock on rendererView, the same lock OnDisplay holds while drawing.
 * Status properties and events report progress to the page.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Common;
using Common.DependencyServices;
using Common.BitmapFont;
using Common.Caching;
using Common.Controls;
using Common.Models;
using Common.Overlay;
using Common.Resources;
using Common.Utilities;
using Calbedex.Shared.Geometry2D;
using Calbedex.Shared.Geometry3D;
using FM.Service;
using FMApp.DependencyServices;
using TileEngine.TileProvider;
using Xamarin.Forms;

namespace FMApp.Common.Controls
{
	public class RoomDrawingTileMapView : TileMapView
	{
		/// <summary>
		/// Raised at the end of every SetStatus call, after the status properties have been
		/// updated.
		/// </summary>
		public EventHandler StatusChanged;
		/// <summary>
		/// GetMapProperties raises this with a translucent white while loading, then with
		/// transparent once the tile provider has been set.
		/// </summary>
		public EventHandler<Color> PreferredStatusBackgroundChanged;
		/// <summary>
		/// Raised right after the provider update is queued on the main thread, so a handler cannot
		/// rely on TileProvider already being replaced.
		/// </summary>
		public EventHandler TileProviderUpdated;
		/// <summary>
		/// Carries the DrawingInfo for a ready drawing, before its map properties are loaded.
		/// </summary>
		public EventHandler<DrawingInfo> MappingReceived;
		public event EventHandler<byte[]> ScreenshotTaken;

		/// <summary>
		/// Lets hit tests map a polygon element back to its source mesh, so they can return its
		/// roomMasterID.
		/// </summary>
		Dictionary<OverlayElementBase, RoomPolygonMesh> overlayElementToRoom = new Dictionary<OverlayElementBase, RoomPolygonMesh>();
		/// <summary>
		/// Filled by SetupBitmapOverlay; GetTexture and GenerateCamera index it directly, so
		/// SetupBitmapOverlay must have run first.
		/// </summary>
		Dictionary<ResourceManager.Type, Texture> textures = new Dictionary<ResourceManager.Type, Texture>();

		const string SPOT_BITMAP = "Common.Resources.SpotTexture.png";        

		const string CAMERA_BITMAP = "Common.Resources.CameraTexture.png";

	

		/// <summary>
		/// Rebuilt from scratch by SetTextSigns; OnDisplay keeps its view size current and switches
		/// it off at low zoom.
		/// </summary>
		TextSignOverlayElement signs;

		PolygonOverlayElement selectedRoom;

		/// <summary>
		/// Null until GetRooms delivers meshes; SelectedRoom and SelectedRoomFromMapPosition return
		/// null while it is null.
		/// </summary>
		List<RoomPolygonMesh> roomPolygons;

		List<OverlayElementBase> roomOverlayElements;

		string drawingURL;

		int drawingMasterID;

		/// <summary>
		/// Together with drawingMasterID, lets SetDrawing skip reloading the drawing already shown;
		/// SetStatus also writes it.
		/// </summary>
		bool ready;

        /// <summary>
        /// Created by SetRooms; SelectPosition clears it before adding, so it holds at most one
        /// marker.
        /// </summary>
        BitmapOverlayElement positionOverlay;

		const string CURRENT_POSITION_BITMAP = "Common.Resources.SpotTexture.png";

		Texture CurrentPositionBitmapTexture;

		/// <summary>
		/// Created lazily by SetupBitmapOverlay; bitmaps are tagged with the integer value of their
		/// type, which HideSpot uses to remove them.
		/// </summary>
		BitmapOverlayElement BitmapOverlay;

		Texture SpotBitmapTexture;

		Texture CameraBitmapTexture;

		public string StatusTitle
		{
			get => _statusTitle;
			private set
			{
				// Ordinal comparison means PropertyChanged fires only on a real text change.
				if (string.Equals(_statusTitle, value, StringComparison.Ordinal))
				{
					return;
				}
				_statusTitle = value;
				OnPropertyChanged(nameof(StatusTitle));
			}
		}
		private string _statusTitle;

		public string StatusDetail
		{
			get => _statusDetail;
			private set
			{
				if (string.Equals(_statusDetail, value, StringComparison.Ordinal))
				{
					return;
				}
				_statusDetail = value;
				OnPropertyChanged(nameof(StatusDetail));
			}
		}
		private string _statusDetail;

		public bool IsBusy
		{
			get => _isBusy;
			private set
			{
				if (_isBusy == value)
				{
					return;
				}
				_isBusy = value;
				OnPropertyChanged(nameof(IsBusy));
			}
		}

		private bool _isBusy;

		public bool CanRetry
		{
			get => _canRetry;
			private set
			{
				if (_canRetry == value)
				{
					return;
				}
				_canRetry = value;
				OnPropertyChanged(nameof(CanRetry));
			}
		}
		private bool _canRetry = false;

		/// <summary>
		/// Passed to SetRooms when GetRooms finishes, so a room chosen before the polygons arrive
		/// is still highlighted.
		/// </summary>
		public int? SelectedRoomMasterID
		{
			get => _selectedRoomMasterID;
			set
			{
				if (Nullable.Equals(_selectedRoomMasterID, value))
				{
					return;
				}
				_selectedRoomMasterID = value;
				OnPropertyChanged(nameof(SelectedRoomMasterID));
			}
		}

		private int? _selectedRoomMasterID = null;

		/// <summary>
		/// Map-space point; SetRooms places the marker here again when SelectablePosition is set.
		/// </summary>
		public Double2? SelectedPosition
		{
			get => _selectedPosition;
			set
			{
				if (Nullable.Equals(_selectedPosition, value))
				{
					return;
				}
				_selectedPosition = value;
				OnPropertyChanged(nameof(SelectedPosition));
			}
		}
		private Double2? _selectedPosition;

		public BimSelection Selection
		{
			get => _selection;
			set
			{
				if (Equals(_selection, value))
				{
					return;
				}
				_selection = value;
				OnPropertyChanged(nameof(Selection));
			}
		}
		private BimSelection _selection;

		/// <summary>
		/// Runs under the rendererView lock, so overlay changes made elsewhere under the same lock
		/// cannot interleave with drawing. A pending screenshot is taken from the back buffer after
		/// the base class has drawn the frame.
		/// </summary>
		protected override void OnDisplay(IRenderer renderer, Rectangle rect)
		{
			// Important! Even if we do nothing here, we should still must run the commands in the base class!
			lock (rendererView)
			{
				Int2 size = new Int2((int)rendererView.Width, (int)rendererView.Height);

				if (signs != null)
				{
					signs.ViewSize = size;
					// Disable the signs on low zoom
					signs.DrawingMode = tileRender.ZoomLevel < 3 ? TextDrawingMode.Disabled : TextDrawingMode.Batched;
				}

				base.OnDisplay(renderer, rect);

				// Hide signs and render a new base bitmap
				if (takeScreenshot && signs != null)
				{
					signs.Visible = false;
				}

				if (takeScreenshot)
				{
					// Clearing the flag first means each TakeScreenshot call yields one capture,
					// even if a handler requests another.
					takeScreenshot = false;
					var raw = renderer.BackbufferToJpeg();
					this.ScreenshotTaken?.Invoke(this, raw);

					if (signs != null)
					{
						signs.Visible = true;
					}
				}
			}
		}

		/// <summary>
		/// Returns early only if the same drawing is already ready. Otherwise it resets state, and
		/// ids of zero or below show a status without contacting the web service. Errors from the
		/// service go to SetStatus(Exception). A processing drawing leaves ready false, so calling
		/// again with the same id queries the service again.
		/// </summary>
		public void SetDrawing(int drawingMasterID, bool positionSelectable = false)
		{
			if (this.drawingMasterID == drawingMasterID && ready)
			{
				return;
			}
			SelectablePosition = positionSelectable;
			this.drawingMasterID = drawingMasterID;
			roomPolygons = null;
			ready = false;

			// Don't fetch anything for drawings without valid ids
			if (drawingMasterID <= 0)
			{
				// SetStatus defaults ready to true, so a repeated call with the same invalid id
				// returns at the first check.
				SetStatus(L.T("No floor selected"));
				return;
			}
			
			SetStatus(null, busy: true, ready:false);
			CanRetry = false;

			// Get the drawing info from the webservice
			Device.BeginInvokeOnMainThread(() =>
				WS.S.BeginGetDrawingInfo(drawingMasterID, (e, x) => SetStatus(e),
				r =>
				{
					switch (r.Status)
					{
						case DrawingStatusEnum.DRAWING_STATUS_NO_DRAWING:
							SetStatus(L.T("No drawing exists for this level"), ready: false);
							break;
						case DrawingStatusEnum.DRAWING_STATUS_PROCESSING:
							// Retrying works because ready stays false, so the early return in
							// SetDrawing does not apply.
							CanRetry = true;
							SetStatus(L.T("Processing drawing...") ,L.T("This is a one-time only procedure."), ready: false);
							break;
						case DrawingStatusEnum.DRAWING_STATUS_READY:
							this.drawingURL = r.URL;
							MappingReceived?.Invoke(this, r);
							GetMapProperties();
							break;
						default:
							// Thrown inside the web service callback for any status not handled
							// above.
							throw new ArgumentOutOfRangeException();
					}

				})
			);
		}

		/// <summary>
		/// Tries loading the tilemap from the local filesystem or from the difference URL.
		/// </summary>
		void GetMapProperties()
		{
			if (string.IsNullOrEmpty(drawingURL))
			{
				SetStatus(L.T("No floor selected"));
				return;
			}
			SetStatus(null, busy:true);
			var fs = DependencyServiceFactory.FileSystem;
			var localPath = GetLocalDrawingPath(drawingURL);
            PreferredStatusBackgroundChanged?.Invoke(this, new Color(1,1,1,0.7));
            // If the drawing exists in the local cache, we use that.
            var mapfile = Path.Combine(localPath, "MapProperties.xml");
			var imgfile = Path.Combine(localPath, "ImageProperties.xml");
			if (fs.FileExists(mapfile) && fs.FileExists(imgfile))
			{
				// Load xml into different formats from the file system.
				var mapXML = XElement.Load(fs.OpenStreamRead(mapfile));
				var imgXML = XElement.Load(fs.OpenStreamRead(imgfile));
				SetTileProvider("file://"+localPath, mapXML, imgXML);
				PreferredStatusBackgroundChanged?.Invoke(this, Color.Transparent);

				return;
			}

			// Otherwise we download from a URL
			{
				// The drawing URL passed through HTTPSify is both the download base and the base
				// path given to the tile provider.
				var cachepath = drawingURL.HTTPSify();

				string[] paths = new[] { cachepath + "/MapProperties.xml", cachepath + "/ImageProperties.xml" };

				TileCache.Instance.GetOrDownload(paths.ToList(), SetStatus, r =>
				{
					// Results come back in the order of paths, so index 0 is the map XML and index
					// 1 the image XML.
					var mapXML = XElement.Load(r[0].Stream);
					var imgXML = XElement.Load(r[1].Stream);

					SetTileProvider(cachepath, mapXML, imgXML);
					PreferredStatusBackgroundChanged?.Invoke(this, Color.Transparent);
				});
			}
		}

		/// <summary>
		/// Set the tile properties
		/// </summary>
		/// <param name="cachePath">path to the location part of the url - e.g. https://server.example/foo/ - used for part generation</param>
		/// <param name="mapXML">XML for the map.</param>
		/// <param name="imageXML">Image XML</param>
		void SetTileProvider(string cachePath, XElement mapXML, XElement imageXML)
		{
			// set the tile source
			Device.BeginInvokeOnMainThread(() =>
			{
				TileProvider = ZoomifyTileProvider.CreateFromProperties(cachePath, mapXML, imageXML);
				ZoomLevel = DefaultZoomLevel();
				ready = true;
				GetRooms();

				SetStatus(title: null);
			});
            TileProviderUpdated?.Invoke(this, null);
        }

		/// <summary>
		/// The same URL always hashes to the same folder under the customer's Tiles folder, which
		/// is how a cached drawing is found again.
		/// </summary>
		static string GetLocalDrawingPath(string url)
		{
			var md5 = DependencyServiceFactory.AppUtils.HashMD5(url);
			return Path.Combine(GetLocalTilePath(), md5.SanitizePath());
		}

		static string GetLocalTilePath()
		{
			return Path.Combine(DependencyServiceFactory.FileSystem.CacheFolderPath,
				 UserData.CustomerID, "Tiles");
		}

		/// <summary>
		/// Errors become a status; the meshes are stored and handed to SetRooms together with the
		/// current SelectedRoomMasterID.
		/// </summary>
		public void GetRooms()
		{

			// Get the room polygons from the webservice
			WS.S.BeginGetRoomPolygonMesh(drawingMasterID, (e, x) => SetStatus(e), r =>
			{
				roomPolygons = r.roomPolygons;
				SetRooms(roomPolygons, SelectedRoomMasterID);
				RequestRefresh();
			});
		}

		/// <summary>
		/// Builds one hidden polygon element per room and highlights the preselected one. It then
		/// creates a new position overlay and marker texture and restores the marker if one was
		/// selected.
		/// </summary>
		public void SetRooms(List<RoomPolygonMesh> rooms, int? selectedMasterID)
		{
			// Mutually exclusive with renderer callbacks (signs)
			roomPolygons = rooms;
			lock (rendererView)
			{
				roomPolygons = rooms;
				roomOverlayElements = new List<OverlayElementBase>();
				DeselectRoom();
				foreach (var r in rooms)
				{
					var points = new List<Double2>();
					var indices = r.indices;
					indices.Reverse();

					// Points are stored flat with a stride of three and only the first two values
					// are used; index 4 reads points[12] as x and points[13] as y.
					foreach (var index in indices)
					{
						var x = r.points[index * 3];
						var y = r.points[index * 3 + 1];
						points.Add(new Double2(x, y));
					}

					// Polygons stay invisible until SelectRoom shows the one hit.
					var element = new PolygonOverlayElement(TileProvider, points) { Visible = false };
					roomOverlayElements.Add(element);
					overlayElementToRoom.Add(element, r);

					if (selectedMasterID is int selectedMaster && selectedMaster == r.roomMasterID)
					{
						SelectRoom(element);
					}
				}

				
				AddOverlayElement(roomOverlayElements);
                
				// A new overlay is made on each call, so SelectPosition works only after SetRooms
				// has run.
				positionOverlay = new BitmapOverlayElement(TileProvider, renderer);
				AddOverlayElement(positionOverlay);
				CurrentPositionBitmapTexture = this.renderer.CreateTexture(BitmapFontLoader.GetEmbeddedResource(CURRENT_POSITION_BITMAP), CURRENT_POSITION_BITMAP);
                if (SelectedPosition != null && SelectablePosition)
                {
                    SelectPosition((Double2) SelectedPosition);
                }
                RequestRefresh();
			}
		}

        public void SelectPosition(Double2 mapPos)
        {
            positionOverlay.ClearBitmaps();
            // The marker is drawn at a fixed 20 by 20 size with id 0.
            positionOverlay.AddBitmap(mapPos, CurrentPositionBitmapTexture, new Double2(20, 20), 0);
            SelectedPosition = mapPos;
            RequestRefresh();
        }

        /// <summary>
        /// Converts the pixel to map space and clears the previous selection and marker. The first
        /// polygon containing the point wins and its roomMasterID is returned. With
        /// SelectablePosition, the marker is placed whether or not a room was hit.
        /// </summary>
        public int? SelectedRoom(Point pixelPosition)
		{
			if (roomPolygons == null)
			{
				return null;
			}

			var mapPos = PixelToMapSpace(pixelPosition);

            DeselectRoom();
			foreach (var roomOverlayElement in roomOverlayElements)
			{
				if (!(roomOverlayElement is PolygonOverlayElement) || !roomOverlayElement.ContainsPoint(mapPos, TileRenderPixelScale()))
				{
					continue;
				}

				SelectRoom(roomOverlayElement as PolygonOverlayElement);
				SelectedPosition = mapPos;
                if (SelectablePosition)
					SelectPosition(mapPos);

				return overlayElementToRoom[roomOverlayElement]?.roomMasterID;
			}

			if (SelectablePosition)
				SelectPosition(mapPos);
            return null;
		}

		/// <summary>
		/// Same as SelectedRoom, but takes a point already in map space.
		/// </summary>
		public int? SelectedRoomFromMapPosition(Double2 mapPosition)
		{
			if (roomPolygons == null)
			{
				return null;
			}

			DeselectRoom();
			foreach (var roomOverlayElement in roomOverlayElements)
			{
				if (!(roomOverlayElement is PolygonOverlayElement) || !roomOverlayElement.ContainsPoint(mapPosition, TileRenderPixelScale()))
				{
					continue;
				}

				SelectRoom(roomOverlayElement as PolygonOverlayElement);
				SelectedPosition = mapPosition;
				if (SelectablePosition)
					SelectPosition(mapPosition);

				return overlayElementToRoom[roomOverlayElement]?.roomMasterID;
			}

			if (SelectablePosition)
				SelectPosition(mapPosition);
			return null;
		}

		/// <summary>
		/// Unlike SelectedRoom, it deselects only on a hit, so a miss keeps the previous highlight.
		/// It returns the id as text.
		/// </summary>
		public string SelectRoom(Point pixelPosition)
		{
			if (roomOverlayElements == null)
			{
				return null;
			}

			var mapPos = PixelToMapSpace(pixelPosition);

			foreach (var roomOverlayElement in roomOverlayElements)
			{
				if (!roomOverlayElement.ContainsPoint(mapPos, TileRenderPixelScale()))
				{
					continue;
				}

				DeselectRoom();
				SelectRoom(roomOverlayElement as PolygonOverlayElement);
				return overlayElementToRoom[roomOverlayElement].roomMasterID.ToString();
			}
			return null;
		}

		/// <summary>
		/// Shows the polygon in a fixed highlight colour and records it so DeselectRoom can hide it
		/// again.
		/// </summary>
		void SelectRoom(PolygonOverlayElement element)
		{
			selectedRoom = element;
			selectedRoom.Color = 0x448DC63F;
			selectedRoom.Visible = true;
			RequestRefresh();
		}

		public void DeselectRoom()
		{
			// Without a tile provider no overlays exist yet, so there is nothing to clear.
			if (TileProvider == null)
			{
				return;
			}

			// DeselectRoom might be called before the element has been constructed (if the room icons are clicked quicker than it loads)
			lock (rendererView)
			{
                positionOverlay?.ClearBitmaps();
                if (selectedRoom != null)
                {
                    selectedRoom.Visible = false;
                }

                selectedRoom = null;
				RequestRefresh();
			}
		}

		/// <summary>
		/// Removes any earlier spot of the same type first, so each ResourceManager type appears at
		/// most once. Cameras are drawn through GenerateCamera, which reads the shared CameraAngle,
		/// so the most recent angle applies to every camera spot.
		/// </summary>
		public void ShowSpot(Double2 position, ResourceManager.Type type, float angle = 0f)
		{
			if (renderer == null)
			{
				return;
			}
			lock (rendererView)
			{
				SetupBitmapOverlay();
				CameraAngle = angle;
				var size = ResourceManager.GetTextureSize(type);
				var icon = GetTexture(type);
				HideSpot(type);
				if (type == ResourceManager.Type.Camera)
				{
					BitmapOverlay.AddBitmap(position, GenerateCamera, new Double2(size, size), (int)type);
				}
				else
				{
					BitmapOverlay.AddBitmap(position, icon, new Double2(size, size), (int)type);
				}
				RequestRefresh();
			}
		}

		Texture GetTexture(ResourceManager.Type type)
		{
			return textures[type];
		}

		private void SetupBitmapOverlay()
		{
			if (BitmapOverlay == null)
			{
				BitmapOverlay = new BitmapOverlayElement(TileProvider, renderer);
				AddOverlayElement(BitmapOverlay);

				textures[ResourceManager.Type.RoomIndicator] = ResourceManager.CreateTexture(renderer, ResourceManager.Type.RoomIndicator);
				textures[ResourceManager.Type.Camera] = ResourceManager.CreateTexture(renderer, ResourceManager.Type.Camera);
				textures[ResourceManager.Type.RoomBimAccess] = ResourceManager.CreateTexture(renderer, ResourceManager.Type.RoomBimAccess);
				textures[ResourceManager.Type.LocationIndicator] = ResourceManager.CreateTexture(renderer, ResourceManager.Type.LocationIndicator);
				textures[ResourceManager.Type.RedSpot] = ResourceManager.CreateTexture(renderer, ResourceManager.Type.RedSpot);
				textures[ResourceManager.Type.ZsHotspot] = ResourceManager.CreateTexture(renderer, ResourceManager.Type.ZsHotspot);
				textures[ResourceManager.Type.Arrow] = ResourceManager.CreateTexture(renderer, ResourceManager.Type.Arrow);
				textures[ResourceManager.Type.DefaultMarker] = ResourceManager.CreateTexture(renderer, ResourceManager.Type.DefaultMarker);
			}
		}
		/// <summary>
		/// Spot and camera textures load on first use. Cameras are drawn 80 units wide and other
		/// spots 28. No earlier spot is removed, and cameras are drawn through GenerateCamera with
		/// the ResourceManager camera texture.
		/// </summary>
		public void ShowSpot(Double2 position, SpotType type, float angle = 0f)
		{
			if (renderer == null)
			{
				return;
			}

			lock (rendererView)
			{
				if (SpotBitmapTexture == null)
				{
					SetupBitmapOverlay();
					SpotBitmapTexture = renderer.CreateTexture(BitmapFontLoader.GetEmbeddedResource(SPOT_BITMAP), SPOT_BITMAP);
					CameraBitmapTexture = renderer.CreateTexture(BitmapFontLoader.GetEmbeddedResource(CAMERA_BITMAP), CAMERA_BITMAP);
				}
				CameraAngle = angle;
				var size = type == SpotType.Camera ? 80 : 28;
				var icon = type == SpotType.Camera ? CameraBitmapTexture : SpotBitmapTexture;
				if (type == SpotType.Camera)
				{
					BitmapOverlay.AddBitmap(position, GenerateCamera, new Double2(size, size), (int)type);
				}
				else
				{
					BitmapOverlay.AddBitmap(position, icon, new Double2(size, size), (int)type);
				}
				RequestRefresh();
			}
		}

		/// <summary>
		/// Builds a textured quad as two triangles: (-1,-1),(1,1),(1,-1) and (-1,-1),(-1,1),(1,1).
		/// Each corner is passed to Rotate with CameraAngle minus π/2, scaled by clipsize and
		/// offset by position.
		/// </summary>
		void GenerateCamera(Float2 position, Float2 clipsize, List<Colored2DMeshBase> meshes)
		{
			var vertices = new Float2[6];
			vertices[0] = vertices[3] = new Float2(-1, -1);
			vertices[1] = vertices[5] = new Float2(1, 1);
			vertices[2] = new Float2(vertices[1].X, vertices[0].Y);
			vertices[4] = new Float2(vertices[0].X, vertices[1].Y);

			// Set scale and rotation
			for (int i = 0; i < vertices.Length; i++)
			{
				vertices[i].Rotate(this.CameraAngle - (float)Math.PI / 2);
				vertices[i] = position + new Float2(vertices[i].X * clipsize.X, vertices[i].Y * clipsize.Y);
			}

			// Texture coordinates follow the same corner order, with -1 mapped to 0 and 1 mapped
			// to 1.
			var textureCoords = new Float2[6];
			textureCoords[0] = textureCoords[3] = new Float2(0, 0);
			textureCoords[1] = textureCoords[5] = new Float2(1, 1);
			textureCoords[2] = new Float2(textureCoords[1].X, textureCoords[0].Y);
			textureCoords[4] = new Float2(textureCoords[0].X, textureCoords[1].Y);

			var billboard = new Colored2DMesh
			{
				TriangleVertices = vertices,
				Texture = textures[ResourceManager.Type.Camera],
				TextureCoords = textureCoords,
				Topology = Colored2DMeshBase.PrimitiveTopology.TriangleList,
				Color = 0xFFFFFFFF
			};
			meshes.Add(billboard);
		}

		public void HideSpot(ResourceManager.Type type)
		{
			lock (rendererView)
			{
				// Does nothing before SetupBitmapOverlay has created the overlay.
				BitmapOverlay?.RemoveBitmap((int)type);
			}
		}

		public Double2 MapToCanvasSpace(Double2 p)
		{
			return tileRender.MapToCanvasSpace(p);
		}

		float CameraAngle;
        public bool SelectablePosition;

		/// <summary>
		/// Returns log2 of how many tiles cover the short side in render pixels, rounded up. For
		/// example, a short side of 360 at scale 2 with 256-pixel tiles gives 720/256 ≈ 2.81, which
		/// rounds up to 3, so the result is log2(3) ≈ 1.585.
		/// </summary>
		public double DefaultZoomLevel()
		{
			return Math.Log(Math.Ceiling(Math.Min(Width, Height) * TileRenderPixelScale() / TileProvider.TileSize)) / Math.Log(2);
		}

		void SetStatus(Exception e)
		{
			// Error messages always mark the view as not ready.
			SetStatus(e.Message.GetErrorText(), ready: false);
		}

		/// <summary>
		/// Overwrites every status field at once, so any detail or busy flag not passed is cleared.
		/// </summary>
		void SetStatus(string title, string detail = null, bool busy = false, bool ready = true)
		{
			StatusTitle = title;
			StatusDetail = detail;
			IsBusy = busy;
			this.ready = ready;

			// Send event on status changed
			StatusChanged?.Invoke(this, EventArgs.Empty);
			RequestRefresh();
		}

		/// <summary>
		/// Does nothing until the renderer and tile provider exist. The old signs element is
		/// removed and a new one is built, with a 1 by 1 view size until OnDisplay sets the real
		/// size.
		/// </summary>
		public void SetTextSigns(List<(string text, Double2 origin, uint color)> items)
		{
			if (tileRender == null || rendererView == null)
			{
				return;
			}

			// Mutually exclusive with renderer callbacks (display)
			lock (rendererView)
			{
				if (TileProvider == null)
				{
					return;
				}

				if (signs != null)
				{
					tileRender.RemoveOverlayElement(signs);
					signs = null;
				}

				if (signs == null)
				{
					signs = new TextSignOverlayElement(TileProvider, font) { ViewSize = new Int2(1, 1) };
				}

				foreach (var item in items)
				{
					signs.AddSign(item.text, item.origin, item.color);
				}

				tileRender.AddOverlayElement(signs);
				RequestRefresh();
			}
		}

		bool takeScreenshot;

		/// <summary>
		/// Only sets a flag; the capture happens during the next OnDisplay, after the refresh is
		/// requested.
		/// </summary>
		public void TakeScreenshot()
		{
			takeScreenshot = true;
			RequestRefresh();
		}
	}

	/// <summary>
	/// Makes the button square with a border radius of half its side.
	/// </summary>
	public class RoundButton : Button
	{
		protected override void OnSizeAllocated(double width, double height)
		{
			// Both branches give the width, so 100 by 60 yields 100, and 60 by 100 yields 60. With
			// diameter 75, the integer division gives a border radius of 37.
			var diameter = (int)(width > height ? width : Math.Min(height, width));
			
			WidthRequest = diameter;
			HeightRequest = diameter;
			BorderRadius = diameter/2;
			base.OnSizeAllocated(diameter, diameter);
		}
	}
}
