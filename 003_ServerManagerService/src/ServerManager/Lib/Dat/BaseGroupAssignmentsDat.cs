using System.IO;

namespace ServerManager.Lib.Dat
{
    /// <summary>
    /// Abstract base adding no members of its own; both constructors only forward their arguments
    /// to PkIdDat.
    /// </summary>
    public abstract class BaseGroupAssignmentsDat : PkIdDat
    {
        /// <summary>
        /// Passing null for path leaves the choice of folder to the PkIdDat constructor.
        /// </summary>
        protected BaseGroupAssignmentsDat(string fileName, string path = null) : base(fileName, path)
        {
            // This method constructor has intentionally been left empty.
        }

        protected BaseGroupAssignmentsDat(BinaryReader br) : base(br)
        {
            // This method constructor has intentionally been left empty.
        }
    }
}
