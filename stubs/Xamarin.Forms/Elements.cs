// Stand-in for Xamarin.Forms: the elements, layouts and controls that src/ and its .xaml files use.
// Each control holds its values and tells the text screen (Phone) the one line a person would see of it.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;

namespace Xamarin.Forms
{
    public class Element
    {
        internal string XName;
        internal readonly List<KeyValuePair<PropertyInfo, string>> Bindings = new List<KeyValuePair<PropertyInfo, string>>();

        // The elements inside this one, in order.
        internal virtual IEnumerable<Element> Kids => Enumerable.Empty<Element>();

        // What a person sees of a leaf element (lines split by \n), or null.
        internal virtual string Line() => null;

        // A tap on a part of the element that shows the text (a list row, a segment).
        internal virtual bool TapText(string target) => false;
    }

    public class VisualElement : Element
    {
        public bool IsVisible { get; set; } = true;
        public double Opacity { get; set; } = 1;
        public bool IsEnabled { get; set; } = true;
        public double Scale { get; set; } = 1;
        public Color BackgroundColor { get; set; }
        public double WidthRequest { get; set; } = -1;
        public double HeightRequest { get; set; } = -1;
        public double MinimumWidthRequest { get; set; } = -1;

        public event EventHandler<FocusEventArgs> Unfocused;

        /// <summary>
        /// Always returns true and raises no Focused event, whereas Xamarin.Forms returns whether
        /// the element actually got focus.
        /// </summary>
        public bool Focus()
        {
            OnFocus();
            return true;
        }

        internal virtual void OnFocus()
        {
        }

        internal void SendUnfocused()
        {
            Unfocused?.Invoke(this, new FocusEventArgs());
        }
    }

    public static class ViewExtensions
    {
        // Changes Opacity in steps over the animation's length.
        public static async Task<bool> FadeTo(this VisualElement view, double opacity, uint length = 250)
        {
            var start = view.Opacity;
            // A length of 250 gives 2 steps of 125 ms each, and anything under 200 gives a single
            // jump; Xamarin.Forms changes the opacity frame by frame.
            var steps = Math.Max(1, (int)(length / 100));
            for (var i = 1; i <= steps; i++)
            {
                await Task.Delay((int)(length / steps));
                view.Opacity = start + (opacity - start) * i / steps;
            }
            return true;
        }
    }

    public class View : VisualElement
    {
        internal int Row, Column, ColumnSpan = 1;

        public Thickness Margin { get; set; }
        public LayoutOptions HorizontalOptions { get; set; }
        public LayoutOptions VerticalOptions { get; set; }
        public IList<TapGestureRecognizer> GestureRecognizers { get; } = new List<TapGestureRecognizer>();

        internal string Tappable => GestureRecognizers.Count > 0 ? " (tap)" : "";
    }

    public class TapGestureRecognizer
    {
        public event EventHandler Tapped;

        internal void SendTapped(View view)
        {
            Tapped?.Invoke(view, EventArgs.Empty);
        }
    }

    public abstract class Layout : View
    {
        public Thickness Padding { get; set; }
    }

    [ContentProperty("Children")]
    public class Layout<T> : Layout where T : View
    {
        public Layout() : this(new List<T>())
        {
        }

        internal Layout(IList<T> children)
        {
            Children = children;
        }

        public IList<T> Children { get; }

        internal override IEnumerable<Element> Kids => Children.ToArray();
    }

    public class StackLayout : Layout<View>
    {
        public StackOrientation Orientation { get; set; }
    }

    public class RowDefinition
    {
        public GridLength Height { get; set; } = GridLength.Star;
    }

    public class ColumnDefinition
    {
        public GridLength Width { get; set; } = GridLength.Star;
    }

    public class GridList : List<View>
    {
        public void Add(View view, int left, int top)
        {
            Grid.SetColumn(view, left);
            Grid.SetRow(view, top);
            Add(view);
        }
    }

    public class Grid : Layout<View>
    {
        public Grid() : base(new GridList())
        {
        }

        public new GridList Children => (GridList)base.Children;
        public IList<RowDefinition> RowDefinitions { get; } = new List<RowDefinition>();
        public IList<ColumnDefinition> ColumnDefinitions { get; } = new List<ColumnDefinition>();
        public double RowSpacing { get; set; }

        public static void SetRow(View view, int value)
        {
            view.Row = value;
        }

        public static void SetColumn(View view, int value)
        {
            view.Column = value;
        }

        public static void SetColumnSpan(View view, int value)
        {
            view.ColumnSpan = value;
        }
    }

    [ContentProperty("Content")]
    public class Frame : Layout
    {
        public View Content { get; set; }

        internal override IEnumerable<Element> Kids => Content == null ? base.Kids : new Element[] { Content };
    }

    [ContentProperty("Content")]
    public class ScrollView : Layout
    {
        public View Content { get; set; }
        public ScrollOrientation Orientation { get; set; }

        internal override IEnumerable<Element> Kids => Content == null ? base.Kids : new Element[] { Content };

        // The text screen shows the whole content: there is nothing to scroll.
        public Task ScrollToAsync(double x, double y, bool animated)
        {
            return Task.CompletedTask;
        }
    }

    public class Label : View
    {
        public string Text { get; set; }
        public double FontSize { get; set; } = 14;
        public Color TextColor { get; set; }
        public FontAttributes FontAttributes { get; set; }
        public TextAlignment HorizontalTextAlignment { get; set; }
        public TextAlignment VerticalTextAlignment { get; set; }

