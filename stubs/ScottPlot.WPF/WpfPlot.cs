// Stand-in for the ScottPlot.WPF 4 control, which the package registry does not serve: only the
// members that MainWindow calls, handing the plotting on to ScottPlot 5.
extern alias ScottPlot5;

using System.Collections.Generic;
using System.IO;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using Color = System.Drawing.Color;
using SP5 = ScottPlot5::ScottPlot;

namespace ScottPlot {

    public enum MarkerShape {
        none
    }

    /// <summary>
    /// Shows its Plot as an image drawn at the control's actual size.
    /// </summary>
    public class WpfPlot : Image {

        public Plot Plot { get; } = new Plot();

        public void Render() {
            int width = (int)ActualWidth, height = (int)ActualHeight;
            // A collapsed control has no size, and there is nothing to draw into.
            if (width <= 0 || height <= 0)
                return;
            var bitmap = new BitmapImage();
            bitmap.BeginInit();
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            bitmap.StreamSource = new MemoryStream(Plot.Plot5.GetImageBytes(width, height, SP5.ImageFormat.Png));
            bitmap.EndInit();
            Source = bitmap;
        }
    }

    public class Plot {

        internal readonly SP5.Plot Plot5 = new SP5.Plot();

        public Axis YAxis { get; }

        public Plot() {
            YAxis = new Axis(Plot5.Axes.Left);
        }

        public void Style(Color figureBackground, Color dataBackground, Color grid, Color tick) {
            Plot5.FigureBackground.Color = ToColor(figureBackground);
            Plot5.DataBackground.Color = ToColor(dataBackground);
            Plot5.Grid.MajorLineColor = ToColor(grid);
            Plot5.Axes.Color(ToColor(tick));
        }

        /// <summary>
        /// Adds a line through the points of the returned list. MarkerShape.none is the only shape,
        /// and a scatter line has no markers.
        /// </summary>
        public Plottable.ScatterPlotList<double> AddScatterList(Color color, float lineWidth, MarkerShape markerShape) {
            var list = new Plottable.ScatterPlotList<double>();
            Plot5.Add.ScatterLine(list.Xs, list.Ys, ToColor(color)).LineWidth = lineWidth;
            return list;
        }

        public void AxisAutoX() => Plot5.Axes.AutoScaleX();

        public void AxisAutoY() => Plot5.Axes.AutoScaleY();

        static SP5.Color ToColor(Color color) => new SP5.Color(color.R, color.G, color.B, color.A);
    }

    public class Axis {

        readonly SP5.IAxis axis;

        internal Axis(SP5.IAxis axis) {
            this.axis = axis;
        }

        public void TickLabelStyle(float fontSize) {
            axis.TickLabelStyle.FontSize = fontSize;
        }
    }
}

namespace ScottPlot.Plottable {

    public class ScatterPlotList<T> {

        internal readonly List<T> Xs = new List<T>();
        internal readonly List<T> Ys = new List<T>();

        public void Add(T x, T y) {
            Xs.Add(x);
            Ys.Add(y);
        }

        public void Clear() {
            Xs.Clear();
            Ys.Clear();
        }
    }
}
