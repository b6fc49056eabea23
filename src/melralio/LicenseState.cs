namespace MelraLio
{
    // License & activation
    public enum LicenseState
    {
        TrialValid,
        TrialExpired,
        Activated,
        /// <summary>
        /// Set when the recorded last-run time lies ahead of the current clock.
        /// </summary>
        ClockTampered,
        FreePromo, // 免费推广，不限期
    }
}
