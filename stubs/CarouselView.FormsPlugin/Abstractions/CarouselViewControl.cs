// Stand-in for CarouselView.FormsPlugin's CarouselViewControl: a row of item pages of which one is shown.
// It is made of Xamarin.Forms views: its Content is ItemTemplate's view for the item at Position, bound
// to that item, so the text screen shows it like any ContentView. Setting Position (a swipe) shows
// another item and raises PositionSelected.
using System;
using System.Collections;
using System.Linq;
using Xamarin.Forms;

namespace CarouselView.FormsPlugin.Abstractions
{
    public class CarouselViewControl : ContentView
    {
        public static readonly BindableProperty ItemsSourceProperty = BindableProperty.Create(
            nameof(ItemsSource), typeof(IEnumerable), typeof(CarouselViewControl),
            propertyChanged: (b, o, n) => ((CarouselViewControl)b).ShowItem());

        public static readonly BindableProperty ItemTemplateProperty = BindableProperty.Create(
            nameof(ItemTemplate), typeof(DataTemplate), typeof(CarouselViewControl),
            propertyChanged: (b, o, n) => ((CarouselViewControl)b).ShowItem());

        public static readonly BindableProperty PositionProperty = BindableProperty.Create(
            nameof(Position), typeof(int), typeof(CarouselViewControl), 0, BindingMode.TwoWay,
            propertyChanged: (b, o, n) => ((CarouselViewControl)b).PositionChanged((int)n));

        public event EventHandler<PositionSelectedEventArgs> PositionSelected;

        public IEnumerable ItemsSource
        {
            get { return (IEnumerable)GetValue(ItemsSourceProperty); }
            set { SetValue(ItemsSourceProperty, value); }
        }

        public DataTemplate ItemTemplate
        {
            get { return (DataTemplate)GetValue(ItemTemplateProperty); }
            set { SetValue(ItemTemplateProperty, value); }
        }

        public int Position
        {
            get { return (int)GetValue(PositionProperty); }
            set { SetValue(PositionProperty, value); }
        }

        void PositionChanged(int position)
        {
            ShowItem();
            PositionSelected?.Invoke(this, new PositionSelectedEventArgs { NewValue = position });
        }

        void ShowItem()
        {
            var items = ItemsSource?.Cast<object>().ToList();
            if (items == null || items.Count == 0 || ItemTemplate == null)
            {
                Content = null;
                return;
            }
            // A Position set before the items arrive, or past their end, shows the nearest item.
            var item = items[Math.Max(0, Math.Min(Position, items.Count - 1))];
            var template = ItemTemplate is DataTemplateSelector selector ? selector.SelectTemplate(item, this) : ItemTemplate;
            var view = (View)template.CreateContent();
            view.BindingContext = item;
            Content = view;
        }
    }

    public class PositionSelectedEventArgs : EventArgs
    {
        public int NewValue { get; set; }
    }
}
