// Stand-in for the .NET Framework chart control (System.Windows.Forms.DataVisualization.Charting),
// written from MysqlChart's own calls: the series, points, areas, axes and legends that the program
// sets and reads, and nothing more. Chart.cs draws them.
using System;
using System.Collections.ObjectModel;
using System.Drawing;
using System.Globalization;

namespace System.Windows.Forms.DataVisualization.Charting
{
    /// <summary>
    /// Only Line exists, so a new series here is a line by default. In the real library a new
    /// series defaults to Column.
    /// </summary>
    public enum SeriesChartType { Line }
    public enum ChartDashStyle { Solid, Dash, Dot, DashDot }
    public enum MarkerStyle { None, Circle, Square, Triangle, Diamond }
    public enum ChartImageFormat { Png, Jpeg, Bmp }
    public enum ChartElementType { Nothing, DataPoint, LegendArea }
    /// <summary>
    /// Only VariableCount exists, and the drawing never reads the property. In the real library the
    /// enum also has FixedCount, which is the default.
    /// </summary>
    public enum IntervalAutoMode { VariableCount }

    public abstract class ChartNamedElement
    {
        public string Name { get; set; }
        internal Chart Owner;
        internal void Changed() { if (Owner != null) Owner.Invalidate(); }
    }

    // Series, chart areas and legends: looked up by position or by name; any change repaints.
    public class ChartNamedElementCollection<T> : Collection<T> where T : ChartNamedElement
    {
        private readonly Chart owner;
        internal ChartNamedElementCollection(Chart chart) { owner = chart; }

        public T this[string name]
        {
            get
            {
                int i = IndexOf(name);
                if (i < 0) throw new ArgumentException("No element named " + name);
                return this[i];
            }
        }

        public int IndexOf(string name)
        {
            for (int i = 0; i < Count; i++)
                if (this[i].Name == name) return i;
            return -1;
        }

        /// <summary>
        /// A name that is already in the collection is accepted here. The real collection throws
        /// ArgumentException for a duplicate name.
        /// </summary>
        protected override void InsertItem(int index, T item) { item.Owner = owner; base.InsertItem(index, item); owner.Invalidate(); }
        protected override void RemoveItem(int index) { base.RemoveItem(index); owner.Invalidate(); }
        protected override void ClearItems() { base.ClearItems(); owner.Invalidate(); }
    }

    public class Series : ChartNamedElement
    {
        public SeriesChartType ChartType { get; set; }
        public Color Color { get; set; }
        public int BorderWidth { get; set; }
        public ChartDashStyle BorderDashStyle { get; set; }
        public MarkerStyle MarkerStyle { get; set; }
        public int MarkerSize { get; set; }
        public Color MarkerColor { get; set; }
        public DataPointCollection Points { get; private set; }
        // Set by the first DateTime or string X added: the X axis then shows dates or point labels.
        internal bool TimeX, CategoryX;

        public Series(string name)
        {
            Name = name;
            // Every series starts as RoyalBlue here. In the real library Color starts empty, and
            // each series takes the next palette color when drawn.
            Color = Color.RoyalBlue;
            BorderWidth = 1;
            MarkerSize = 5;
            Points = new DataPointCollection(this);
        }
    }

    public class DataPoint
    {
        public double XValue { get; set; }
        public double[] YValues { get; set; }
        public string AxisLabel { get; set; }
    }

    public class DataPointCollection : Collection<DataPoint>
    {
        private readonly Series series;
        internal DataPointCollection(Series owner) { series = owner; }

        // A DateTime X is kept as its OLE Automation date, a string X becomes the point's label at
        // its order (1, 2, 3, ...), and a number is kept as it is.
        public void AddXY(object xValue, params object[] yValue)
        {
            DataPoint p = new DataPoint();
            p.AxisLabel = "";
            if (xValue is DateTime)
            {
                p.XValue = ((DateTime)xValue).ToOADate();
                series.TimeX = true;
            }
            else if (xValue is string)
            {
                p.AxisLabel = (string)xValue;
                p.XValue = Count + 1;
                series.CategoryX = true;
            }
            else
                p.XValue = Convert.ToDouble(xValue, CultureInfo.InvariantCulture);
            p.YValues = new double[yValue.Length];
            for (int i = 0; i < yValue.Length; i++)
                p.YValues[i] = Convert.ToDouble(yValue[i], CultureInfo.InvariantCulture);
            Add(p);
        }

