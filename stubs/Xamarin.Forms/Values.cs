// Stand-in for Xamarin.Forms: the value types, enums, event args and attributes that src/ uses.
using System;
using System.Globalization;
using System.Linq;

namespace Xamarin.Forms
{
    public struct Color
    {
        internal readonly double R, G, B, A;

        internal Color(double r, double g, double b, double a)
        {
            R = r; G = g; B = b; A = a;
        }

        public static readonly Color White = FromHex("#FFFFFF");
        public static readonly Color Black = FromHex("#000000");
        public static readonly Color DarkBlue = FromHex("#00008B");

        /// <summary>
        /// Only the low six hex digits count and alpha is always 1, so #AARRGGBB loses its alpha
        /// and #RGB is not expanded; Xamarin.Forms reads #RGB, #ARGB, #RRGGBB and #AARRGGBB.
        /// </summary>
        public static Color FromHex(string hex)
        {
            var v = int.Parse(hex.TrimStart('#'), NumberStyles.HexNumber);
            return new Color(((v >> 16) & 0xFF) / 255.0, ((v >> 8) & 0xFF) / 255.0, (v & 0xFF) / 255.0, 1);
        }

        public static Color FromRgba(double r, double g, double b, double a)
        {
            return new Color(r, g, b, a);
        }
    }

    public struct Thickness
    {
        internal readonly double Left, Top, Right, Bottom;

        public Thickness(double left, double top, double right, double bottom)
        {
            Left = left; Top = top; Right = right; Bottom = bottom;
        }

        public static implicit operator Thickness(double uniform)
        {
            return new Thickness(uniform, uniform, uniform, uniform);
        }

        /// <summary>
        /// Three values give a uniform thickness from the first one here, where Xamarin.Forms'
        /// converter throws.
        /// </summary>
        internal static Thickness Parse(string s)
        {
            var v = s.Split(',').Select(p => double.Parse(p, CultureInfo.InvariantCulture)).ToArray();
            return v.Length == 4 ? new Thickness(v[0], v[1], v[2], v[3])
                : v.Length == 2 ? new Thickness(v[0], v[1], v[0], v[1]) : new Thickness(v[0], v[0], v[0], v[0]);
        }
    }

    public enum LayoutAlignment { Start, Center, End, Fill }

    public struct LayoutOptions
    {
        internal LayoutOptions(LayoutAlignment alignment, bool expands)
        {
            Alignment = alignment;
            Expands = expands;
        }

        public LayoutAlignment Alignment { get; set; }
        public bool Expands { get; set; }

        public static readonly LayoutOptions Start = new LayoutOptions(LayoutAlignment.Start, false);
        public static readonly LayoutOptions Center = new LayoutOptions(LayoutAlignment.Center, false);
        public static readonly LayoutOptions End = new LayoutOptions(LayoutAlignment.End, false);
        public static readonly LayoutOptions Fill = new LayoutOptions(LayoutAlignment.Fill, false);
        public static readonly LayoutOptions StartAndExpand = new LayoutOptions(LayoutAlignment.Start, true);
        public static readonly LayoutOptions CenterAndExpand = new LayoutOptions(LayoutAlignment.Center, true);
        public static readonly LayoutOptions EndAndExpand = new LayoutOptions(LayoutAlignment.End, true);
        public static readonly LayoutOptions FillAndExpand = new LayoutOptions(LayoutAlignment.Fill, true);
    }

    public enum GridUnitType { Absolute, Star, Auto }

    public struct GridLength
    {
        internal readonly double Value;
        internal readonly GridUnitType Unit;

        internal GridLength(double value) : this(value, GridUnitType.Absolute)
        {
        }

        public GridLength(double value, GridUnitType type)
        {
            Value = value;
            Unit = type;
        }

        public static readonly GridLength Star = new GridLength(1, GridUnitType.Star);
        public static readonly GridLength Auto = new GridLength(1, GridUnitType.Auto);

        public static implicit operator GridLength(double absolute)
        {
            return new GridLength(absolute);
        }

        internal static GridLength Parse(string s)
        {
            if (s == "Auto")
            {
                return Auto;
            }
            if (s.EndsWith("*"))
            {
                return s == "*" ? Star : new GridLength(double.Parse(s.TrimEnd('*'), CultureInfo.InvariantCulture), GridUnitType.Star);
            }
            return new GridLength(double.Parse(s, CultureInfo.InvariantCulture));
        }
    }

    /// <summary>
    /// Italic is missing and the enum is not a flags enum, unlike Xamarin.Forms.
    /// </summary>
    public enum FontAttributes { None, Bold }

    public enum TextAlignment { Start, Center, End }

    public enum StackOrientation { Vertical, Horizontal }

    public enum ScrollOrientation { Vertical, Horizontal }

    public enum Aspect { AspectFit }

    /// <summary>
    /// Empty here; Xamarin.Forms gives IsFocused and VisualElement, and its TextChangedEventArgs
    /// gives OldTextValue and NewTextValue.
    /// </summary>
    public class FocusEventArgs : EventArgs
    {
    }

    public class TextChangedEventArgs : EventArgs
    {
    }

    public class SelectedItemChangedEventArgs : EventArgs
    {
        public SelectedItemChangedEventArgs(object selectedItem)
        {
            SelectedItem = selectedItem;
        }

        public object SelectedItem { get; }
    }

    // The property that a XAML element's content goes to.
    [AttributeUsage(AttributeTargets.Class)]
    internal sealed class ContentPropertyAttribute : Attribute
    {
        public ContentPropertyAttribute(string name)
        {
            Name = name;
        }

        public string Name { get; }
    }
}

namespace Xamarin.Forms.Xaml
{
    public enum XamlCompilationOptions { Compile }

    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Assembly | AttributeTargets.Module)]
    public sealed class XamlCompilationAttribute : Attribute
    {
        /// <summary>
        /// The option is dropped; Xamarin.Forms keeps it in XamlCompilationOptions.
        /// </summary>
        public XamlCompilationAttribute(XamlCompilationOptions xamlCompilationOptions)
        {
        }
    }
}
