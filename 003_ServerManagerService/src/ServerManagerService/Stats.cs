/*
 * Holds a count of commits as a settable 64-bit number.
 */
namespace ServerManagerService
{
    public class Stats
    {       
        public long NumberOfCommits { get; set; }
    }
}