        internal override string Line() => string.IsNullOrWhiteSpace(Text) ? null : Text.Replace("\r", "").Replace("\n", " ") + Tappable;
    }

    public class Button : View
    {
        public string Text { get; set; }

        public event EventHandler Clicked;

        internal override string Line() => "[" + Text + "]" + (XName != null ? " " + XName : "") + (IsEnabled ? "" : " (disabled)");

        internal void SendClicked()
        {
            Clicked?.Invoke(this, EventArgs.Empty);
        }
    }

    public class Image : View
    {
        public string Source { get; set; }
        public Aspect Aspect { get; set; }

        internal override string Line() => "Image" + (XName != null && GestureRecognizers.Count > 0 ? " " + XName : "") + ": " + Source + Tappable;
    }

    public class BoxView : View
    {
        public Color Color { get; set; }
    }

    public class Entry : View
    {
        string text;

        public double FontSize { get; set; } = 14;

        public string Text
        {
            get { return text; }
            set
            {
                var old = text;
                text = value;
                if (old != value)
                {
                    // The args are built without the old and new text, which Xamarin.Forms passes
                    // to TextChanged.
                    TextChanged?.Invoke(this, new TextChangedEventArgs());
                }
            }
        }

        public event EventHandler<TextChangedEventArgs> TextChanged;

        internal override string Line() => "Entry " + XName + ": " + Text;
    }

    /// <summary>
    /// This Editor has no TextChanged event, unlike the Xamarin.Forms Editor, so setting Text
    /// raises nothing.
    /// </summary>
    public class Editor : View
    {
        public string Text { get; set; }
        public double FontSize { get; set; } = 14;

        internal override string Line() => "Editor " + XName + ": " + (Text ?? "").Replace("\n", " / ");
    }

    public class Picker : View
    {
        int selectedIndex = -1;
        internal bool DialogOpen;

        public IList<string> Items { get; } = new List<string>();

        /// <summary>
        /// Any value is stored and raises SelectedIndexChanged, whereas Xamarin.Forms clamps it to
        /// the range -1 to Items.Count - 1; an index outside that range shows as no choice on the
        /// text screen.
        /// </summary>
        public int SelectedIndex
        {
            get { return selectedIndex; }
            set
            {
                if (selectedIndex != value)
                {
                    selectedIndex = value;
                    SelectedIndexChanged?.Invoke(this, EventArgs.Empty);
                }
            }
        }

        public event EventHandler SelectedIndexChanged;

        internal override void OnFocus()
        {
            DialogOpen = true;
        }

        internal override string Line() => "Picker " + XName + ": " + (SelectedIndex >= 0 && SelectedIndex < Items.Count ? Items[SelectedIndex] : "")
            + (DialogOpen ? "\n  choose: " + string.Join(" | ", Items) : "");
    }

    public class DatePicker : View
    {
        DateTime date = DateTime.Today;

        /// <summary>
        /// Only the time of day is cut off. MinimumDate and MaximumDate are not enforced, whereas
        /// Xamarin.Forms rejects a date outside them and does not default them to DateTime's
        /// default.
        /// </summary>
        public DateTime Date
        {
            get { return date; }
            set { date = value.Date; }
        }

        public string Format { get; set; } = "d";
        public DateTime MinimumDate { get; set; }
        public DateTime MaximumDate { get; set; }

        internal override string Line() => "DatePicker " + XName + ": " + Date.ToString(Format);
    }

    public class DataTemplate
    {
        readonly Func<object> factory;

        internal DataTemplate(Func<object> factory)
        {
            this.factory = factory;
        }

        internal object CreateContent()
        {
            return factory();
        }
    }

    [ContentProperty("View")]
    public class ViewCell : Element
    {
        public View View { get; set; }

        internal override IEnumerable<Element> Kids => new Element[] { View };
    }

    public class ListView : View
    {
        object selectedItem;

        public IEnumerable ItemsSource { get; set; }
        public DataTemplate ItemTemplate { get; set; }
        public int RowHeight { get; set; }

        public object SelectedItem
        {
            get { return selectedItem; }
            set
            {
                if (!Equals(selectedItem, value))
                {
                    selectedItem = value;
                    ItemSelected?.Invoke(this, new SelectedItemChangedEventArgs(value));
                }
            }
        }

        public event EventHandler<SelectedItemChangedEventArgs> ItemSelected;

        // Each row: the item template's cell bound to the item, as text.
        IEnumerable<KeyValuePair<object, string>> Rows()
        {
            foreach (var item in ItemsSource?.Cast<object>().ToArray() ?? new object[0])
            {
                var cell = (Element)ItemTemplate.CreateContent();
                Xaml.XamlLoader.Bind(cell, item);
                yield return new KeyValuePair<object, string>(item, string.Join(" ", Phone.Lines(cell)));
            }
        }

        internal override string Line()
        {
            var rows = Rows().Select(r => "- " + r.Value).ToList();
            return rows.Count > 0 ? string.Join("\n", rows) : null;
        }

        internal override bool TapText(string target)
        {
            foreach (var row in Rows().Where(r => Phone.Same(r.Value, target)))
            {
                SelectedItem = row.Key;
                return true;
            }
            return false;
        }
    }

    public class ToolbarItem
    {
        public string Text { get; set; }
        public string Icon { get; set; }

        public string Name
        {
            get { return Text; }
            set { Text = value; }
        }

        public event EventHandler Clicked;

        internal void SendClicked()
        {
            Clicked?.Invoke(this, EventArgs.Empty);
        }
    }
}
