using System.Collections.Generic;
using System.Threading.Tasks;
using FM.Assets.Caching;
using FM.Common.Caching;
using FM.Service;
using Newtonsoft.Json;

namespace FM.Measurements.Caching
{
    /// <summary>A meter reading waiting to reach the server.</summary>
    public class MeasurementAction : Serializable<MeasurementMobile>
    {
        [JsonConstructor]
        MeasurementAction()
        {
        }

        public MeasurementAction(MeasurementMobile measurement)
        {
            Data = Serializer.Copy(measurement);
        }

        /// <summary>The meter read.</summary>
        public override int MasterID => Data.MeterMasterID;

        public override string Description => $"{Data.MeasurementDate:d}: {Data.MeasurementValue}";

        /// <summary>Sends the reading; the reports of the meter's asset are read again.</summary>
        public override async Task SendAsync()
        {
            await WS.S.AddMeasurementAsync(Data);
            foreach (var report in UserCache.Instance?.AssetReports ?? new List<AssetReportCache>())
                if (report.Asset?.Meter?.MasterID == Data.MeterMasterID)
                    report.Update(false, true);
        }
    }
}
