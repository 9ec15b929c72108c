using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using BIMProxy;
using Calbedex.Shared.Geometry3D;
using Calbedex.Shared.Rendering;
using Common.DependencyServices;
using Common.Models;
using FM.Service;
using Newtonsoft.Json;
using Xamarin.Forms;

namespace Common.BimEngine
{
    /// <summary>
    /// Downloads building models from the BIM service into the cache folder and loads them. A
    /// model file is JSON: { Version, RenderOffset {X,Y,Z}, Nodes [{ID, Name, Min, Max}],
    /// Filters [{ID, Name, ElementIDs}], Floors [{Name, Elevation}] }, node bounds in render space
    /// (world minus RenderOffset).
    /// </summary>
    public static class Loader
    {
        public class LoadedModelData
        {
            public int Version { get; set; }
            public Double3 RenderOffset { get; set; }
            public List<SlimNode> Nodes { get; set; } = new List<SlimNode>();
            public List<ViewElementFilter> Filters { get; set; } = new List<ViewElementFilter>();
            public List<BaseFloor> Floors { get; set; } = new List<BaseFloor>();

            /// <summary>The highest element ID; element filters are sized by it.</summary>
            [JsonIgnore]
            public int MaxID => Nodes.Count == 0 ? 0 : Nodes.Max(n => n.ID);
        }

        static readonly Dictionary<int, CancellationTokenSource> downloads = new Dictionary<int, CancellationTokenSource>();

        /// <summary>
        /// True when the building's model is downloaded. Then the service is asked in the
        /// background for the model's version, and updateAvailable runs when it is newer.
        /// </summary>
        public static bool IsReady(MobilePMServiceClient bim, int buildingBaseID, Action updateAvailable)
        {
            var path = ModelPath(buildingBaseID);
            if (!DependencyServiceFactory.FileSystem.FileExists(path))
            {
                return false;
            }
            if (updateAvailable != null)
            {
                Task.Run(async () =>
                {
                    try
                    {
                        var building = await bim.BuildingGetByBaseIDAsync(buildingBaseID, false);
                        if (building != null && building.ModelVersion > Read(buildingBaseID).Version)
                        {
                            Device.BeginInvokeOnMainThread(updateAvailable);
                        }
                    }
                    catch (Exception)
                    {
                        // Without an answer the downloaded model is used as it is.
                    }
                });
            }
            return true;
        }

        /// <summary>
        /// Downloads the model in three steps (building, model, saving), reporting each step to
        /// progress (done, total) unless silent. An up-to-date local model is kept unless force.
        /// Ends with done or with error's message, or with neither when aborted.
        /// </summary>
        public static void Download(MobilePMServiceClient bim, int siteID, int buildingBaseID, bool force, bool silent,
            Action done, Action<string> error, Action<int, int> progress)
        {
            const int steps = 3;
            var abort = new CancellationTokenSource();
            lock (downloads)
            {
                downloads[buildingBaseID] = abort;
            }
            void Report(int step)
            {
                if (!silent)
                {
                    Device.BeginInvokeOnMainThread(() => progress(step, steps));
                }
            }
            Task.Run(async () =>
            {
                try
                {
                    Report(0);
                    var building = await bim.BuildingGetByBaseIDAsync(buildingBaseID, true);
                    var path = ModelPath(buildingBaseID);
                    if (abort.IsCancellationRequested)
                    {
                        return;
                    }
                    if (!force && DependencyServiceFactory.FileSystem.FileExists(path) && Read(buildingBaseID).Version >= building.ModelVersion)
                    {
                        Device.BeginInvokeOnMainThread(done);
                        return;
                    }
                    Report(1);
                    var bytes = await bim.ModelGetForBuildingAsync(siteID, buildingBaseID);
                    if (abort.IsCancellationRequested)
                    {
                        return;
                    }
                    Report(2);
                    // Parsed before saving, so a broken model never replaces a good one.
                    Parse(bytes);
                    DependencyServiceFactory.FileSystem.WriteStream(path, new MemoryStream(bytes));
                    Device.BeginInvokeOnMainThread(done);
                }
                catch (Exception e)
                {
                    if (!abort.IsCancellationRequested)
                    {
                        Device.BeginInvokeOnMainThread(() => error(e.Message));
                    }
                }
                finally
                {
                    lock (downloads)
                    {
                        if (downloads.TryGetValue(buildingBaseID, out var current) && current == abort)
                        {
                            downloads.Remove(buildingBaseID);
                        }
                    }
                }
            });
        }

        /// <summary>Stops the building's running download; it then reports nothing more.</summary>
        public static void RequestAbort(int buildingBaseID)
        {
            lock (downloads)
            {
                if (downloads.TryGetValue(buildingBaseID, out var abort))
                {
                    abort.Cancel();
                    downloads.Remove(buildingBaseID);
                }
            }
        }

        /// <summary>Loads the downloaded model off the main thread; done or error run on the main thread.</summary>
        public static void Load(int buildingBaseID, Action<LoadedModelData> done, Action<Exception> error)
        {
            Task.Run(() =>
            {
                try
                {
                    var model = Read(buildingBaseID);
                    Device.BeginInvokeOnMainThread(() => done(model));
                }
                catch (Exception e)
                {
                    Device.BeginInvokeOnMainThread(() => error(e));
                }
            });
        }

        internal static LoadedModelData Read(int buildingBaseID)
        {
            return Parse(DependencyServiceFactory.FileSystem.ReadAllBytes(ModelPath(buildingBaseID)));
        }

        static LoadedModelData Parse(byte[] bytes)
        {
            return JsonConvert.DeserializeObject<LoadedModelData>(Encoding.UTF8.GetString(bytes))
                ?? throw new InvalidDataException("The model file is empty");
        }

        static string ModelPath(int buildingBaseID)
        {
            return Path.Combine(DependencyServiceFactory.FileSystem.CacheFolderPath, UserData.CustomerID ?? "", "Models", buildingBaseID + ".json");
        }
    }
}
