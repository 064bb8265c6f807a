using ServerManagerWindowsLibrary.LiveCharts;

namespace ServerManagerWindowsLibrary.LiveCharts.Configurations
{
    /// <summary>
    /// Delegate to configure each point.
    /// </summary>
    /// <typeparam name="T">Type of value to evaluate.</typeparam>
    public interface IPointEvaluator<in T>
    {
        /// <summary>
        /// Evaluates the specified key.
        /// </summary>
        /// <param name="key">The key.</param>
        /// <param name="value">The value.</param>
        /// <param name="point">The point.</param>
        void Evaluate(int key, T value, ChartPoint point);
    }
}
