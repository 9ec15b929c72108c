/*
 * Defines a list cell that shows one work order row: a color, text fields for title, date, status,
 * responsible user and company, placement, help desk description and reporter, and an object type.
 * Every value lives in its own BindableProperty. Each CLR wrapper reads that property and writes
 * it only when the new value differs, then raises PropertyChanged itself. Xamarin.Forms bindings
 * write through the BindableProperty directly and skip the CLR setter. So the equality check and
 * the explicit notification only run when code assigns the properties in C#.
 */
using FM.Service;
using Xamarin.Forms;

namespace FMApp.Controls
{
    public class PMWorkOrderCell: ViewCell
    {
        public object NativeCell;
        /// <summary>
        /// When nothing is assigned or bound, the row color defaults to white.
        /// </summary>
        public static readonly BindableProperty WorkOrderColorProperty = BindableProperty.Create(nameof(WorkOrderColor), typeof(Color), typeof(PMWorkOrderCell), Color.White);

        public Color WorkOrderColor
        {
            get { return (Color)GetValue(WorkOrderColorProperty); }
            set
            {
                // Color equality compares the color components, so assigning an identical color
                // returns early without touching the store or notifying.
                if (WorkOrderColor == value)
                    return;
                SetValue(WorkOrderColorProperty, value);
                // SetValue already notifies on a real change, so a direct assignment raises
                // PropertyChanged for this name a second time.
                OnPropertyChanged(nameof(WorkOrderColor));
            }
        }

        /// <summary>
        /// The default is an empty string, not null, so an unbound cell reads "" for the title.
        /// </summary>
        public static readonly BindableProperty TitleProperty = BindableProperty.Create(nameof(Title), typeof(string), typeof(PMWorkOrderCell), "");
        public string Title
        {
            get { return (string)GetValue(TitleProperty); }
            set
            {
                // string.Equals compares by ordinal and treats two nulls as equal. It treats null
                // and "" as different, so moving from the "" default to null still stores and
                // notifies.
                if (string.Equals(Title, value))
                    return;

                SetValue(TitleProperty, value);
                OnPropertyChanged(nameof(Title));
            }
        }

        public static readonly BindableProperty DateProperty = BindableProperty.Create(nameof(Date), typeof(string), typeof(PMWorkOrderCell), "");

        public string Date
        {
            get { return (string)GetValue(DateProperty); }
            set
            {
                if (string.Equals(Date, value))
                    return;

                SetValue(DateProperty, value);
                OnPropertyChanged(nameof(Date));
            }
        }

        /// <summary>
        /// Same pattern as Title: the default is "" and the ordinal comparison skips unchanged
        /// values.
        /// </summary>
        public static readonly BindableProperty StatusProperty = BindableProperty.Create(nameof(Status), typeof(string), typeof(PMWorkOrderCell), "");
        public string Status
        {
            get { return (string)GetValue(StatusProperty); }
            set
            {
                if (string.Equals(Status, value))
                    return;

                SetValue(StatusProperty, value);
                OnPropertyChanged(nameof(Status));
            }
        }

        public static readonly BindableProperty ResponsibleUserProperty = BindableProperty.Create(nameof(ResponsibleUser), typeof(string), typeof(PMWorkOrderCell), "");
        public string ResponsibleUser
        {
            get { return (string)GetValue(ResponsibleUserProperty); }
            set
            {
                if (string.Equals(ResponsibleUser, value))
                    return;

                SetValue(ResponsibleUserProperty, value);
                OnPropertyChanged(nameof(ResponsibleUser));
            }
        }

        public static readonly BindableProperty ResponsibleCompanyProperty = BindableProperty.Create(nameof(ResponsibleCompany), typeof(string), typeof(PMWorkOrderCell), "");
        public string ResponsibleCompany
        {
            get { return (string)GetValue(ResponsibleCompanyProperty); }
            set
            {
                if (string.Equals(ResponsibleCompany, value))
                    return;

                SetValue(ResponsibleCompanyProperty, value);
                OnPropertyChanged(nameof(ResponsibleCompany));
            }
        }

        public static readonly BindableProperty PlacementProperty = BindableProperty.Create(nameof(Placement), typeof(string), typeof(PMWorkOrderCell), "");

        public string Placement
        {
            get { return (string)GetValue(PlacementProperty); }
            set
            {
                if (string.Equals(Placement, value))
                    return;

                SetValue(PlacementProperty, value);
                OnPropertyChanged(nameof(Placement));
            }
        }

        public static readonly BindableProperty PlacementPrecisionProperty = BindableProperty.Create(nameof(PlacementPrecision), typeof(string), typeof(PMWorkOrderCell), "");

        public string PlacementPrecision
        {
            get { return (string)GetValue(PlacementPrecisionProperty); }
            set
            {
                if (string.Equals(PlacementPrecision, value))
                    return;

                SetValue(PlacementPrecisionProperty, value);
                OnPropertyChanged(nameof(PlacementPrecision));
            }
        }

        /// <summary>
        /// The help desk text fields follow the same rule: the default is "", and a setter that
        /// changes nothing does nothing.
        /// </summary>
        public static readonly BindableProperty HelpDeskDescriptionProperty = BindableProperty.Create(nameof(HelpDeskDescription), typeof(string), typeof(PMWorkOrderCell), "");
        public string HelpDeskDescription
        {
            get
            {
                return (string)GetValue(HelpDeskDescriptionProperty);
            }
            set
            {
                if (string.Equals(HelpDeskDescription, value))
                    return;

                SetValue(HelpDeskDescriptionProperty, value);
                OnPropertyChanged(nameof(HelpDeskDescription));
            }
        }

        public static readonly BindableProperty HelpDeskReporterProperty = BindableProperty.Create(nameof(HelpDeskReporter), typeof(string), typeof(PMWorkOrderCell), "");
        public string HelpDeskReporter
        {
            get
            {
                return (string)GetValue(HelpDeskReporterProperty);
            }
            set
            {
                if (string.Equals(HelpDeskReporter, value))
                    return;

                SetValue(HelpDeskReporterProperty, value);
                OnPropertyChanged(nameof(HelpDeskReporter));
            }
        }

        /// <summary>
        /// default(CalbedexFmObjectTypeEnum) is the enum value 0, whichever member carries it.
        /// </summary>
        public static readonly BindableProperty ObjectTypeProperty = BindableProperty.Create(nameof(ObjectType), typeof(CalbedexFmObjectTypeEnum), typeof(PMWorkOrderCell), default(CalbedexFmObjectTypeEnum));

        public CalbedexFmObjectTypeEnum ObjectType
        {
            get { return (CalbedexFmObjectTypeEnum)GetValue(ObjectTypeProperty); }
            set
            {
                // Enum values compare by their underlying number, so re-assigning the current type
                // is a no-op.
                if (ObjectType == value)
                    return;

                SetValue(ObjectTypeProperty, value);
                OnPropertyChanged(nameof(ObjectType));
            }
        }

    }
}
