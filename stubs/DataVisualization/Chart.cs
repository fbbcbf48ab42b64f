// Stand-in for the .NET Framework chart control (System.Windows.Forms.DataVisualization.Charting),
// written from MysqlChart's own calls. It draws line series on one chart area: axes and their
// ranges, grids, tick labels (dates, numbers or point labels), axis titles, markers and the legend;
// it raises PostPaint after drawing, finds the point under the mouse and saves the chart as an image.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Globalization;

namespace System.Windows.Forms.DataVisualization.Charting
{
    public class Chart : Control
    {
        public ChartNamedElementCollection<Series> Series { get; private set; }
        public ChartNamedElementCollection<ChartArea> ChartAreas { get; private set; }
        public ChartNamedElementCollection<Legend> Legends { get; private set; }
        public Color BorderlineColor { get; set; }
        public int BorderlineWidth { get; set; }
        public event EventHandler<ChartPaintEventArgs> PostPaint;

        // The scales and rectangles of the last drawing, for HitTest.
        private AxisScale lastX, lastY;
        private RectangleF legendRect;

        // Steps for a time axis, in seconds; longer ranges step in whole days.
        private static readonly double[] TimeSteps =
            { 1, 2, 5, 10, 15, 30, 60, 120, 300, 600, 900, 1800, 3600, 7200, 10800, 21600, 43200, 86400 };

