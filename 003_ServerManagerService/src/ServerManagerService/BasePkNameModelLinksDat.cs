using ServerManagerLibrary;

namespace ServerManagerService
{
    /// <summary>
    /// Links between named models (hosts, templates, reports, groups), by their ids.
    /// </summary>
    public abstract class BasePkNameModelLinksDat<L, R> : BasePkIdModelLinksDat<L, R> where L : BasePkNameModel where R : BasePkNameModel
    {
        protected BasePkNameModelLinksDat(string fileName) : base(fileName) { }
    }
}
