/*
 * Edits how often a preventive maintenance plan repeats: interval count, interval type, weekdays,
 * start and end. Most properties read and write straight through to the plan, and each accepted
 * change calls UpdateDescriptionText. That method either sends an empty text for 'Never' or asks
 * the server for a description and passes it on through RefreshDescriptionText. An interval over
 * 1000 or an end before the start raises an event so the page can prompt the user. The start date
 * also sets the plan's monthly and yearly repeat day and month.
 */
using Common.Utilities;
using Common.ViewModels;
using FM.Service;
using System;
using System.Collections.Generic;
using System.Windows.Input;
using Xamarin.Forms;

namespace FMApp.Common.ViewModels
{
    public class SelectRepetitionViewModel : ViewModelBase
    {
        #region PreventivePlan
        /// <summary>
        /// Writing this field directly skips the notifications and repeat-field syncing that the
        /// Plan setter performs.
        /// </summary>
        public PreventivePlanMobile plan;

        public SelectRepetitionViewModel(PreventivePlanMobile plan){
            // Assigned through the property so the initial plan goes through the same syncing as
            // any later one.
            Plan = plan;
            PageTitle = L.T("Repetition");

            SelectRepetitionCommand = new ClickCommand(() =>
            {
                // Raised with null event args; the subscriber handles what selecting a repetition
                // does.
                SelectRepetitionHandler?.Invoke(this, null);
            });

        }

        public event EventHandler SelectRepetitionHandler;
        public event EventHandler<String> RefreshDescriptionText;
        
        public event EventHandler RefreshStartDate;
        public event EventHandler PromptTooHighInterval;
        public event EventHandler PromptInvalidEndDate;

        public ICommand SelectRepetitionCommand { get; }

        public PreventivePlanMobile Plan {
            get
            {
                return this.plan;
            }
            set {
                if (Equals(plan, value))
                     return;

                plan = value;

                // Interval and both dates below compare against the new plan's own values and
                // return at once. Days compares against the stored display text instead, so it
                // formats the new plan's weekdays.
                OnPropertyChanged("Interval");
                OnPropertyChanged("IntervalType");
                OnPropertyChanged("ShowDescriptionText");
                OnPropertyChanged("NextGeneratedWorkOrder");
                OnPropertyChanged("LastGeneratedWorkOrder");
                OnPropertyChanged("Plan");
                

                IntervalType = Plan.IntervalType.ToString();
                Interval = Plan.Interval;
                Days = Plan.Weekdays;

                NextGeneratedWorkOrder = Plan.StartDateUTC;
                // Set directly because the NextGeneratedWorkOrder assignment above finds the date
                // unchanged and returns. For example, a start on day 15 of month 3 gives
                // MonthRepeatOnDay 15, YearRepeatOnDayOfMonth 15 and YearRepeatOnMonth 3.
                Plan.MonthRepeatOnDay = Plan.StartDateUTC.Day;
                Plan.YearRepeatOnDayOfMonth = Plan.StartDateUTC.Day;
                Plan.YearRepeatOnMonth = Plan.StartDateUTC.Month;

                LastGeneratedWorkOrder = Plan.EndDateUTC;
                
            }
        }
        #endregion
 
        #region public properties
        private String _pageTitle;
        public String PageTitle
        {
            get { return _pageTitle; }
            set
            {
                if (string.Equals(_pageTitle, value, StringComparison.Ordinal))
                    return;
                _pageTitle = value;
                OnPropertyChanged();
            }

        }

        public int Interval
        {
            get { return Plan.Interval; }
            set
            {
                if (Interval == value)
                    return;
                // A value above 1000 is only reported, not stored: 1500 leaves Plan.Interval
                // unchanged, while zero or negative values are accepted.
                if (value > 1000)
                { 
                    PromptTooHighInterval?.Invoke(this, null);
                }
               
                else
                {
                    Plan.Interval = value;
                    RefreshStartDate?.Invoke(this, null);
                    OnPropertyChanged("Interval");
                    UpdateDescriptionText();
                }
                    
            }
        }

