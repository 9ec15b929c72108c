/*
 * View model behind a page that records one meter reading for a given meter and queues it for
 * sending. The page binds the value, date and time, and the command runs CheckValue, which either
 * raises one of the prompt events or calls Send. Send builds a measurement from the combined date
 * and time and hands it to the shared outbox, then raises SendHandler. The meter passed to the
 * constructor supplies the overflow limit and the latest-reading display text.
 */
using System;
using System.Windows.Input;
using Common.ViewModels;
using Xamarin.Forms;
using FM.Service;
using Common.Utilities;
using FM.Measurements.Caching;
using Common.Caching.Synchronization;

namespace FMApp.Assets.ViewModels
{
    public class AddEnergyMeasurementViewModel : ViewModelBase
    {
        #region fields

        #region commands
        private ICommand _SendCommand;
        #endregion

        #region metermobile field
        public MeterMobile meterMobile;
        #endregion

        #region measurement
        private DateTime _MeasurementDate = DateTime.Now;
        /// <summary>
        /// Truncated to whole minutes; it is added to the date part whenever MeasurementDate or
        /// MeasurementTime changes.
        /// </summary>
        public TimeSpan _MeasurementTime = new TimeSpan(DateTime.Now.Hour, DateTime.Now.Minute, 0);
        private double? _MeterValue;
        #endregion

        private double? estimatedValue;

        /// <summary>
        /// Set by the first Send and never reset, so a view model queues at most one measurement.
        /// </summary>
        private bool SendClicked = false;

        #endregion

        #region public event handlers

        public event EventHandler SendHandler;
        public event EventHandler PromptOverflowHandler;
        public event EventHandler PromptUnderflowHandler;
        public event EventHandler PromptMissingValue;

        #endregion

        #region public properties

        public ICommand SendCommand
        {
            get => _SendCommand;
            private set
            {
                if (Equals(_SendCommand, value))
                    return;

                _SendCommand = value;
                OnPropertyChanged(nameof(SendCommand));
            }
        }



        public string MeterNumber
        {
            get => meterMobile.MeterNumber;
        }


        public string MeterType
        {
            get => meterMobile.MeterType;
        }

        public string LatestMeasurement
        {
            get => GetLatestMeasurementString();
        }
        

        public double? MeterValue
        {
            get => _MeterValue;
            set
            {
                // A value above OverflowValue is dropped: only the local parameter is overwritten,
                // and the stored value stays as it was. PropertyChanged is still raised so a bound
                // entry shows the old value again. Null and negative values are stored; CheckValue
                // rejects them later.
                if (_MeterValue == value)
                    return;
                if (value > meterMobile.OverflowValue)
                {
                    value = _MeterValue;
                }
                else
                {
                    _MeterValue = value;
                }
                OnPropertyChanged(nameof(MeterValue));
            }
        }

        public DateTime MeasurementDate
        {
            // The backing field holds date plus time, but only the day is exposed to the date
            // picker.
            get => _MeasurementDate.Date;
            set
            {
                // The field is rebuilt from the picked day plus the current time, so picking a day
                // with a time of 14:30 stores that day at 14:30.
                if (Equals(_MeasurementDate, value.Date + _MeasurementTime))
                    return;

                _MeasurementDate = new DateTime(value.Year, value.Month, value.Day) + _MeasurementTime;
                OnPropertyChanged(nameof(MeasurementDate));
            }
        }

        public TimeSpan MeasurementTime
        {
            get => _MeasurementTime;
            set
            {
                if (Equals(_MeasurementTime, value))
                    return;

                _MeasurementTime = value;
                // Re-running the date setter merges the new time into the backing field. It must
                // come after the time field is updated, or the old time would be kept.
                MeasurementDate = _MeasurementDate;
                OnPropertyChanged(nameof(MeasurementTime));
            }
        }

        #endregion

        #region constructors

        public AddEnergyMeasurementViewModel(MeterMobile meter)
        {
            meterMobile = meter;
            PageTitle = L.T("Add reading");
            SendCommand = new Command(CheckValue);
        }

        #endregion

        #region methods

        public void ShowTimePicker()
        {
            TimePicker timePicker = new TimePicker();
        }


        public string GetLatestMeasurementString()
        {
            if (!meterMobile.LatestMeasurementValue.HasValue)
            {
                return L.T("No reading");
            }
            // The invariant format is switched to a decimal comma, so 12.5 shows as "12,5"
            // followed by the short date. LatestMeasurementDate must be set whenever a value
            // exists, because .Value throws on null.
            return meterMobile.LatestMeasurementValue.Value.ToString(System.Globalization.CultureInfo.InvariantCulture).Replace('.', ',') + " (" + meterMobile.LatestMeasurementDate.Value.ToString("d") + ")";
        }

        private void CheckValue()
        {
            // The checks run in order (missing, above OverflowValue, negative), and only a value
            // passing all three reaches Send.
            if (!MeterValue.HasValue)
            {
                PromptMissingValue?.Invoke(this, EventArgs.Empty);
            }
            else if (MeterValue > meterMobile.OverflowValue)
            {
                PromptOverflowHandler?.Invoke(this, EventArgs.Empty);
            }
            else if (MeterValue < 0)
            {
                PromptUnderflowHandler?.Invoke(this, EventArgs.Empty);
            }
            else
            {
                Send();
            }
        }

        public void Send()
        {
            if (SendClicked) return;
            SendClicked = true;

            MeasurementAction measurementAction = new MeasurementAction(new MeasurementMobile()
            {
                MeasurementDate = _MeasurementDate,
                MeasurementValue = MeterValue.Value,
                MeterMasterID = meterMobile.MasterID
            });
            Outbox<MeasurementAction>.Instance.AddAction(measurementAction);
            // Fire runs after AddAction so the queued measurement is included. SendHandler is
            // raised right after, without waiting on any delivery result.
            Outbox<MeasurementAction>.Instance.Fire(false);

            SendHandler?.Invoke(this, EventArgs.Empty);
        }

        #endregion

    }


}
