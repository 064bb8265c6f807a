/*
 * Contract for the view of one axis separator, pairing its core model with the label evaluation it
 * displays.
 */
using ServerManagerWindowsLibrary.LiveCharts.Charts;
using ServerManagerWindowsLibrary.LiveCharts.Dtos;

namespace ServerManagerWindowsLibrary.LiveCharts.Definitions.Charts
{
    public interface ISeparatorElementView
    {
        SeparatorElementCore Model { get; }
        LabelEvaluation LabelModel { get; }
        LabelEvaluation UpdateLabel(string text, AxisCore axis, AxisOrientation source);
        void Clear(IChartView chart);
        /// <summary>
        /// Place and Move take the same positioning arguments: the axis and direction, the axis
        /// index, and the label, line and tab offsets.
        /// </summary>
        void Place(ChartCore chart, AxisCore axis, AxisOrientation direction, int axisIndex,
            double toLabel, double toLine, double tab);
        void Remove(ChartCore chart);
        void Move(ChartCore chart, AxisCore axis, AxisOrientation direction, int axisIndex, double toLabel, double toLine, double tab);
        void FadeIn(AxisCore axis, ChartCore chart);
        void FadeOutAndRemove(ChartCore chart);
    }
}