        public String IntervalType
        {
            // Any enum value other than Week, Month and Year reads as 'Never'.
            get { switch(Plan.IntervalType)
                    {
                        case PlanIntervalMobileTypeEnum.Week:
                            return L.T("Weekly");
                        case PlanIntervalMobileTypeEnum.Month:
                            return L.T("Monthly");
                        case PlanIntervalMobileTypeEnum.Year:
                            return L.T("Yearly");
                        default:
                            return L.T("Never");
                    }
            }
            set
            {
                if (string.Equals(IntervalType, value, StringComparison.Ordinal))
                    return;

                // Matching is on the localized labels. A string equal to none of them leaves the
                // plan type unchanged but still raises notifications and a description request.
                if ( value == L.T("Weekly"))
                {
                    Plan.IntervalType = PlanIntervalMobileTypeEnum.Week;
                }
                if (value == L.T("Monthly"))
                {
                    Plan.IntervalType = PlanIntervalMobileTypeEnum.Month;
                }
                if (value == L.T("Yearly"))
                {
                    Plan.IntervalType = PlanIntervalMobileTypeEnum.Year;
                }
                if (value == L.T("Never"))
                {
                    Plan.IntervalType = PlanIntervalMobileTypeEnum.Never;
                }


                OnPropertyChanged("IntervalType");
                UpdateDescriptionText();

                OnPropertyChanged("ShowDescriptionText");
            }
        }

        private String _descriptionText = "";
        public String DescriptionText
        {
            get { return _descriptionText; }
            set
            {
                if (string.Equals(_descriptionText, value, StringComparison.Ordinal))
                    return;
                _descriptionText = value;
                OnPropertyChanged();
            }

        }
        /// <summary>
        /// Holds the formatted day names shown to the user, while Plan.Weekdays keeps the raw
        /// comma-separated numbers.
        /// </summary>
        private String _days;
        public String Days
        {
            get { return _days; }
            set
            {
                if (string.Equals(_days, value, StringComparison.Ordinal))
                    return;

                Plan.Weekdays = value;
                String outputDays = "";
                String separator = "";

                // Numbers 1 to 7 map to Monday through Sunday, and any other token adds no name.
                // The separator is set after every token, so with English labels "1,3" gives
                // "Monday, Wednesday".
                String[] days = value.Split(',');
                foreach (String day in days)
                {
                    switch (day)
                    {
                        case "1":
                            outputDays += separator + L.T("Monday");
                            break;
                        case "2":
                            outputDays += separator + L.T("Tuesday");
                            break;
                        case "3":
                            outputDays += separator + L.T("Wednesday");
                            break;
                        case "4":
                            outputDays += separator + L.T("Thursday");
                            break;
                        case "5":
                            outputDays += separator + L.T("Friday");
                            break;
                        case "6":
                            outputDays += separator + L.T("Saturday");
                            break;
                        case "7":
                            outputDays += separator + L.T("Sunday");
                            break;
                        default:
                            break;
                    }
                    separator = ", ";
                }
                // Text over 35 characters is cut to 35 plus two dots: "Monday, Tuesday, Wednesday,
                // Thursday" has 36, so it becomes "Monday, Tuesday, Wednesday, Thursda..".
                if (outputDays.Length > 35)
                {
                    _days = outputDays.Substring(0, 35) + "..";
                }
                else
                {
                    _days = outputDays;
                }
               
               OnPropertyChanged("Days");
               UpdateDescriptionText();
                 
            }
        }

        


        public bool ShowDescriptionText {
            get {
                // False only when the type label equals the localized 'Never', which includes enum
                // values the getter does not list.
                return IntervalType != L.T("Never");
            }
        }

        public DateTime NextGeneratedWorkOrder
        {
            get { return Plan.StartDateUTC; }
            set
            {
                if (EqualityComparer<DateTime>.Default.Equals(NextGeneratedWorkOrder, value))
                    return;

                // The monthly and yearly repeat day and month follow the new start date; no check
                // against the end date is made here.
                Plan.MonthRepeatOnDay = value.Day;
                Plan.YearRepeatOnDayOfMonth = value.Day;
                Plan.YearRepeatOnMonth = value.Month;
                
                Plan.StartDateUTC = value;
                OnPropertyChanged();
                UpdateDescriptionText();

            }
        }
        public DateTime? LastGeneratedWorkOrder
        {
            get { return Plan.EndDateUTC; }
            set
            {

                if (System.Nullable.Equals(LastGeneratedWorkOrder, value))
                    return;

                // The end is stored even when it falls before the start, and the event only lets
                // the page warn about it. Null means no end date and is never reported.
                Plan.EndDateUTC = value;

                if (value != null)
                {
                    if( value < NextGeneratedWorkOrder)
                        PromptInvalidEndDate?.Invoke(this, null);
                }

               
                    OnPropertyChanged();
                UpdateDescriptionText();
            }
        }

        #endregion

        void UpdateDescriptionText()
        {
            // 'Never' needs no server text, so an empty string is sent right away without a
            // request.
            if (IntervalType == L.T("Never"))
            {
                RefreshDescriptionText?.Invoke(this, "");
                return;
            }

            // Only the success callback raises RefreshDescriptionText; no error callback is
            // passed.
            WS.S.BeginGetDescriptionText(plan, null, (string s) =>
            {
                RefreshDescriptionText?.Invoke(this, s);
            });
        }

    }
}
