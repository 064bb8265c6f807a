namespace ServerManagerLibrary
{
    /// <summary>Searches of a tree of TreeNodeViewModels.</summary>
    public static class TreeNodeViewModelExtensions
    {
        /// <summary>The selected node of type T in the branch (the node itself first, then its children, depth first); null if none.</summary>
        public static T GetSelectedVM<T>(this TreeNodeViewModel node) where T : TreeNodeViewModel
        {
            if (node.IsSelected && node is T selected)
                return selected;
            foreach (var child in node.Children)
            {
                var found = child.GetSelectedVM<T>();
                if (found != null)
                    return found;
            }
            return null;
        }
    }
}
