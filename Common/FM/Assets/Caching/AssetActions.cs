/*
 * Defines queued server writes for assets and image registrations. Each action holds the object to
 * send in Data, built through Serializer.Copy when the action is created, and exposes its MasterID
 * and name for display. SendAsync makes the web service call first. Only after that call returns
 * without throwing does it touch the signed-in user's caches, so a failed send leaves them as they
 * were.
 */
using System.Threading.Tasks;
using FM.Common.Caching;
using FM.Service;
using Newtonsoft.Json;

namespace FM.Assets.Caching
{
    /// <summary>A new, changed or deleted asset waiting to be saved on the server.</summary>
    public class AssetAction : Serializable<AssetMobile>
    {
        /// <summary>
        /// The attribute tells Json.NET to use this private parameterless constructor when it reads
        /// a stored action back from JSON.
        /// </summary>
        [JsonConstructor]
        AssetAction()
        {
        }

        public AssetAction(AssetMobile asset)
        {
            Data = Serializer.Copy(asset);
        }

        public override int MasterID => Data.MasterID;

        public override string Description => Data.Name;

        public override async Task SendAsync()
        {
            await WS.S.SaveAssetAsync(Data);
            // With no signed-in user there are no per-user caches to refresh, so the action just
            // ends after the save.
            var user = UserCache.Instance;
            if (user == null)
                return;
            user.AssetListCache.MarkStale();
            // The report cache for this asset's MasterID is marked stale too, so the asset's own
            // report is fetched again.
            user.GetAssetReportCache(Data.MasterID).MarkStale();
            user.AssetFolderCache.Update(false, true);
        }
    }

    /// <summary>An image placed on a drawing, waiting to be registered on the server.</summary>
    public class ImageRegistrationAction : Serializable<ImageRegistrationMobile>
    {
        [JsonConstructor]
        ImageRegistrationAction()
        {
        }

        public ImageRegistrationAction(ImageRegistrationMobile registration)
        {
            Data = Serializer.Copy(registration);
        }

        public override int MasterID => Data.MasterID;

        public override string Description => Data.Name;

        public override async Task SendAsync()
        {
            await WS.S.AddImageRegistrationAsync(Data);
            var user = UserCache.Instance;
            // A null user skips the refresh; the registration itself has already been sent.
            if (user != null)
                user.SignPositionCache.Update(false, true);
        }
    }
}
