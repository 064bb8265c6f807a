using System;
using System.Windows.Threading;
using ServerManagerLibrary;
using XPlatformShared;

namespace ServerManager
{
	/// <summary>
	/// The pop-up notification of the main window: the latest message and its kind. A message
	/// closes by itself after a few seconds (errors stay longer); every message is also logged.
	/// </summary>
	public class ToastViewModel : BaseViewModel
	{
		private readonly DispatcherTimer timer = new DispatcherTimer();

		public ToastViewModel()
		{
			timer.Tick += (s, e) =>
			{
				timer.Stop();
				IsOpen = false;
			};
		}

		public string Message { get; private set; }

		public ToastTypes Type { get; private set; }

		public bool IsOpen { get; private set; }

		public void ShowSuccess(string message) => Show(ToastTypes.Success, message, Level.Success);

		public void ShowInformation(string message) => Show(ToastTypes.Info, message, Level.Info);

		public void ShowWarning(string message) => Show(ToastTypes.Notice, message, Level.Warning);

		public void ShowError(string message) => Show(ToastTypes.Error, message, Level.Error);

		private void Show(ToastTypes type, string message, Level level)
		{
			// Messages may come from worker threads (failed background work); the toast is shown on
			// the thread that made it.
			if (!timer.Dispatcher.CheckAccess())
			{
				timer.Dispatcher.BeginInvoke((Action)(() => Show(type, message, level)));
				return;
			}
			Logger.Instance?.Log(level, message);
			Type = type;
			Message = message;
			IsOpen = true;
			NotifyPropertyChanged(nameof(Type));
			NotifyPropertyChanged(nameof(Message));
			NotifyPropertyChanged(nameof(IsOpen));
			timer.Stop();
			timer.Interval = TimeSpan.FromSeconds(type == ToastTypes.Error ? 10 : 4);
			timer.Start();
		}
	}
}
