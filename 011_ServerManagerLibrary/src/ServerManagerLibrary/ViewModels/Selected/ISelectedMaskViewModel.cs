using System;

namespace ServerManagerLibrary
{
    /// <summary>
    /// The folders and file masks a directory monitor watches (SelectDirectoriesControl): the folder picked in the host's
    /// tree (SelectedVM), a mask added for it or removed, and the grid's SetFocus to show the row added.
    /// </summary>
    public interface ISelectedMaskViewModel
    {
        FileSystemItemViewModel SelectedVM { get; set; }

        Action<IBaseViewModel> SetFocus { get; set; }

        void AddMask(object sender);

        void RemoveMask(object sender);
    }
}
