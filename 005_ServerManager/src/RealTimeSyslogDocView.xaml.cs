/*
 * A real-time syslog view that hands its embedded container's GroupByDataGrid to
 * BaseRealTimeLogDocView and passes the real-time flag on to that container.
 */
using System.Windows;
using System.Windows.Controls;
using Newtonsoft.Json;
using Microsoft.Win32;
using ServerManagerLibrary;
using ServerManagerWindowsLibrary;
using GongSolutions.Wpf.DragDrop;
using System.Security;
using System.Security.Cryptography.X509Certificates;

namespace ServerManager
{
    public partial class RealTimeSyslogDocView : BaseRealTimeLogDocView
    {
        protected override GroupByDataGrid DataGrid { get { return dataGridContainer.DataGrid; } }
        public RealTimeSyslogDocView()
        {
            InitializeComponent();
            // The find toolbar is wired only after InitializeComponent, because both named
            // controls exist from that point on.
            this.findToolbarCtrl.DataGrid = this.DataGrid;
        }
        protected override bool IsRealTime { set { this.dataGridContainer.IsRealTime = value; } }
    }
}
