// Stand-in for Telerik UI for Xamarin's radial gauge: it holds its axis, needle, ranges and gradient
// stops; the screen shows the needle's value.
using System.Collections.Generic;
using System.Linq;
using Xamarin.Forms;

namespace Telerik.XamarinForms.Common
{
    public class RadGradientStop
    {
        public Color Color { get; set; }
        public double Offset { get; set; }
    }
}

namespace Telerik.XamarinForms.DataVisualization.Gauges
{
    public enum GaugeElementPosition { Start }

    public class GaugeLinearAxis
    {
        public double Minimum { get; set; }
        public double Maximum { get; set; }
        public double Step { get; set; }
    }

    public class GaugeNeedleIndicator
    {
        public double Value { get; set; }
        public double Offset { get; set; }
        public GaugeElementPosition Position { get; set; }
    }

    [ContentProperty("GradientStops")]
    public class GaugeGradientRange
    {
        public double From { get; set; }
        public double To { get; set; }
        public IList<Common.RadGradientStop> GradientStops { get; } = new List<Common.RadGradientStop>();
    }

    [ContentProperty("Ranges")]
    public class GaugeRangesDefinition
    {
        public double StartThickness { get; set; }
        public double EndThickness { get; set; }
        public IList<GaugeGradientRange> Ranges { get; } = new List<GaugeGradientRange>();
    }

    public class RadRadialGauge : View
    {
        public GaugeLinearAxis Axis { get; set; }
        public IList<GaugeNeedleIndicator> Indicators { get; } = new List<GaugeNeedleIndicator>();
        public IList<GaugeRangesDefinition> Ranges { get; } = new List<GaugeRangesDefinition>();
        public IList<View> Children { get; } = new List<View>();

        /// <summary>
        /// Shows only the needles' values as one line of text, separated by spaces; Telerik's gauge
        /// draws its axis, ranges and needles instead.
        /// </summary>
        internal override string Line() => "Gauge: " + string.Join(" ", Indicators.Select(i => i.Value));
    }
}
