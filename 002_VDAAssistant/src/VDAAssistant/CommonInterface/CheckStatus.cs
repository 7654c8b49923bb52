namespace VDAAssistant.CommonInterface
{
    /// <summary>
    /// The result of a check step or a whole run. The first three values are the process return
    /// codes: 0 passed, 1 an error, 2 cancelled.
    /// </summary>
    public enum CheckStatus
    {
        Passed = 0,
        Failed = 1,
        Cancelled = 2,
        Warning,
        Skipped,
        Unknown,
        NA,
        ExecuteError
    }

    /// <summary>
    /// The check group that a step belongs to and that a run covers.
    /// </summary>
    public enum CheckType
    {
        Complete,
        VDARegistration,
        SessionLaunch,
        TimezoneRedirection,
        PVSLicenseStatus,
        UpmConfig,
        PVSVDIAgentCheck,
        LIVE
    }

    public enum FixStatus
    {
        Success,
        Failed,
        Mannual,
        PartialSuccess
    }
}
