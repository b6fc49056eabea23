/*
 * Carries the result of License.Evaluate. CanUse is true only for TrialValid, Activated and
 * FreePromo, and false for any other state, including an expired trial or a tampered clock.
 */
namespace MelraLio
{
    public sealed class LicenseStatus
    {
        public LicenseState State { get; set; }
        public string Message { get; set; }     // 激活窗口标题下的说明
        public int DaysLeft { get; set; }

        public bool CanUse { get { return State == LicenseState.TrialValid || State == LicenseState.Activated || State == LicenseState.FreePromo; } }
    }
}
