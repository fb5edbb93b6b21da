// Stand-in for Telerik UI for Xamarin's segmented control: its items are segments; a tap or a new
// SelectedIndex raises SelectionChanged with the old and new index.
using System;
using System.Collections;
using System.Linq;
using Xamarin.Forms;

namespace Telerik.XamarinForms.Common
{
    public class ValueChangedEventArgs<T> : EventArgs
    {
        public ValueChangedEventArgs(T oldValue, T newValue)
        {
            OldValue = oldValue;
            NewValue = newValue;
        }

        public T OldValue { get; }
        public T NewValue { get; }
    }
}

namespace Telerik.XamarinForms.Input
{
    public class RadSegmentedControl : View
    {
        int selectedIndex = -1;

        public IEnumerable ItemsSource { get; set; }

        public int SelectedIndex
        {
            get { return selectedIndex; }
            set
            {
                var old = selectedIndex;
                if (old != value)
                {
                    selectedIndex = value;
                    SelectionChanged?.Invoke(this, new Common.ValueChangedEventArgs<int>(old, value));
                }
            }
        }

        public event EventHandler<Common.ValueChangedEventArgs<int>> SelectionChanged;

        string[] Segments => ItemsSource.Cast<object>().Select(s => s.ToString()).ToArray();

        /// <summary>
        /// Shows the segments as text with the selected one in brackets, as "a | [b] | c";
        /// Telerik's control draws the segments instead.
        /// </summary>
        internal override string Line() => "Segments: " + string.Join(" | ", Segments.Select((s, i) => i == SelectedIndex ? "[" + s + "]" : s));

        internal override bool TapText(string target)
        {
            var index = Array.FindIndex(Segments, s => Phone.Same(s, target));
            if (index >= 0)
            {
                SelectedIndex = index;
            }
            return index >= 0;
        }
    }
}
