/*
 * These tests check the calculation curves of the main form. Applying a calculation appends
 * derived series and legend entries, and clearing removes only those. Each calculation shows its
 * own parameter label and default, and parameters are read and clamped. Each calculation, called
 * directly through the form's ComputeCalc, returns the values worked out by hand.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;
using Xunit;

namespace MysqlChart.Tests
{
    // Job 8: calculation curves, and the arithmetic of each of the 13 calculations.
    public class CalcTests
    {
        /// <summary>
        /// Passes seven arguments in order: the calculation name, X, Y, the integer parameter, a, b
        /// and a trailing null. The result is rounded to 4 places, so ln 100 = 4.60517 compares as
        /// 4.6052. A null result is passed through unchanged.
        /// </summary>
        private static double[] Calc(Ui ui, string calc, double[] xs, double[] ys, int param = 1, double a = 1, double b = 0)
        {
            object[] args = { calc, xs, ys, param, a, b, null };
            double[] r = (double[])Ui.Invoke(ui.Form, "ComputeCalc", args);
            return r == null ? null : r.Select(v => Math.Round(v, 4)).ToArray();
        }

        private static void Choose(Ui ui, string calc, string param)
        {
            // Only picks the calculation and its parameter text; the caller still has to apply it.
            ui.Get<ComboBox>("cmbCalc").SelectedItem = calc;
            ui.Get<TextBox>("txtCalcParam").Text = param;
        }

        [Fact]
        public void Calc_AddsCurvesToChartAndLegendAndClearRemovesOnlyThose()
        {
            using (Ui ui = new Ui())
            {
                // With no curve plotted yet, applying a calculation must give exactly one message
                // box.
                ui.Click("btnApplyCalc");
                Assert.Equal("提示|请先绘制曲线", ui.Boxes.Single());
                ui.Plot("mixer_runtime", "Time", "DataValue", "Speed");
                Chart chart = ui.Get<Chart>("chart");
                FlowLayoutPanel legend = ui.Get<FlowLayoutPanel>("legendFlow");
                Choose(ui, "平滑曲线 (滑动平均)", "abc");
                ui.Click("btnApplyCalc");
                // Derived curves come after their sources and are named after the calculation and
                // the source series.
                Assert.Equal(new[] { "DataValue", "Speed", "smooth(DataValue)", "smooth(Speed)" }, chart.Series.Select(s => s.Name));
                Assert.Equal(4, legend.Controls.Count);
                Assert.Equal("已生成运算曲线: 平滑曲线 (滑动平均)", ui.Status);
                // An unreadable window is raised to 3: the first point averages the first two.
                Assert.Equal((20 + 21.89) / 2, chart.Series[2].Points[0].YValues[0], 6);
                // A derived curve keeps the X values of its source.
                Assert.Equal(chart.Series[0].Points[5].XValue, chart.Series[2].Points[5].XValue);

                ui.Click("btnClearCalc");
                Assert.Equal(new[] { "DataValue", "Speed" }, chart.Series.Select(s => s.Name));
                Assert.Equal(2, legend.Controls.Count);
                Assert.Equal("已清除运算曲线", ui.Status);
            }
        }

        [Fact]
        public void Calc_TransformsActOnTheChosenCurveOnlyAndParametersAreClamped()
        {
            using (Ui ui = new Ui())
            {
                ui.Plot("mixer_runtime", "Id", "DataValue", "Speed");
                Chart chart = ui.Get<Chart>("chart");
                ui.Get<ComboBox>("cmbCalc").SelectedItem = "线性变换 (a*y+b) (AI)";
                Assert.Equal(new[] { "a,b:", "1,0" }, new[] { ui.Get<Label>("lblCalcParam").Text, ui.Get<TextBox>("txtCalcParam").Text });
                Assert.True(ui.Get<ComboBox>("cmbCalcTarget").Enabled);
                ui.Get<ComboBox>("cmbCalcTarget").SelectedItem = "Speed";
                // A full-width comma also separates a and b. An expected first value of 400 = 0.5
                // × 1000 − 100 means the first Speed value is 1000.
                ui.Get<TextBox>("txtCalcParam").Text = "0.5，-100";
                ui.Click("btnApplyCalc");
                Series t = chart.Series.Last();
                Assert.Equal(new[] { "a*y+b(Speed)", "400" }, new[] { t.Name, t.Points[0].YValues[0].ToString() });
                // With a target chosen, only that one curve is added.
                Assert.Equal(3, chart.Series.Count);

                // Degree 99 comes back as poly10, so the degree is capped at 10. With the target
                // box disabled, every plotted curve gets its own fit.
                Choose(ui, "多项式拟合 (Polyfit) (AI)", "99");
                Assert.False(ui.Get<ComboBox>("cmbCalcTarget").Enabled);
                ui.Click("btnApplyCalc");
                Assert.Equal(new[] { "poly10(DataValue)", "poly10(Speed)" }, chart.Series.Skip(3).Select(s => s.Name));

                ui.Get<ComboBox>("cmbCalc").SelectedItem = "对数 (ln)";
                // Logarithm takes no parameter, so its text box is disabled.
                Assert.Equal("无参数", ui.Get<Label>("lblCalcParam").Text);
                Assert.False(ui.Get<TextBox>("txtCalcParam").Enabled);
                ui.Get<ComboBox>("cmbCalc").SelectedItem = "梯度下降 (AI)";
                Assert.Equal(new[] { "迭代:", "200" }, new[] { ui.Get<Label>("lblCalcParam").Text, ui.Get<TextBox>("txtCalcParam").Text });
            }
        }

        [Fact]
        public void Calc_EachCalculationGivesTheValuesWorkedOutByHand()
        {
            using (Ui ui = new Ui())
            {
                double[] xs = { 0, 1, 2, 3, 4 }, line = { 1, 3, 5, 7, 9 };
                double nan = double.NaN;
                Assert.Equal(new[] { nan, 0, 4.6052 }, Calc(ui, "对数 (ln)", new double[] { 0, 1, 2 }, new double[] { -1, 1, 100 }));
                Assert.Equal(new[] { nan, 0, 2 }, Calc(ui, "常用对数 (log10)", new double[] { 0, 1, 2 }, new double[] { 0, 1, 100 }));
                Assert.Equal(new[] { 1, 2.7183 }, Calc(ui, "指数 (exp)", new double[] { 0, 1 }, new double[] { 0, 1 }));
                Assert.Equal(new[] { nan, 0, 3 }, Calc(ui, "开方 (sqrt)", new double[] { 0, 1, 2 }, new double[] { -4, 0, 9 }));
                // This is a forward difference: (3 − 1)/(1 − 0) = 2. An equal next X gives NaN,
                // and the last point, with no next point, is NaN as well.
                Assert.Equal(new[] { 2, nan, 1, nan }, Calc(ui, "微分 (差分)", new double[] { 0, 1, 1, 3 }, new double[] { 1, 3, 5, 7 }));
                // Cumulative trapezoids starting at 0: 0, then 2 = (1 + 3)/2, then 2 + 4 = 6, then
                // 12, then 20.
                Assert.Equal(new double[] { 0, 2, 6, 12, 20 }, Calc(ui, "积分 (累积)", xs, line));
                Assert.Equal(line, Calc(ui, "线性回归 (AI)", xs, line));
                // All X equal leaves the slope undefined, and the fitted curve comes back as
                // zeros.
                Assert.Equal(new double[] { 0, 0 }, Calc(ui, "线性回归 (AI)", new double[] { 2, 2 }, new double[] { 1, 5 }));
                Assert.Equal(line, Calc(ui, "梯度下降 (AI)", xs, line, 5000));
                // A single iteration stops short of the line, while 5000 iterations reach it to
                // four places.
                Assert.NotEqual(line, Calc(ui, "梯度下降 (AI)", xs, line, 1));
                // Prior 1: intercept 75/86, slope 170/86.
                Assert.Equal(new[] { 0.8721, 2.8488, 4.8256, 6.8023, 8.7791 }, Calc(ui, "贝叶斯回归 (AI)", xs, line, 1));
                Assert.Equal(new double[] { 0, 1, 4, 9, 16 }, Calc(ui, "多项式拟合 (Polyfit) (AI)", xs, new double[] { 0, 1, 4, 9, 16 }, 2));
                // A fit on identical X values also gives zeros.
                Assert.Equal(new double[] { 0, 0, 0 }, Calc(ui, "多项式拟合 (Polyfit) (AI)", new double[] { 1, 1, 1 }, new double[] { 1, 2, 3 }, 1));
                // The window shrinks at the ends: (1 + 3)/2 = 2, (1 + 3 + 5)/3 = 3, …, (7 + 9)/2 =
                // 8.
                Assert.Equal(new double[] { 2, 3, 5, 7, 8 }, Calc(ui, "平滑曲线 (滑动平均)", xs, line, 3));
                // On five points this averages up to two neighbours on each side: 3 = (1 + 3 +
                // 5)/3, 4 = (1 + 3 + 5 + 7)/4, 5 = the mean of all five.
                Assert.Equal(new double[] { 3, 4, 5, 6, 7 }, Calc(ui, "平滑曲线 (滑动平均)", xs, line, 6));
                // With a = 3 and b = 1: 3·0 + 1 = 1, 3·1 + 1 = 4, 3·2 + 1 = 7.
                Assert.Equal(new double[] { 1, 4, 7 }, Calc(ui, "线性变换 (a*y+b) (AI)", xs, new double[] { 0, 1, 2 }, 1, 3, 1));
                // With a = 2 and b = −1: 2·0 − 1 = −1, 2·1 − 1 = 1, 2·4 − 1 = 7.
                Assert.Equal(new double[] { -1, 1, 7 }, Calc(ui, "二次变换 (a*y²+b) (AI)", xs, new double[] { 0, 1, 2 }, 1, 2, -1));
                // An unknown calculation name gives null rather than a curve.
                Assert.Null(Calc(ui, "no such calculation", xs, line));
            }
        }
    }
}