        protected override void InsertItem(int index, DataPoint item) { base.InsertItem(index, item); series.Changed(); }
        protected override void RemoveItem(int index) { base.RemoveItem(index); series.Changed(); }
        protected override void ClearItems() { base.ClearItems(); series.Changed(); }
    }

    // Percentages of the chart (an area) or of the area (its plot). Auto until set by hand.
    public class ElementPosition
    {
        /// <summary>
        /// Setting X, Y, Width or Height leaves Auto as it was here. In the real library, setting
        /// any of them turns Auto off.
        /// </summary>
        public float X { get; set; }
        public float Y { get; set; }
        public float Width { get; set; }
        public float Height { get; set; }
        public bool Auto { get; set; }
        public ElementPosition() { Auto = true; }
    }

    public class ChartArea : ChartNamedElement
    {
        public Color BackColor { get; set; }
        public Axis AxisX { get; private set; }
        public Axis AxisY { get; private set; }
        public ElementPosition Position { get; private set; }
        public ElementPosition InnerPlotPosition { get; private set; }

        public ChartArea(string name)
        {
            Name = name;
            BackColor = Color.White;
            AxisX = new Axis();
            AxisY = new Axis();
            Position = new ElementPosition();
            InnerPlotPosition = new ElementPosition();
        }
    }

    public class Axis
    {
        public string Title { get; set; }
        public Font TitleFont { get; set; }
        public Color TitleForeColor { get; set; }
        public Color LineColor { get; set; }
        public LabelStyle LabelStyle { get; private set; }
        public Grid MajorGrid { get; private set; }
        public Grid MinorGrid { get; private set; }
        // NaN: taken from the data.
        public double Minimum { get; set; }
        public double Maximum { get; set; }
        public bool IsLogarithmic { get; set; }
        public IntervalAutoMode IntervalAutoMode { get; set; }

        public Axis()
        {
            Title = "";
            TitleFont = new Font(FontFamily.GenericSansSerif, 9f, FontStyle.Bold);
            TitleForeColor = Color.Black;
            LineColor = Color.Black;
            LabelStyle = new LabelStyle();
            MajorGrid = new Grid(true, Color.Gray);
            MinorGrid = new Grid(false, Color.LightGray);
            Minimum = double.NaN;
            Maximum = double.NaN;
        }
    }

    public class LabelStyle
    {
        public Font Font { get; set; }
        public int Angle { get; set; }
        public string Format { get; set; }
        public LabelStyle() { Font = new Font(FontFamily.GenericSansSerif, 8f); Format = ""; }
    }

    public class Grid
    {
        public bool Enabled { get; set; }
        // 0: spacing chosen from the range.
        public double Interval { get; set; }
        public Color LineColor { get; set; }
        public ChartDashStyle LineDashStyle { get; set; }
        public Grid(bool enabled, Color color) { Enabled = enabled; LineColor = color; }
    }

    public class Legend : ChartNamedElement
    {
        public bool Enabled { get; set; }
        public Font Font { get; set; }
        public Color BackColor { get; set; }
        public Color BorderColor { get; set; }
        public int BorderWidth { get; set; }
        public StringAlignment Alignment { get; set; }
        public ElementPosition Position { get; private set; }

        public Legend(string name)
        {
            Name = name;
            Enabled = true;
            Font = new Font(FontFamily.GenericSansSerif, 8f);
            BackColor = Color.White;
            BorderColor = Color.Black;
            BorderWidth = 1;
            Alignment = StringAlignment.Center;
            Position = new ElementPosition();
        }
    }

    public class HitTestResult
    {
        public ChartElementType ChartElementType { get; internal set; }
        public Series Series { get; internal set; }
        public int PointIndex { get; internal set; }
    }

    public class ChartGraphics
    {
        public Graphics Graphics { get; private set; }
        internal ChartGraphics(Graphics g) { Graphics = g; }
    }

    public class ChartPaintEventArgs : EventArgs
    {
        public object ChartElement { get; private set; }
        public ChartGraphics ChartGraphics { get; private set; }
        internal ChartPaintEventArgs(object element, Graphics g) { ChartElement = element; ChartGraphics = new ChartGraphics(g); }
    }
}
