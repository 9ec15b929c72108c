using System.Collections.Generic;
using System.Linq;
using Xamarin.Forms;

namespace Common.Controls.Form
{
    /// <summary>
    /// A table of FormSections: one table section per form section, one cell per shown row. The
    /// table is rebuilt when the sections are replaced or a row is shown or hidden.
    /// </summary>
    public class FormView : TableView
    {
        public static readonly BindableProperty HasFabProperty =
            BindableProperty.Create(nameof(HasFab), typeof(bool), typeof(FormView), false, propertyChanged: (b, o, n) => ((FormView)b).Rebuild());

        List<FormSection> items = new List<FormSection>();

        public FormView()
        {
            Intent = TableIntent.Form;
            Root = new TableRoot();
        }

        /// <summary>Leaves an empty row at the end so a floating action button covers no row.</summary>
        public bool HasFab
        {
            get => (bool)GetValue(HasFabProperty);
            set => SetValue(HasFabProperty, value);
        }

        public List<FormSection> Items
        {
            get => items;
            set
            {
                foreach (var entry in items.SelectMany(s => s.Children))
                    entry.ShownChanged -= Entry_ShownChanged;
                items = value ?? new List<FormSection>();
                foreach (var entry in items.SelectMany(s => s.Children))
                    entry.ShownChanged += Entry_ShownChanged;
                Rebuild();
            }
        }

        public void UpdateItems(List<FormSection> sections)
        {
            Items = sections;
        }

        void Entry_ShownChanged(object sender, System.EventArgs e)
        {
            Device.BeginInvokeOnMainThread(Rebuild);
        }

        void Rebuild()
        {
            var root = new TableRoot();
            foreach (var section in items)
            {
                var tableSection = new TableSection(section.Title ?? "");
                foreach (var entry in section.Children.Where(c => c.IsShown))
                    tableSection.Add(entry.Cell);
                root.Add(tableSection);
            }
            if (HasFab)
                root.Add(new TableSection { new ViewCell { View = new BoxView { HeightRequest = 80, Color = Color.Transparent } } });
            Root = root;
        }
    }
}
