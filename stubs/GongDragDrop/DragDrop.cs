// Stand-in for GongSolutions.WPF.DragDrop (gong-wpf-dragdrop), which no registry here serves. Only what the
// console's explorer tree (ExplorerViewModelEx, a drop target) uses: the drop-target interface and the drop
// information it is handed. Nothing here starts a drag.
using System.Windows;

namespace GongSolutions.Wpf.DragDrop
{
    public interface IDropInfo
    {
        object Data { get; }

        object TargetItem { get; }

        System.Type DropTargetAdorner { get; set; }

        DragDropEffects Effects { get; set; }
    }

    public interface IDropTarget
    {
        void DragEnter(IDropInfo dropInfo);

        void DragOver(IDropInfo dropInfo);

        void DragLeave(IDropInfo dropInfo);

        void Drop(IDropInfo dropInfo);
    }

    /// <summary>The adorners a drop target can show over the target item.</summary>
    public static class DropTargetAdorners
    {
        public static System.Type Highlight => typeof(DropTargetAdorners);
    }
}
