/*
 * Names the two alignments a value can take: left or right.
 */
namespace XPlatformShared.Formatting
{
    public enum Alignment
    {
        /// <summary>
        /// Being first, LEFT is 0, the default Alignment.
        /// </summary>
        LEFT,
        RIGHT,
    }
}
