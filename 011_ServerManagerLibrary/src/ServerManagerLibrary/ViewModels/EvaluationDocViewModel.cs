using System;
using XPlatformShared;

namespace ServerManagerLibrary
{
    /// <summary>
    /// The evaluation document: how many days of the evaluation licence are left, or that it has
    /// expired, and how many nodes it allows. The licence itself is checked by the service.
    /// </summary>
    public class EvaluationDocViewModel : DocumentViewModel
    {
        private readonly License license;

        public EvaluationDocViewModel(License license) : base(null)
        {
            this.license = license;
        }

        public bool IsDemoExpired => license.DateExpires < DateTime.Now;

        public int DemoDaysRemaining => Math.Max(0, license.DaysRemaining);

        public int MaxNodeCount => license.MaxNodeCount;

        public override string ToString() => Resources.EVALUATION;
    }
}
