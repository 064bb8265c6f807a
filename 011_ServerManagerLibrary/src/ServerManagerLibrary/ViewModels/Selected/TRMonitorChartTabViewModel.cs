using System.Collections.Generic;
using System.Linq;

namespace ServerManagerLibrary
{
    /// <summary>A transfer rate monitor's history (ChartViewModelChartControl): the upload and download rates in bits per second of each run.</summary>
    public class TRMonitorChartTabViewModel : BaseChartsTabViewModel<ChartViewModel>
    {
        public TRMonitorChartTabViewModel(HostViewModel monitorVM) : base(monitorVM) { }

        public override void Load(IList<SResultModel> history)
        {
            ChartVMs.Clear();
            ChartVMs.Add(CreateChart<TRMonitorResultModel>(Resources.UPLOAD_BITS_PER_SECOND, 0, history, r => r.UploadBitsPerSecond));
            ChartVMs.Add(CreateChart<TRMonitorResultModel>(Resources.DOWNLOAD_BITS_PER_SECOND, 1, history, r => r.DownloadBitsPerSecond));
        }

        public override string ToString() => Resources.HISTORY;
    }
}
