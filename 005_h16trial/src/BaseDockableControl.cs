using System;
using System.Xaml;
using System.IO;
using ActiproSoftware.Windows.Controls.Docking.Serialization;
using ActiproSoftware.Windows.Controls.Docking;
using ServerManagerWindowsLibrary;
using XPlatformShared.IO;
using System.Windows.Controls;
using System.Windows;
using ServerManagerLibrary;

namespace ServerManager
{
    /// <summary>
    /// Base for controls hosting a DockSite; the layout is restored on first load and saved on
    /// unload, one file per view model type.
    /// </summary>
    public abstract class BaseDockableControl : UserControl
    {
        private bool initialized;
        protected abstract DockSite _dockSite { get; }

        public BaseDockableControl()
        {
            Loaded += UserControl_Loaded;
            Unloaded += UserControl_Unloaded;
        }

        protected virtual void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                // Loaded can fire again after the control is re-parented; the layout is restored
                // only the first time.
                if (!initialized)
                {
                    LoadDockState();

                    initialized = true;
                }
            }
            catch (Exception)
            {
            }
        }

        private readonly DockSiteLayoutSerializer s = new DockSiteLayoutSerializer();

        private void UserControl_Unloaded(object sender, RoutedEventArgs e)
        {
            try
            {
                SaveDockState();
            }
            catch (Exception)
            {
            }
        }

        private string StateFileName
        {
            get
            {
                // The view model type name is used when present, so views sharing a view model
                // type share one layout file.
                if (DataContext != null)
                    return "" + DataContext.GetType().Name + ".Dock.xml";
                else
                    return "" + GetType().Name + ".Dock.xml";
            }
        }

        private string StateFilePath
        {
            get
            {
                return Path.Combine(CBPath.UserApplicationDataPath, StateFileName);
            }
        }

        private void LoadDockState()
        {
            if (_dockSite == null)
                return;

            // load the UI state of the dock site if it exists
            bool loaded = false;
            try
            {
                if (File.Exists(StateFilePath))
                {
                    s.LoadFromFile(StateFilePath);
                    loaded = true;
                }
            }
            catch (Exception)
            {
            }

            // (loaded == false) means we don't have the last saved state of the dock site (e.g. first time running after install).
            // for our purposes, the last open window in the ToolWindows window collection should be active since it should be the most recent window we opened
            s.ApplyTo(_dockSite);
            if (loaded == false)
            {
                // With no saved layout, the last tool window, the most recently opened, is made
                // active.
                if (_dockSite.ToolWindows.Count > 1)
                {
                    _dockSite.ToolWindows[_dockSite.ToolWindows.Count - 1].Activate();
                }
            }

            // View models are told setup is done only after the layout is applied, so they see
            // their final docking.
            foreach (ToolWindow tw in _dockSite.ToolWindows)
            {
                if (tw.DataContext is BaseViewModel vm)
                {
                    vm.InitializationComplete();
                }
            }
        }

        DateTime? LastTimeSaved;
        public void SaveDockState()
        {
            if (_dockSite == null)
                return;

            // An empty dock site is not saved, so the previous layout file is kept.
            if (_dockSite.ToolWindows.Count == 0)
                return;

            // Saves within one second of the last one are skipped, e.g. repeated Unloaded events
            // during re-docking write once.
            if (LastTimeSaved.HasValue)
            {
                TimeSpan? duration = DateTime.Now - LastTimeSaved;
                TimeSpan minmumTimeFrame = TimeSpan.FromSeconds(1);
                if (duration != null && duration < minmumTimeFrame)
                    return;
            }

            string xml = s.SaveToString(_dockSite);

            XFile.StringToFile(xml, StateFilePath);
            LastTimeSaved = DateTime.Now;
        }
    }
}
