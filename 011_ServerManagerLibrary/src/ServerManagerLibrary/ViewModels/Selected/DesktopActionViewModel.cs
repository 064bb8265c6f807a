namespace ServerManagerLibrary
{
    /// <summary>The settings of a desktop action (DesktopActionPropertiesControl): its message, font and colours.</summary>
    public class DesktopActionViewModel : BaseViewModel
    {
        public DesktopActionViewModel(DesktopActionModel model)
        {
            Model = model;
        }

        public DesktopActionModel Model { get; }

        /// <summary>The message's text colour, as HTML (#rrggbb).</summary>
        public string ForegroundColor
        {
            get => Model.ForegroundColor;
            set
            {
                Model.ForegroundColor = value;
                NotifyPropertyChanged();
            }
        }

        /// <summary>The message's background colour, as HTML (#rrggbb).</summary>
        public string BackgroundColor
        {
            get => Model.BackgroundColor;
            set
            {
                Model.BackgroundColor = value;
                NotifyPropertyChanged();
            }
        }
    }
}
