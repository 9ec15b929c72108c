// Stand-in for the device's screen: the walk of the shown element tree that numbers its views, and taps on them.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Android.Support.Design.Widget;
using BottomNav.Controls;
using Xamarin.Forms.Internals;

namespace Xamarin.Forms.Platform.Android
{
    public sealed partial class TextScreen
    {
        // What the last screen numbered: views (tap/type/pick), toolbar items (tool) and tabs (tab).
        readonly List<Element> views = new List<Element>();
        readonly List<ToolbarItem> tools = new List<ToolbarItem>();
        readonly List<Page> tabs = new List<Page>();
        readonly List<Element> walked = new List<Element>();
        readonly Dictionary<Cell, TableView> tableCells = new Dictionary<Cell, TableView>();
        readonly Dictionary<Cell, (ListView List, int Group, int Index)> rows = new Dictionary<Cell, (ListView, int, int)>();
        TabbedPage tabbed;
        bool rendered;
        int openedUrisShown = AndroidPlatformServices.OpenedUris.Count;

        /// <summary>The current screen: tabs, title, toolbar items, the numbered views, then any popup and dialog on top.</summary>
        public string Render()
        {
            views.Clear();
            tools.Clear();
            tabs.Clear();
            rows.Clear();
            walked.Clear();
            tableCells.Clear();
            tabbed = null;
            rendered = true;
            if (IsClosed)
                return "(the app is closed)";
            var text = new StringBuilder();
            var chain = Chain(RootPage());
            var page = chain.LastOrDefault();
            tabbed = chain.OfType<TabbedPage>().LastOrDefault();
            if (tabbed != null)
            {
                var tabLayout = new TabLayout();
                foreach (var tab in tabbed.Children)
                {
                    tabs.Add(tab);
                    tabLayout.AddTab(tab.Title, TabBadge.Get(tabbed, tab), tab == tabbed.CurrentPage);
                }
                text.AppendLine(tabLayout.ToString());
            }
            if (page == null)
                return text.Append("(no page)").ToString();
            text.AppendLine($"== {page.Title} ==");
            for (var i = chain.Count - 1; i >= 0; i--)
                tools.AddRange(chain[i].ToolbarItems);
            if (tools.Count > 0)
                text.AppendLine("tools: " + string.Join("  ", tools.Select((t, i) => $"[{i + 1}] {t.Text}" + (t.IconImageSource == null ? "" : $" <{SourceName(t.IconImageSource)}>"))));
            var popup = PopupStack.LastOrDefault();
            if (popup != null)
            {
                // The popup covers the page; its dimmed background is a view of its own.
                views.Add(popup);
                text.AppendLine($"{views.Count}. -- popup background --");
            }
            Walk(popup ?? page, text, 0);
            if (dialogs.Count > 0)
                text.AppendLine(DescribeDialog(dialogs[dialogs.Count - 1]));
            // A uri the app opened (Device.OpenUri) went to another app: the screen says so once.
            lock (AndroidPlatformServices.OpenedUris)
                for (; openedUrisShown < AndroidPlatformServices.OpenedUris.Count; openedUrisShown++)
                    text.AppendLine($"(opened {AndroidPlatformServices.OpenedUris[openedUrisShown]})");
            return text.ToString().TrimEnd();
        }

        // Every element on the screen (the top popup, else the shown page), in order.
        IEnumerable<Element> ShownElements()
        {
            Render();
            return walked.ToList();
        }

        void Walk(Element element, StringBuilder text, int depth)
        {
            if (element is VisualElement visual && !visual.IsVisible)
                return;
            walked.Add(element);
            var line = Describe(element);
            if (line != null)
            {
                views.Add(element);
                text.Append(' ', depth * 2).Append(views.Count).Append(". ").AppendLine(OneLine(line));
                depth++;
            }
            // A view drawn by its own renderer (a map, a 3D view) may say what it draws: its public Describe(), or its head renderer's.
            var drawer = RendererOf(element) ?? element;
            if (drawer.GetType().GetMethod("Describe", System.Type.EmptyTypes)?.Invoke(drawer, null) is IEnumerable<string> drawn)
                foreach (var drawnLine in drawn)
                    text.Append(' ', depth * 2).AppendLine("~ " + OneLine(drawnLine));
            if (element is ListView list)
                WalkList(list, text, depth);
            else if (element is TableView table)
                WalkTable(table, text, depth);
            else
                foreach (var child in ((IElementController)element).LogicalChildren.OfType<View>().ToList())
                    Walk(child, text, depth);
        }

        void WalkList(ListView list, StringBuilder text, int depth)
        {
            var items = ((ITemplatedItemsView<Cell>)list).TemplatedItems;
            if (!list.IsGroupingEnabled)
            {
                for (var i = 0; i < items.Count; i++)
                    WalkRow(list, items[i], 0, i, text, depth);
                return;
            }
            for (var g = 0; g < items.Count; g++)
            {
                var group = items.GetGroup(g);
                var header = group.HeaderContent;
                text.Append(' ', depth * 2).AppendLine("# " + OneLine((header as TextCell)?.Text ?? group.Name ?? ""));
                if (header is ViewCell headerCell && headerCell.View != null)
                    Walk(headerCell.View, text, depth + 1);
                for (var i = 0; i < group.Count; i++)
                    WalkRow(list, group[i], g, i, text, depth);
            }
        }

