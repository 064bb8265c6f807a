using Newtonsoft.Json;
using ServerManagerLibrary;
using ServerManagerWindowsLibrary;
using System;
using System.ComponentModel;
using System.IO;
using System.Windows;

namespace ServerManager
{
    public class WindowBase : Window
    {
        public WindowBase()
        {
            // Every window persists its state on closing without subclasses wiring it up.
            this.Closing += Window_Closing;
        }

        public WindowBase(bool isDialog) : this()
        {
            if (isDialog)
            {
                // The buttons are hidden on SourceInitialized because the native window handle
                // exists from that point.
                this.SourceInitialized += (x, y) => this.HideMinimizeAndMaximizeButtons();
            }
        }


        protected virtual void Window_Closing(object sender, CancelEventArgs e)
        {
            // Dock layout is saved before window geometry; each step swallows its own errors, so
            // one failing does not stop the other.
            this.SaveDockState();
            this.SaveWindowState();
        }

        private void SaveWindowState()
        {
            try
            {
                // Fixed-size windows never save or restore geometry.
                if (this.ResizeMode == ResizeMode.NoResize)
                {
                    return;
                }
                if (this.WindowState == System.Windows.WindowState.Minimized)
                {
                    return;
                }
                // A negative Top or empty size is not written, so a bad layout is never restored
                // next time.
                if (this.Top < 0 || this.Width <= 0 || this.Height <= 0)
                {
                    return;
                }
                WindowModel model = new WindowModel { WindowState = this.WindowState, Left = (int)this.Left, Top = (int)this.Top, Width = (int)this.Width, Height = (int)this.Height };
                // Values are truncated to whole pixels, e.g. Left 120.7 is stored as 120.
                File.WriteAllText(SerializeFileName, JsonConvert.SerializeObject(model));
            }
            catch (Exception)
            {
            }
        }
        protected void LoadWindowState()
        {
            try
            {
                if (this.ResizeMode == ResizeMode.NoResize)
                {
                    return;
                }
                // With no saved file the window is centred on its owner, or on the screen when it
                // has none.
                if (!File.Exists(SerializeFileName))
                {
                    if (this.Owner == null)
                    {
                        this.WindowStartupLocation = System.Windows.WindowStartupLocation.CenterScreen;
                    }
                    else
                    {
                        this.WindowStartupLocation = System.Windows.WindowStartupLocation.CenterOwner;
                    }
                    FixSize();
                    return;
                }
                WindowModel model = JsonConvert.DeserializeObject<WindowModel>(File.ReadAllText(SerializeFileName));
                // A missing, minimized or off-top saved state is treated like no file at all.
                if (model == null || model.WindowState == System.Windows.WindowState.Minimized || model.Top < 0 || model.Width <= 0 || model.Height <= 0)
                {
                    if (this.Owner == null)
                    {
                        this.WindowStartupLocation = System.Windows.WindowStartupLocation.CenterScreen;
                    }
                    else
                    {
                        this.WindowStartupLocation = System.Windows.WindowStartupLocation.CenterOwner;
                    }
                    FixSize();
                    return;
                }

                // WindowState is applied before the bounds; FixSize then clamps them to the work
                // area.
                this.WindowState = model.WindowState;
                this.Left = model.Left;
                this.Top = model.Top;
                this.Width = model.Width;
                this.Height = model.Height;
                FixSize();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Keeps the window inside the work area: e.g. Top 900 and Height 400 on a 1040-high area
        /// gives Height 140.
        /// </summary>
        public void FixSize()
        {
            if (this.Top < 0)
            {
                this.Top = 0;
            }
            if (this.Height > SystemParameters.WorkArea.Height)
            {
                this.Height = SystemParameters.WorkArea.Height;
            }

            if (this.Top + this.Height > SystemParameters.WorkArea.Height)
            {
                this.Height = SystemParameters.WorkArea.Height - this.Top;
            }
            if (this.Left + this.Width > SystemParameters.WorkArea.Width)
            {
                this.Width = SystemParameters.WorkArea.Width - this.Left;
            }
        }

        /// <summary>
        /// One file per window type, so all instances of a class share one saved layout.
        /// </summary>
        private string SerializeFileName { get { return $"{CBPath.UserApplicationDataPath}\\{this.GetType().Name}.json"; } }

        class WindowModel
        {
            public WindowState WindowState { get; set; }
            public int Left;
            public int Top;
            public int Width;
            public int Height;
        }

        protected virtual void LoadDockState()
        {

        }

        protected virtual void SaveDockState()
        {
            try
            {
                // Only the main window owns the dock layout.
                if (this is MainWindow)
                {
                    MainControl.Instance?.SaveDockState();
                }

            }
            catch (Exception)
            {
            }
        }

    }
}
