using System.Threading.Tasks;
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

        public override Task SendAsync() => WS.S.AddMeasurementAsync(Data);
    }
}
