using System;
using System.ComponentModel;
using System.Globalization;
using System.Reflection;
using System.Runtime.CompilerServices;
using Common.Utilities;
using Xamarin.Forms;

namespace Common.Controls.Form
{
    /// <summary>
    /// One row of a FormView. A row made with a source and a property name edits that property of
    /// the source (usually a view model) and follows its changes; one made without keeps its own
    /// value. allowEditProperty names a bool property of the source that must be true for the row to
    /// be shown; isRequiredProperty a bool property that makes the row required.
    /// </summary>
    public abstract class FormEntry : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>Raised when the row starts or stops being shown.</summary>
        public event EventHandler ShownChanged;

        readonly PropertyInfo property;
        readonly string allowEditProperty;
        readonly string isRequiredProperty;
        object ownValue;
        bool isRequired;
        bool visible = true;
        string label;
        Cell cell;

        public object Source { get; }
        public string PropertyName { get; }

        public string UID { get; set; }

        public string Label
        {
            get => label;
            set
            {
                label = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(DisplayLabel));
            }
        }

        public bool IsRequired
        {
            get => isRequiredProperty != null ? ReadBool(isRequiredProperty) : isRequired;
            set
            {
                isRequired = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(DisplayLabel));
            }
        }

        /// <summary>Set false to hide the row.</summary>
        public bool Visible
        {
            get => visible;
            set
            {
                if (visible == value)
                    return;
                visible = value;
                ShownChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        /// <summary>Whether the form shows the row now.</summary>
        public bool IsShown => Visible && (allowEditProperty == null || ReadBool(allowEditProperty));

        /// <summary>The label as shown: required rows are marked with an asterisk.</summary>
        public virtual string DisplayLabel => IsRequired ? Label + " *" : Label;

        protected FormEntry() : this(null, null)
        {
        }

        protected FormEntry(object source, string propertyName, string allowEditProperty = null, string isRequiredProperty = null)
        {
            Source = source;
            PropertyName = propertyName;
            this.allowEditProperty = string.IsNullOrEmpty(allowEditProperty) ? null : allowEditProperty;
            this.isRequiredProperty = string.IsNullOrEmpty(isRequiredProperty) ? null : isRequiredProperty;
            if (source != null && !string.IsNullOrEmpty(propertyName))
                property = source.GetType().GetRuntimeProperty(propertyName);
            if (source is INotifyPropertyChanged notifying)
                notifying.PropertyChanged += Source_PropertyChanged;
        }

        void Source_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == PropertyName)
                OnValueChanged();
            else if (e.PropertyName == allowEditProperty)
                ShownChanged?.Invoke(this, EventArgs.Empty);
            else if (e.PropertyName == isRequiredProperty)
                OnPropertyChanged(nameof(DisplayLabel));
        }

        bool ReadBool(string name)
        {
            var value = Source?.GetType().GetRuntimeProperty(name)?.GetValue(Source);
            return value is bool b && b;
        }

        /// <summary>The value: the source's property, or the row's own value when it has no source.</summary>
        protected object RawValue
        {
            get => Source == null ? ownValue : property?.GetValue(Source);
            set
            {
                if (Source == null)
                {
                    if (Equals(ownValue, value))
                        return;
                    ownValue = value;
                    OnValueChanged();
                }
                else if (property != null && property.CanWrite)
                {
                    property.SetValue(Source, ConvertTo(value, property.PropertyType));
                    if (!(Source is INotifyPropertyChanged))
                        OnValueChanged();
                }
            }
        }

        /// <summary>The type the value is stored as.</summary>
        protected Type ValueType => property?.PropertyType;

        static object ConvertTo(object value, Type type)
        {
            var target = Nullable.GetUnderlyingType(type) ?? type;
            if (value == null || target.IsInstanceOfType(value))
                return value;
            if (target.GetTypeInfo().IsEnum)
                return Enum.ToObject(target, value);
            return Convert.ChangeType(value, target, CultureInfo.CurrentCulture);
        }

        /// <summary>Tells the row's views that the value changed.</summary>
        protected virtual void OnValueChanged()
        {
            OnPropertyChanged("Value");
            OnPropertyChanged("Text");
        }

        /// <summary>Whether the row has no value (a required row without one is missing).</summary>
        public virtual bool IsEmpty => RawValue == null || RawValue is string s && string.IsNullOrWhiteSpace(s);

        /// <summary>The table cell of the row, made once.</summary>
        public Cell Cell
        {
            get
            {
                if (cell == null)
                {
                    var viewCell = new ViewCell();
                    cell = viewCell;
                    viewCell.View = CreateView();
                }
                return cell;
            }
        }

        /// <summary>The row's views; a row that acts on a tap handles Cell.Tapped here.</summary>
        protected abstract View CreateView();

        /// <summary>The row's label, bound to DisplayLabel.</summary>
        protected Label CreateLabel()
        {
            var result = new Label { VerticalTextAlignment = TextAlignment.Center, BindingContext = this };
            result.SetBinding(Xamarin.Forms.Label.TextProperty, nameof(DisplayLabel));
            return result;
        }

        /// <summary>The usual row: the label, then the editing view beside or below it.</summary>
        protected View Row(View editor, bool stacked = false)
        {
            var layout = new StackLayout
            {
                Orientation = stacked ? StackOrientation.Vertical : StackOrientation.Horizontal,
                Padding = new Thickness(15, 8),
                Children = { CreateLabel() }
            };
            if (editor.HorizontalOptions.Alignment == LayoutAlignment.Fill)
                editor.HorizontalOptions = LayoutOptions.FillAndExpand;
            else
                editor.HorizontalOptions = new LayoutOptions(editor.HorizontalOptions.Alignment, true);
            layout.Children.Add(editor);
            return layout;
        }

        protected static string T(string text) => L.T(text);

        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }

    /// <summary>A row whose value is a TValue.</summary>
    public abstract class FormEntry<TValue> : FormEntry
    {
        /// <summary>Raised with the new value when it changes.</summary>
        public event EventHandler<TValue> ValueChanged;

        protected FormEntry() : this(null, null)
        {
        }

        protected FormEntry(object source, string propertyName, string allowEditProperty = null, string isRequiredProperty = null)
            : base(source, propertyName, allowEditProperty, isRequiredProperty)
        {
        }

        public TValue Value
        {
            get
            {
                var raw = RawValue;
                if (raw is TValue value)
                    return value;
                if (raw == null)
                    return default(TValue);
                if (typeof(TValue) == typeof(string))
                    return (TValue)(object)raw.ToString();
                var target = Nullable.GetUnderlyingType(typeof(TValue)) ?? typeof(TValue);
                return (TValue)Convert.ChangeType(raw, target, CultureInfo.CurrentCulture);
            }
            set => RawValue = value;
        }

        protected override void OnValueChanged()
        {
            base.OnValueChanged();
            ValueChanged?.Invoke(this, Value);
        }
    }
}