        void WalkRow(ListView list, Cell cell, int group, int index, StringBuilder text, int depth)
        {
            rows[cell] = (list, group, index);
            WalkCell(cell, text, depth);
        }

        void WalkTable(TableView table, StringBuilder text, int depth)
        {
            foreach (var section in table.Root)
            {
                if (!string.IsNullOrEmpty(section.Title))
                    text.Append(' ', depth * 2).AppendLine("# " + OneLine(section.Title));
                foreach (var cell in section)
                {
                    tableCells[cell] = table;
                    WalkCell(cell, text, depth);
                }
            }
        }

        void WalkCell(Cell cell, StringBuilder text, int depth)
        {
            views.Add(cell);
            text.Append(' ', depth * 2).Append(views.Count).Append(". ").AppendLine(OneLine(DescribeCell(cell)));
            if (cell is ViewCell viewCell && viewCell.View != null)
                Walk(viewCell.View, text, depth + 1);
        }

        static string DescribeCell(Cell cell)
        {
            switch (cell)
            {
                case SwitchCell switchCell:
                    return $"row {switchCell.Text}: {(switchCell.On ? "on" : "off")}";
                case EntryCell entryCell:
                    return $"row {entryCell.Label}: \"{entryCell.Text}\" ({entryCell.Placeholder})";
                case TextCell textCell:
                    return "row " + textCell.Text + (string.IsNullOrEmpty(textCell.Detail) ? "" : " | " + textCell.Detail);
                case ViewCell viewCell when viewCell.View == null:
                    // A cell its renderer draws shows its item's title and detail.
                    var item = viewCell.BindingContext;
                    return "row " + string.Join(" | ", new[] { "Title", "Detail" }.Select(name => item?.GetType().GetProperty(name)?.GetValue(item) as string).Where(t => !string.IsNullOrEmpty(t)));
                default:
                    return "row";
            }
        }

        static string Describe(Element element)
        {
            var disabled = element is VisualElement visual && !visual.IsEnabled ? " (disabled)" : "";
            switch (element)
            {
                case Label label:
                    var labelText = label.FormattedText?.ToString() ?? label.Text;
                    return string.IsNullOrEmpty(labelText) && !Tappable(label) ? null : $"\"{labelText}\"" + TapMark(label);
                case Entry entry:
                    return $"entry ({entry.Placeholder}): \"{(entry.IsPassword ? new string('*', entry.Text?.Length ?? 0) : entry.Text)}\"" + disabled;
                case Editor editor:
                    return $"editor ({editor.Placeholder}): \"{editor.Text}\"" + disabled;
                case SearchBar search:
                    return $"search ({search.Placeholder}): \"{search.Text}\"";
                case Button button:
                    return $"[{button.Text}]" + disabled;
                case ImageButton imageButton:
                    return $"[image {SourceName(imageButton.Source)}]" + disabled;
                case Switch toggle:
                    return "switch " + (toggle.IsToggled ? "on" : "off") + disabled;
                case CheckBox check:
                    return check.IsChecked ? "[x]" : "[ ]";
                case Picker picker:
                    return $"picker {picker.Title}: {picker.SelectedItem ?? (picker.SelectedIndex >= 0 ? picker.Items[picker.SelectedIndex] : "-")} ({string.Join(" | ", picker.Items)})" + disabled;
                case DatePicker date:
                    return "date " + date.Date.ToString(date.Format ?? "d");
                case TimePicker time:
                    return "time " + time.Time.ToString(@"hh\:mm");
                case Image image:
                    return image.Source == null ? null : "image " + SourceName(image.Source) + TapMark(image);
                case ActivityIndicator indicator:
                    return indicator.IsRunning ? "(busy)" : null;
                case ProgressBar progress:
                    return $"progress {progress.Progress:P0}";
                case Layout _:
                case BoxView _:
                case ContentPage _:
                    return Tappable(element) || Holdable(element) ? element.GetType().Name + TapMark(element) : null;
                case View view when view.GetType().Assembly != typeof(View).Assembly:
                    // A library view drawn by its own renderer, e.g. a scanner preview or a map.
                    return $"<{view.GetType().Name}>" + TapMark(view);
                default:
                    return Tappable(element) ? element.GetType().Name + TapMark(element) : null;
            }
        }

        static string TapMark(Element element) => Tappable(element) ? " (tap)" : Holdable(element) ? " (hold)" : "";

        static bool Tappable(Element element) =>
            element is View view && view.GestureRecognizers.OfType<TapGestureRecognizer>().Any() || HasGestureHandlers(element) || RendererTap(element) != null;

        static readonly System.Runtime.CompilerServices.ConditionalWeakTable<Element, object> renderers = new System.Runtime.CompilerServices.ConditionalWeakTable<Element, object>();
        static readonly System.Collections.Concurrent.ConcurrentDictionary<Type, Type> rendererTypes = new System.Collections.Concurrent.ConcurrentDictionary<Type, Type>();

