using System.Threading.Tasks;

namespace ServerManagerLibrary
{
    /// <summary>An object edited in a properties window: it stores itself through the service.</summary>
    public interface IObjectViewModel
    {
        void InitializationComplete();

        /// <summary>True when the object has changes not stored yet.</summary>
        bool IsDirty { get; }

        /// <summary>Stores the object; reload shows the explorer again from the service.</summary>
        Task Save(bool reload);
    }
}
