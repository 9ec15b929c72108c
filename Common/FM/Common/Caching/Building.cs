using System.Collections.Generic;
using Calbedex.Shared.Geometry2D;
using Common.Models;
using Common.Utilities;
using FM.Service;
using Newtonsoft.Json;

namespace FM.Common.Caching
{
    /// <summary>A building of the user's buildings, with what the screens show of it.</summary>
    public class Building : BuildingInfo
    {
        public Building()
        {
        }

        public Building(BuildingInfo building)
        {
            JsonConvert.PopulateObject(JsonConvert.SerializeObject(building), this);
        }

        [JsonIgnore]
        public GeoPosition Center => new GeoPosition(Latitude, Longitude);

        [JsonIgnore]
        public string NameAndAlternativeName => string.IsNullOrEmpty(AlternativeName) ? Name : $"{Name} ({AlternativeName})";

        /// <summary>The distance from the device's last known position, e.g. "1.2 km"; "" when either position is unknown.</summary>
        [JsonIgnore]
        public string Distance
        {
            get
            {
                var position = LocationHelper.SavedPosition;
                if (position == null || !position.IsAvailable || !Center.IsAvailable)
                    return "";
                var km = GeoPosition.Distance(position.Latitude, position.Longitude, Latitude, Longitude);
                return km < 1 ? $"{km * 1000:0} m" : $"{km:0.0} km";
            }
        }
    }

    /// <summary>A lot (a piece of land) of the user's estates.</summary>
    public class Lot : LotMobile
    {
        [JsonIgnore]
        public GeoPosition Center => new GeoPosition(Latitude, Longitude);
    }

    /// <summary>A building or lot as the map shows it: its id, kind, name and outline (latitude X, longitude Y).</summary>
    public class MapEntry
    {
        public int ID { get; set; }
        public CalbedexFmObjectTypeEnum ObjectType { get; set; }
        public string Name { get; set; }
        public List<Double2> Coordinates { get; set; } = new List<Double2>();
    }

    /// <summary>What a location is picked for.</summary>
    public enum LocationContext
    {
        None,
        BasicLocation,
        MyLocation,
        Filter,
        WorkOrder,
        Registration
    }

    /// <summary>How the room picker shows rooms, and what it is picking.</summary>
    public enum RoomListType
    {
        List,
        Drawing,
        SelectRoom,
        SelectMapPosition
    }
}