        public Chart()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint
                | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);
            Series = new ChartNamedElementCollection<Series>(this);
            ChartAreas = new ChartNamedElementCollection<ChartArea>(this);
            Legends = new ChartNamedElementCollection<Legend>(this);
            BorderlineColor = Color.Black;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Draw(e.Graphics, ClientSize.Width, ClientSize.Height);
        }

        public void SaveImage(string fileName, ChartImageFormat format)
        {
            using (Bitmap bmp = new Bitmap(Math.Max(1, Width), Math.Max(1, Height)))
            {
                using (Graphics g = Graphics.FromImage(bmp))
                    Draw(g, bmp.Width, bmp.Height);
                ImageFormat f = format == ChartImageFormat.Jpeg ? ImageFormat.Jpeg
                    : format == ChartImageFormat.Bmp ? ImageFormat.Bmp : ImageFormat.Png;
                bmp.Save(fileName, f);
            }
        }

        /// <summary>
        /// Only three answers come back here: the legend box, the nearest point whose X and Y
        /// distances are both under 6 pixels, or Nothing. The real control also reports other
        /// elements under the mouse, such as axes, grid lines, the plot area and legend items.
        /// </summary>
        public HitTestResult HitTest(int x, int y)
        {
            HitTestResult r = new HitTestResult { ChartElementType = ChartElementType.Nothing, PointIndex = -1 };
            if (legendRect.Contains(x, y))
            {
                r.ChartElementType = ChartElementType.LegendArea;
                return r;
            }
            if (lastX == null) return r;
            double best = 6;
            foreach (Series s in Series)
            {
                for (int i = 0; i < s.Points.Count; i++)
                {
                    DataPoint p = s.Points[i];
                    if (p.YValues.Length == 0) continue;
                    double d = Math.Max(Math.Abs(lastX.Map(p.XValue) - x), Math.Abs(lastY.Map(p.YValues[0]) - y));
                    if (d < best)
                    {
                        best = d;
                        r.ChartElementType = ChartElementType.DataPoint;
                        r.Series = s;
                        r.PointIndex = i;
                    }
                }
            }
            return r;
        }

        // ---------------------------------------------------------------- drawing
        private void Draw(Graphics g, int w, int h)
        {
            g.Clear(BackColor);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            legendRect = RectangleF.Empty;
            float top = 0;
            // Only the first legend is drawn here, and below only the first chart area. The real
            // control draws every enabled legend and every chart area.
            Legend leg = Legends.Count > 0 && Legends[0].Enabled && Series.Count > 0 ? Legends[0] : null;
            if (leg != null)
            {
                legendRect = DrawLegend(g, leg, w, h);
                if (leg.Position.Auto) top = legendRect.Bottom + 4;
            }
            lastX = lastY = null;
            if (ChartAreas.Count > 0 && w > 40 && h - top > 40)
                DrawArea(g, ChartAreas[0], new RectangleF(0, top, w, h - top), w, h);
            if (BorderlineWidth > 0)
                using (Pen pen = new Pen(BorderlineColor, BorderlineWidth))
                    g.DrawRectangle(pen, 0, 0, w - 1, h - 1);
            // Raised once per drawing, with the chart itself as ChartElement. The real control
            // raises PostPaint for each painted element, such as each chart area and legend, so
            // its handlers see several calls per paint.
            if (PostPaint != null) PostPaint(this, new ChartPaintEventArgs(this, g));
        }

        private RectangleF DrawLegend(Graphics g, Legend leg, int w, int h)
        {
            float fh = leg.Font.GetHeight(g);
            List<float> widths = new List<float>();
            float total = 8;
            foreach (Series s in Series)
            {
                widths.Add(18 + g.MeasureString(s.Name, leg.Font).Width + 10);
                total += widths[widths.Count - 1];
            }
            ElementPosition pos = leg.Position;
            RectangleF rc = new RectangleF(0, 4, total, fh + 8);
            if (!pos.Auto)
                rc.Location = new PointF(pos.X * w / 100f, pos.Y * h / 100f);
            else if (leg.Alignment == StringAlignment.Near)
                rc.X = 8;
            else
                rc.X = leg.Alignment == StringAlignment.Far ? w - total - 8 : (w - total) / 2;
            pos.X = rc.X * 100f / w; pos.Y = rc.Y * 100f / h;
            pos.Width = rc.Width * 100f / w; pos.Height = rc.Height * 100f / h;

            using (SolidBrush back = new SolidBrush(leg.BackColor)) g.FillRectangle(back, rc);
            if (leg.BorderWidth > 0)
                using (Pen pen = new Pen(leg.BorderColor, leg.BorderWidth)) g.DrawRectangle(pen, rc.X, rc.Y, rc.Width, rc.Height);
            float x = rc.X + 8;
            for (int i = 0; i < Series.Count; i++)
            {
                using (SolidBrush b = new SolidBrush(Series[i].Color))
                    g.FillRectangle(b, x, rc.Y + 4 + (fh - 12) / 2, 12, 12);
                g.DrawString(Series[i].Name, leg.Font, Brushes.Black, x + 18, rc.Y + 4);
                x += widths[i];
            }
            return rc;
        }

        private void DrawArea(Graphics g, ChartArea area, RectangleF a, int w, int h)
        {
            Axis ax = area.AxisX, ay = area.AxisY;
            bool time = false, category = false;
            double x0 = double.PositiveInfinity, x1 = double.NegativeInfinity;
            double y0 = double.PositiveInfinity, y1 = double.NegativeInfinity;
            foreach (Series s in Series)
            {
                time |= s.TimeX;
                category |= s.CategoryX;
                foreach (DataPoint p in s.Points)
                {
                    // A value at or below zero on a logarithmic axis becomes NaN here. It is left
                    // out of the range and breaks the line. The real control throws when a
                    // logarithmic axis meets such a value.
                    double x = AxisScale.Transform(ax.IsLogarithmic, p.XValue);
                    double y = p.YValues.Length > 0 ? AxisScale.Transform(ay.IsLogarithmic, p.YValues[0]) : double.NaN;
                    if (IsFinite(x)) { x0 = Math.Min(x0, x); x1 = Math.Max(x1, x); }
                    if (IsFinite(y)) { y0 = Math.Min(y0, y); y1 = Math.Max(y1, y); }
                }
            }
            category &= !time;

            // Turned labels stand closer together than level ones.
            float xSpacing = ax.LabelStyle.Angle != 0 ? 36 : 110;
            // First pass: scales from the whole area, to measure the labels that set the margins.
            AxisScale sx = new AxisScale(Series, ax, x0, x1, time, category, false, a.Width - 100, xSpacing);
            AxisScale sy = new AxisScale(Series, ay, y0, y1, false, false, true, a.Height - 100, 40);
            SizeF xl = MaxLabelSize(g, sx), yl = MaxLabelSize(g, sy);
            double rad = Math.Abs(ax.LabelStyle.Angle) * Math.PI / 180;
            float xExtent = (float)(xl.Width * Math.Sin(rad) + xl.Height * Math.Cos(rad));
            float left = 10 + TitleHeight(g, ay) + yl.Width + 6;
            float bottom = 6 + xExtent + TitleHeight(g, ax) + 6;
            float right = ax.LabelStyle.Angle == 0 ? 10 + xl.Width / 2 : 20;
            if (ax.LabelStyle.Angle == 0) left = Math.Max(left, 4 + xl.Width / 2);
            left = Math.Min(left, a.Width * 0.4f);
            bottom = Math.Min(bottom, a.Height * 0.45f);
            RectangleF plot = new RectangleF(a.X + left, a.Y + 12, a.Width - left - right, a.Height - 12 - bottom);
            if (plot.Width < 10 || plot.Height < 10) return;

            sx = new AxisScale(Series, ax, x0, x1, time, category, false, plot.Width, xSpacing);
            sy = new AxisScale(Series, ay, y0, y1, false, false, true, plot.Height, 40);
            sx.P0 = plot.Left; sx.P1 = plot.Right;
            sy.P0 = plot.Bottom; sy.P1 = plot.Top;
            lastX = sx; lastY = sy;
            area.Position.X = a.X * 100f / w; area.Position.Y = a.Y * 100f / h;
            area.Position.Width = a.Width * 100f / w; area.Position.Height = a.Height * 100f / h;
            area.InnerPlotPosition.X = (plot.X - a.X) * 100f / a.Width;
            area.InnerPlotPosition.Y = (plot.Y - a.Y) * 100f / a.Height;
            area.InnerPlotPosition.Width = plot.Width * 100f / a.Width;
            area.InnerPlotPosition.Height = plot.Height * 100f / a.Height;

            using (SolidBrush back = new SolidBrush(area.BackColor)) g.FillRectangle(back, plot);
            DrawGrid(g, ax.MinorGrid, sx, plot, true);
            DrawGrid(g, ay.MinorGrid, sy, plot, false);
            DrawGrid(g, ax.MajorGrid, sx, plot, true);
            DrawGrid(g, ay.MajorGrid, sy, plot, false);
            using (Pen pen = new Pen(ax.LineColor)) g.DrawLine(pen, plot.Left, plot.Bottom, plot.Right, plot.Bottom);
            using (Pen pen = new Pen(ay.LineColor)) g.DrawLine(pen, plot.Left, plot.Top, plot.Left, plot.Bottom);
            DrawLabels(g, sx, plot.Bottom + 4, 0);
            DrawLabels(g, sy, 0, plot.Left - 4);
            DrawTitles(g, ax, ay, a, plot);

            GraphicsState state = g.Save();
            g.SetClip(RectangleF.Inflate(plot, 1, 1));
            // Every series is drawn as a line, whatever its ChartType. The real control draws each
            // series in the chart type it is set to.
            foreach (Series s in Series) DrawSeries(g, s, sx, sy);
            g.Restore(state);
        }

        private void DrawGrid(Graphics g, Grid grid, AxisScale s, RectangleF plot, bool vertical)
        {
            if (!grid.Enabled) return;
            double step = s.Step;
            // A minor grid without its own spacing divides the major spacing in five.
            if (grid != s.Axis.MajorGrid) step = grid.Interval > 0 ? grid.Interval : s.Step / 5;
            using (Pen pen = new Pen(grid.LineColor))
            {
                pen.DashStyle = ToDash(grid.LineDashStyle);
                foreach (double v in s.Ticks(step))
                {
                    float p = s.MapScaled(v);
                    if (vertical) g.DrawLine(pen, p, plot.Top, p, plot.Bottom);
                    else g.DrawLine(pen, plot.Left, p, plot.Right, p);
                }
            }
        }

        // X labels hang below the axis (turned by LabelStyle.Angle); Y labels end left of it.
        private void DrawLabels(Graphics g, AxisScale s, float y, float right)
        {
            LabelStyle ls = s.Axis.LabelStyle;
            foreach (double v in s.Ticks(s.Step))
            {
                string text = s.Label(v);
                if (text.Length == 0) continue;
                SizeF sz = g.MeasureString(text, ls.Font);
                float p = s.MapScaled(v);
                if (right > 0)
                    g.DrawString(text, ls.Font, Brushes.Black, right - sz.Width, p - sz.Height / 2);
                else if (ls.Angle == 0)
                    g.DrawString(text, ls.Font, Brushes.Black, p - sz.Width / 2, y);
                else
                {
                    GraphicsState st = g.Save();
                    g.TranslateTransform(p, y);
                    g.RotateTransform(ls.Angle);
                    g.DrawString(text, ls.Font, Brushes.Black, ls.Angle < 0 ? -sz.Width : 0, -sz.Height / 2);
                    g.Restore(st);
                }
            }
        }

        private void DrawTitles(Graphics g, Axis ax, Axis ay, RectangleF a, RectangleF plot)
        {
            if (!string.IsNullOrEmpty(ax.Title))
                using (SolidBrush b = new SolidBrush(ax.TitleForeColor))
                {
                    SizeF sz = g.MeasureString(ax.Title, ax.TitleFont);
                    g.DrawString(ax.Title, ax.TitleFont, b, plot.Left + (plot.Width - sz.Width) / 2, a.Bottom - sz.Height - 4);
                }
            if (!string.IsNullOrEmpty(ay.Title))
                using (SolidBrush b = new SolidBrush(ay.TitleForeColor))
                {
                    SizeF sz = g.MeasureString(ay.Title, ay.TitleFont);
                    GraphicsState st = g.Save();
                    g.TranslateTransform(a.Left + 6, plot.Top + (plot.Height + sz.Width) / 2);
                    g.RotateTransform(-90);
                    g.DrawString(ay.Title, ay.TitleFont, b, 0, 0);
                    g.Restore(st);
                }
        }

        private void DrawSeries(Graphics g, Series s, AxisScale sx, AxisScale sy)
        {
            List<PointF> run = new List<PointF>();
            List<PointF> all = new List<PointF>();
            using (Pen pen = new Pen(s.Color, Math.Max(1, s.BorderWidth)))
            {
                pen.DashStyle = ToDash(s.BorderDashStyle);
                foreach (DataPoint p in s.Points)
                {
                    float x = sx.Map(p.XValue), y = p.YValues.Length > 0 ? sy.Map(p.YValues[0]) : float.NaN;
                    // A point that cannot be placed (log of a value <= 0) breaks the line.
                    if (!IsFinite(x) || !IsFinite(y) || Math.Abs(x) > 1e6 || Math.Abs(y) > 1e6)
                    {
                        DrawRun(g, pen, run);
                        continue;
                    }
                    run.Add(new PointF(x, y));
                    all.Add(new PointF(x, y));
                }
                DrawRun(g, pen, run);
            }
            if (s.MarkerStyle == MarkerStyle.None) return;
            using (SolidBrush b = new SolidBrush(s.MarkerColor.IsEmpty ? s.Color : s.MarkerColor))
            {
                float r = Math.Max(1, s.MarkerSize) / 2f;
                foreach (PointF p in all)
                {
                    if (s.MarkerStyle == MarkerStyle.Circle) g.FillEllipse(b, p.X - r, p.Y - r, 2 * r, 2 * r);
                    else if (s.MarkerStyle == MarkerStyle.Square) g.FillRectangle(b, p.X - r, p.Y - r, 2 * r, 2 * r);
                    else if (s.MarkerStyle == MarkerStyle.Triangle)
                        g.FillPolygon(b, new[] { new PointF(p.X, p.Y - r), new PointF(p.X + r, p.Y + r), new PointF(p.X - r, p.Y + r) });
                    else
                        g.FillPolygon(b, new[] { new PointF(p.X, p.Y - r), new PointF(p.X + r, p.Y), new PointF(p.X, p.Y + r), new PointF(p.X - r, p.Y) });
                }
            }
        }

        private static void DrawRun(Graphics g, Pen pen, List<PointF> run)
        {
            if (run.Count > 1) g.DrawLines(pen, run.ToArray());
            run.Clear();
        }

        private static SizeF MaxLabelSize(Graphics g, AxisScale s)
        {
            SizeF max = SizeF.Empty;
            foreach (double v in s.Ticks(s.Step))
            {
                SizeF sz = g.MeasureString(s.Label(v), s.Axis.LabelStyle.Font);
                max = new SizeF(Math.Max(max.Width, sz.Width), Math.Max(max.Height, sz.Height));
            }
            return max;
        }

        private static float TitleHeight(Graphics g, Axis axis)
        {
            return string.IsNullOrEmpty(axis.Title) ? 0 : axis.TitleFont.GetHeight(g) + 6;
        }

        private static DashStyle ToDash(ChartDashStyle d)
        {
            return d == ChartDashStyle.Dash ? DashStyle.Dash : d == ChartDashStyle.Dot ? DashStyle.Dot
                : d == ChartDashStyle.DashDot ? DashStyle.DashDot : DashStyle.Solid;
        }

        private static bool IsFinite(double v) { return !double.IsNaN(v) && !double.IsInfinity(v); }

        // One axis: its range and major step, in log10 units on a logarithmic axis, and the pixels
        // its ends fall on.
        private class AxisScale
        {
            public readonly Axis Axis;
            public double Min, Max, Step;
            public float P0, P1;
            private readonly bool time, category;
            private readonly IEnumerable<Series> series;

            public AxisScale(IEnumerable<Series> series, Axis axis, double dataMin, double dataMax, bool time, bool category, bool round, float pixels, float spacing)
            {
                Axis = axis;
                this.series = series;
                this.time = time && !axis.IsLogarithmic;
                this.category = category;
                if (!(dataMin <= dataMax)) { dataMin = 0; dataMax = 10; }
                Min = double.IsNaN(axis.Minimum) ? dataMin : Transform(axis.IsLogarithmic, axis.Minimum);
                Max = double.IsNaN(axis.Maximum) ? dataMax : Transform(axis.IsLogarithmic, axis.Maximum);
                if (!IsFinite(Min)) Min = dataMin;
                if (!IsFinite(Max)) Max = dataMax;
                if (Max <= Min) { Min -= 1; Max = Min + 2; }
                int n = Math.Max(2, (int)(pixels / spacing));
                Step = axis.MajorGrid.Interval > 0 ? axis.MajorGrid.Interval : AutoStep((Max - Min) / n);
                // At most a thousand grid lines, whatever spacing was asked for.
                Step = Math.Max(Step, (Max - Min) / 1000);
                if (round && double.IsNaN(axis.Minimum)) Min = Math.Floor(Min / Step) * Step;
                if (round && double.IsNaN(axis.Maximum)) Max = Math.Ceiling(Max / Step) * Step;
            }

            private double AutoStep(double raw)
            {
                if (time)
                {
                    foreach (double t in TimeSteps)
                        if (t >= raw * 86400) return t / 86400;
                }
                double mag = Math.Pow(10, Math.Floor(Math.Log10(raw)));
                double f = raw / mag;
                double step = (f <= 1 ? 1 : f <= 2 ? 2 : f <= 5 ? 5 : 10) * mag;
                return category || time ? Math.Max(1, step) : step;
            }

            public static double Transform(bool log, double v)
            {
                return !log ? v : v > 0 ? Math.Log10(v) : double.NaN;
            }

            public float Map(double v) { return MapScaled(Transform(Axis.IsLogarithmic, v)); }

            public float MapScaled(double v) { return (float)(P0 + (v - Min) / (Max - Min) * (P1 - P0)); }

            public IEnumerable<double> Ticks(double step)
            {
                double start = category ? Math.Ceiling(Min) : Math.Ceiling(Min / step - 1e-9) * step;
                for (int i = 0; i <= 1000; i++)
                {
                    double v = start + i * step;
                    if (v > Max + step * 1e-9) yield break;
                    yield return v;
                }
            }

            public string Label(double v)
            {
                string fmt = Axis.LabelStyle.Format ?? "";
                if (category) return CategoryLabel((int)Math.Round(v));
                double raw = Axis.IsLogarithmic ? Math.Pow(10, v) : v;
                if (time)
                {
                    if (raw < -657434 || raw > 2958465) return "";
                    return DateTime.FromOADate(raw).ToString(fmt.Length > 0 ? fmt : "yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);
                }
                if (Math.Abs(raw) < Step * 1e-9) raw = 0;
                return raw.ToString(fmt.Length > 0 ? fmt : "G10", CultureInfo.InvariantCulture);
            }

            private string CategoryLabel(int order)
            {
                foreach (Series s in series)
                    if (s.CategoryX && order >= 1 && order <= s.Points.Count) return s.Points[order - 1].AxisLabel ?? "";
                return "";
            }
        }
    }
}
