namespace ScoutUtil.Utils.HealthCheck
{
    /// <summary>
    /// The outcome of the health check run.
    /// </summary>
    internal static class HealthCheckUtil
    {
        /// <summary>
        /// -1 until a check has run, or when it could not run; else the number of issues the check reported
        /// (its non-terminating error records): 0 when none.
        /// </summary>
        internal static int CheckStatusCode { get; set; } = -1;
    }
}
