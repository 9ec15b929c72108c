using System;
using System.IO;
using Calbedex.Shared.Geometry2D;
using Newtonsoft.Json;

namespace FM.Common.Caching
{
    /// <summary>What the app remembers for the signed-in user between sessions (config.json in the user's folder).</summary>
    public class UserConfig
    {
        string path;

        /// <summary>The work order the user is checked in on, and since when (UTC).</summary>
        public int CurrentWorkOrderMasterID { get; set; }
        public DateTime? CurrentWorkOrderStarted { get; set; }
        public int LastUsedBuildingMasterID { get; set; }
        public int LastUsedClassificationMasterID { get; set; }
        public int LastUsedFloorMasterID { get; set; }
        public int LastUsedRoomMasterID { get; set; }
        public bool LastWorkOrderPlacedOnPosition { get; set; }
        /// <summary>Latitude (X) and longitude (Y) of the last work order placed on the map.</summary>
        public Double2 LastWorkOrderPosition { get; set; }
        public bool ReverseSortOrder { get; set; }
        public RoomListType RoomListType { get; set; } = RoomListType.List;

        internal static UserConfig Load(string path)
        {
            var config = File.Exists(path) ? JsonConvert.DeserializeObject<UserConfig>(File.ReadAllText(path)) : null;
            config = config ?? new UserConfig();
            config.path = path;
            return config;
        }

        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, JsonConvert.SerializeObject(this));
        }
    }
}
