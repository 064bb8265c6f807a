using ServerManagerLibrary;

namespace ServerManagerService
{
    /// <summary>
    /// An object that keeps named items: read them all, find one by name, and create one.
    /// </summary>
    public interface ICrudObject<M> where M : BaseGroupAssignmentModel
    {
        M[] Read(object sender);
        M Get(object sender, string name);
        M Create(object sender, M model);
    }
}
