/*
 * Chart value collection with change notifications that, for a given series view, initializes,
 * yields points, collects garbage and hands out a point tracker.
 */
using ServerManagerWindowsLibrary.LiveCharts.Definitions.Series;
using ServerManagerWindowsLibrary.LiveCharts.Helpers;
using System.Collections.Generic;

namespace ServerManagerWindowsLibrary.LiveCharts
{
    public interface IChartValues : INoisyCollection
    {
        void Initialize(ISeriesView seriesView);
        IEnumerable<ChartPoint> GetPoints(ISeriesView seriesView);
        void InitializeStep(ISeriesView seriesView);
        void CollectGarbage(ISeriesView seriesView);
        PointTracker GetTracker(ISeriesView view);
    }
}
