/*
 * Keeps the CLI's user-facing texts as compile-time constants; the exception message is a
 * composite format string whose {0} receives the description of the failure.
 */
namespace ScoutUtil.Properties
{
    /// <summary>
    /// The CLI's messages.
    /// </summary>
    internal static class Resources
    {
        internal const string HealthCheckCLI_ResultNormal = "Health check passed: no issues found.";

        internal const string HealthCheckCLI_ResultFailure = "Health check failed: issues found.";

        /// <summary>{0}: what went wrong.</summary>
        internal const string HealthCheckCLI_MessageHealthCheckException = "Health check could not run: {0}";
    }
}
