using System.Threading.Tasks;
using FM.Service;
using Newtonsoft.Json;

namespace FM.Common.Caching
{
    /// <summary>A changed building waiting to be saved on the server; the building caches read it again once sent.</summary>
    public class BuildingAction : Serializable<BuildingInfo>
    {
        [JsonConstructor]
        BuildingAction()
        {
        }

        public BuildingAction(BuildingInfo building)
        {
            Data = Serializer.Copy(building);
        }

        public override int MasterID => Data.MasterID;

        public override string Description => Data.Name;

        public override async Task SendAsync()
        {
            await WS.S.SaveBuildingAsync(Data);
            var user = UserCache.Instance;
            if (user == null)
                return;
            user.BuildingReportCache.MarkStale();
            user.Buildings.Update(false, true);
        }
    }
}
