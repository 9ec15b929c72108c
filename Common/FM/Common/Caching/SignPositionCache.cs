using System.Collections.Generic;
using System.Threading.Tasks;
using FM.Service;

namespace FM.Common.Caching
{
    /// <summary>The registrations (signs) placed by GPS and on each floor's drawing, for showing them offline.</summary>
    public class SignPositionCache : Cache<SignPositionCache.SignPositions>
    {
        public class SignPositions
        {
            public List<SignPosition> Gps { get; set; } = new List<SignPosition>();
            public Dictionary<int, List<SignPosition>> Floors { get; set; } = new Dictionary<int, List<SignPosition>>();
        }

        readonly FloorCache floors;

        internal SignPositionCache(string folder, FloorCache floors) : base(folder)
        {
            this.floors = floors;
        }

        protected override string Name => "SignPositions";

        /// <summary>Reads the GPS signs and the signs of every floor the floor cache holds.</summary>
        protected override async Task<SignPositions> FetchAsync()
        {
            var floorIDs = floors.Floors.ConvertAll(f => f.MasterID);
            var result = new SignPositions { Gps = await WS.S.GetSignPositionsForGPSAsync() };
            foreach (var floorID in floorIDs)
                result.Floors[floorID] = await WS.S.GetSignPositionsForFloorAsync(floorID);
            return result;
        }

        /// <summary>alert announces the held signs at once (CacheChanged) before the server is read.</summary>
        public new void Update(bool alert = false, bool alwaysUpdate = true) => base.Update(alert, alwaysUpdate);

        public List<SignPosition> GetSignPositionsForGPS() => Data?.Gps ?? new List<SignPosition>();

        public List<SignPosition> GetSignPositionsForFloor(int floorMasterID)
        {
            return Data != null && Data.Floors.TryGetValue(floorMasterID, out var signs) ? signs : new List<SignPosition>();
        }
    }
}