        // The renderer an app's head exports for a view of the app ([assembly: ExportRenderer]), made once for the view.
        static object RendererOf(Element element)
        {
            if (!(element is View) || element.GetType().Assembly == typeof(View).Assembly)
                return null;
            var type = rendererTypes.GetOrAdd(element.GetType(), viewType => AppDomain.CurrentDomain.GetAssemblies()
                .SelectMany(assembly => assembly.GetCustomAttributesData())
                .Where(data => data.AttributeType == typeof(ExportRendererAttribute) && (Type)data.ConstructorArguments[0].Value == viewType)
                .Select(data => (Type)data.ConstructorArguments[1].Value).FirstOrDefault());
            // The renderer is built with the view as its only constructor argument, whereas the
            // platform constructs renderers with an Android Context and hands the view over
            // through SetElement.
            return type == null ? null : renderers.GetValue(element, view => Activator.CreateInstance(type, view));
        }

        // The renderer's Tap(), when it takes taps on its view.
        static Action RendererTap(Element element)
        {
            var renderer = RendererOf(element);
            var tap = renderer?.GetType().GetMethod("Tap", System.Type.EmptyTypes);
            return tap == null ? null : () => tap.Invoke(renderer, null);
        }

        static string SourceName(ImageSource source)
        {
            switch (source)
            {
                case FileImageSource file:
                    return file.File;
                case UriImageSource uri:
                    return uri.Uri?.ToString();
                case FontImageSource font:
                    return font.Glyph;
                default:
                    return source?.GetType().Name;
            }
        }

        static string DescribeDialog(object dialog)
        {
            var buttons = "  " + string.Join("  ", Buttons(dialog).Select(b => $"[{b}]"));
            switch (dialog)
            {
                case AlertArguments alert:
                    return $"** alert{(string.IsNullOrEmpty(alert.Title) ? "" : ": " + alert.Title)} **\n{alert.Message}\n{buttons}";
                case ActionSheetArguments sheet:
                    return $"** choose: {sheet.Title} **\n{buttons}";
                case PromptArguments prompt:
                    return $"** prompt: {prompt.Title} **\n{prompt.Message} ({prompt.Placeholder}) \"{prompt.InitialValue}\"\n{buttons}";
                default:
                    return "";
            }
        }

        static string OneLine(string text) => (text ?? "").Replace("\r", "").Replace("\n", " / ");

        // A tap (or a long press, hold) goes to the view, or else to the nearest enclosing view or row that takes it.
        string Tap(string arguments, bool hold = false)
        {
            var parts = arguments.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            var index = Number(parts.FirstOrDefault(), views.Count);
            if (index < 0)
                return $"no view {arguments}";
            Point? at = null;
            if (parts.Length == 3 && double.TryParse(parts[1], out var x) && double.TryParse(parts[2], out var y))
                at = new Point(x, y);
            for (var element = views[index]; element != null && !(element is Page); element = element.Parent)
            {
                var result = hold ? HoldOn(element, at) : TapOn(element, at);
                if (result != "")
                    return result;
            }
            return $"nothing happens on a {(hold ? "long press" : "tap")} at {parts[0]}";
        }

        // null: the tap was taken; "": this element does not take taps; otherwise a message.
        string TapOn(Element element, Point? at)
        {
            if (element is VisualElement visual && !visual.IsEnabled)
                return "it is disabled";
            switch (element)
            {
                case Button button:
                    button.SendClicked();
                    return null;
                case ImageButton imageButton:
                    imageButton.SendClicked();
                    return null;
                case Switch toggle:
                    toggle.IsToggled = !toggle.IsToggled;
                    return null;
                case CheckBox check:
                    check.IsChecked = !check.IsChecked;
                    return null;
                case Entry _:
                case Editor _:
                case SearchBar _:
                case EntryCell _:
                    return "type N TEXT to fill a text field";
                case Picker _:
                case DatePicker _:
                case TimePicker _:
                    return "pick N ITEM to choose";
                case Cell cell:
                    TapCell(cell);
                    return null;
            }
            if (TapGestures(element, at))
                return null;
            if (RendererTap(element) is Action rendererTap)
            {
                rendererTap();
                return null;
            }
            if (element is View view)
            {
                // Every tap recognizer on the view fires on one tap, whatever its
                // NumberOfTapsRequired, whereas on a device a recognizer asking for two taps needs
                // a double tap.
                var taps = view.GestureRecognizers.OfType<TapGestureRecognizer>().ToList();
                foreach (var tap in taps)
                    tap.SendTapped(view);
                if (taps.Count > 0)
                    return null;
            }
            return "";
        }

        void TapCell(Cell cell)
        {
            if (cell is SwitchCell switchCell)
                switchCell.On = !switchCell.On;
            if (rows.TryGetValue(cell, out var row))
                row.List.NotifyRowTapped(row.Group, row.Index, cell);
            else if (tableCells.TryGetValue(cell, out var table))
                ((ITableViewController)table).Model.RowSelected(cell);
        }
    }
}
