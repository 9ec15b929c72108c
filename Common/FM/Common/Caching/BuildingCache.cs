using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Calbedex.Shared.Geometry2D;
using Common.Models;
using FM.Service;

namespace FM.Common.Caching
{
    /// <summary>The user's buildings.</summary>
    public class BuildingCache : Cache<List<Building>>
    {
        public static BuildingCache Instance => UserCache.Instance?.Buildings;

        internal BuildingCache(string folder) : base(folder)
        {
        }

        protected override string Name => "Buildings";

        protected override async Task<List<Building>> FetchAsync()
        {
            var buildings = await WS.S.GetBuildingsAsync();
            return buildings.Select(b => new Building(b)).ToList();
        }

        List<Building> Buildings => Data ?? new List<Building>();

        public Building GetBuilding(int masterID) => Buildings.FirstOrDefault(b => b.MasterID == masterID);

        /// <summary>The building, from the cache or else from the server (also one outside the user's buildings); null when neither has it.</summary>
        public async Task<Building> GetBuildingAsync(int masterID)
        {
            var building = GetBuilding(masterID);
            if (building != null || masterID <= 0)
                return building;
            var answer = new TaskCompletionSource<Building>();
            WS.S.BeginGetBuildingUnrestricted(masterID, (e, xml) => answer.TrySetResult(null),
                report => answer.TrySetResult(report?.Building == null ? null : new Building(report.Building)));
            return await answer.Task;
        }

        public Dictionary<int, Building> GetBuildingDictionary() => Buildings.GroupBy(b => b.MasterID).ToDictionary(g => g.Key, g => g.First());

        /// <summary>The distance in km between two positions; double.MaxValue when either is unknown.</summary>
        public double GetDistance(GeoPosition from, GeoPosition to)
        {
            if (from == null || to == null || !from.IsAvailable || !to.IsAvailable)
                return double.MaxValue;
            return GeoPosition.Distance(from.Latitude, from.Longitude, to.Latitude, to.Longitude);
        }

        /// <summary>The nearest building within maxDistance km of the position, or null.</summary>
        public Building GetClosestBuilding(GeoPosition position, double maxDistance, LocationContext context)
        {
            return Buildings.Where(b => b.Center.IsAvailable)
                .Select(b => new { Building = b, Distance = GetDistance(position, b.Center) })
                .Where(x => x.Distance <= maxDistance)
                .OrderBy(x => x.Distance)
                .FirstOrDefault()?.Building;
        }

        /// <summary>The buildings with a position, as map entries; every context shows the same buildings.</summary>
        public IEnumerable<MapEntry> GetMapEntries(LocationContext context)
        {
            return Buildings.Where(b => b.Center.IsAvailable).Select(b => new MapEntry
            {
                ID = b.MasterID,
                ObjectType = CalbedexFmObjectTypeEnum.Building,
                Name = b.Name,
                Coordinates = new List<Double2> { new Double2(b.Latitude, b.Longitude) }
            }).ToList();
        }
    }

    /// <summary>The lots of the user's estates.</summary>
    public class LotCache : Cache<List<Lot>>
    {
        public static LotCache Instance => UserCache.Instance?.Lots;

        internal LotCache(string folder) : base(folder)
        {
        }

        protected override string Name => "Lots";

        protected override async Task<List<Lot>> FetchAsync()
        {
            var serializer = new Serializer();
            return serializer.Deserialize<List<Lot>>(serializer.Serialize(await WS.S.GetLotsAsync()));
        }

        List<Lot> Lots => Data ?? new List<Lot>();

        public Lot GetLot(int masterID) => Lots.FirstOrDefault(l => l.MasterID == masterID);

        /// <summary>The lot a point (latitude X, longitude Y) lies on: the lot nearest to it; null when there are none.</summary>
        public Lot GetLotFromPoint(Double2 point)
        {
            return Lots.Where(l => l.Center.IsAvailable)
                .OrderBy(l => GeoPosition.Distance(point.X, point.Y, l.Latitude, l.Longitude))
                .FirstOrDefault();
        }

        /// <summary>The nearest lot within maxDistance km of the position, or null.</summary>
        public Lot GetClosestLot(GeoPosition position, double maxDistance, LocationContext context)
        {
            if (position == null || !position.IsAvailable)
                return null;
            return Lots.Where(l => l.Center.IsAvailable)
                .Select(l => new { Lot = l, Distance = GeoPosition.Distance(position.Latitude, position.Longitude, l.Latitude, l.Longitude) })
                .Where(x => x.Distance <= maxDistance)
                .OrderBy(x => x.Distance)
                .FirstOrDefault()?.Lot;
        }

        public IEnumerable<MapEntry> GetMapEntries(LocationContext context)
        {
            return Lots.Where(l => l.Center.IsAvailable).Select(l => new MapEntry
            {
                ID = l.MasterID,
                ObjectType = CalbedexFmObjectTypeEnum.Lot,
                Name = l.Name,
                Coordinates = new List<Double2> { new Double2(l.Latitude, l.Longitude) }
            }).ToList();
        }
    }
}
