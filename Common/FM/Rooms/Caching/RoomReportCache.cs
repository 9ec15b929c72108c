using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using FM.Common.Caching;
using FM.Service;
using Newtonsoft.Json;

namespace FM.Rooms.Caching
{
    /// <summary>
    /// The rooms read so far (of the placement picked with UpdatePlacement, of the offline download,
    /// and single rooms) and the report of one room (MasterID). Rooms stay held across placements.
    /// </summary>
    public class RoomReportCache : Cache<RoomReportCache.RoomData>
    {
        public class RoomData
        {
            public Dictionary<int, RoomMobile> Rooms { get; set; } = new Dictionary<int, RoomMobile>();
            public Dictionary<int, ViewReport> Reports { get; set; } = new Dictionary<int, ViewReport>();
        }

        public static RoomReportCache Instance => UserCache.Instance?.Rooms;

        int buildingMasterID;
        int floorMasterID;

        internal RoomReportCache(string folder) : base(folder)
        {
        }

        /// <summary>The room whose report is shown.</summary>
        public int MasterID { get; set; }

        protected override string Name => "Rooms";

        RoomData Held => Data ?? new RoomData();

        /// <summary>The rooms are announced while no room's report is shown; a room's report only when it is held.</summary>
        protected override bool Announces => MasterID <= 0 || Report != null;

        /// <summary>Reads the rooms of the placement's building and the shown room with its report, into the held rooms.</summary>
        protected override async Task<RoomData> FetchAsync()
        {
            int building = buildingMasterID, masterID = MasterID;
            var rooms = building > 0 ? await WS.S.GetRoomsForBuildingAsync(building) : new List<RoomMobile>();
            RoomMobile room = null;
            ViewReport report = null;
            if (masterID > 0)
            {
                room = await GetRoomFromServerAsync(masterID);
                report = await WS.S.GetRoomReportAsync(masterID);
            }
            var result = Serializer.Copy(Held);
            foreach (var r in rooms.Concat(room == null ? new RoomMobile[0] : new[] { room }))
                result.Rooms[r.MasterID] = r;
            if (report != null)
                result.Reports[masterID] = report;
            return result;
        }

        static Task<RoomMobile> GetRoomFromServerAsync(int masterID)
        {
            var answer = new TaskCompletionSource<RoomMobile>();
            WS.S.BeginGetRoomMobile(masterID, (e, xml) => answer.TrySetException(e), r => answer.TrySetResult(r));
            return answer.Task;
        }

        /// <summary>forceReload first announces the held rooms; alwaysUpdate reads the server even when they are fresh.</summary>
        public new void Update(bool forceReload = false, bool alwaysUpdate = true) => base.Update(forceReload, alwaysUpdate);

        /// <summary>Picks the building and floor (0 or less: every floor) whose rooms CurrentRooms lists.</summary>
        public void UpdatePlacement(int buildingMasterID, int floorMasterID = -1)
        {
            this.buildingMasterID = buildingMasterID;
            this.floorMasterID = floorMasterID;
        }

        public List<RoomMobile> CurrentRooms => Held.Rooms.Values
            .Where(r => r.BuildingMasterId == buildingMasterID && (floorMasterID <= 0 || r.FloorMasterId == floorMasterID))
            .OrderBy(r => r.Name)
            .ToList();

        public RoomMobile Room => GetRoom(MasterID);

        public ViewReport Report => Held.Reports.TryGetValue(MasterID, out var report) ? report : null;

        public RoomMobile GetRoom(int masterID) => Held.Rooms.TryGetValue(masterID, out var room) ? room : null;

        /// <summary>The room, held or else read from the server (also one outside the user's placements); null when neither has it.</summary>
        public async Task<RoomMobile> GetRoomAsync(int masterID)
        {
            var room = GetRoom(masterID);
            if (room != null || masterID <= 0)
                return room;
            try
            {
                room = await GetRoomFromServerAsync(masterID);
            }
            catch (System.Exception)
            {
                return null;
            }
            PersistRooms(new List<RoomMobile> { room });
            return room;
        }

        /// <summary>Keeps the rooms (e.g. of the offline download) with the held ones.</summary>
        public void PersistRooms(List<RoomMobile> rooms)
        {
            var data = Serializer.Copy(Held);
            foreach (var room in rooms ?? new List<RoomMobile>())
                data.Rooms[room.MasterID] = room;
            Store("", data, LastUpdated);
        }
    }

    /// <summary>A changed room waiting to be saved on the server; the rooms are read again once sent.</summary>
    public class RoomAction : Serializable<RoomMobile>
    {
        [JsonConstructor]
        RoomAction()
        {
        }

        public RoomAction(RoomMobile room)
        {
            Data = Serializer.Copy(room);
        }

        public override int MasterID => Data.MasterID;

        public override string Description => Data.Name;

        public override async Task SendAsync()
        {
            var saved = await WS.S.SaveRoomAsync(Data);
            RoomReportCache.Instance?.PersistRooms(new List<RoomMobile> { saved ?? Data });
            RoomReportCache.Instance?.MarkStale();
        }
    }
}
