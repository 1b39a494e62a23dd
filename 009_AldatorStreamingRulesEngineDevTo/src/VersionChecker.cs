using System;
using System.Net;

namespace Aldator.Streaming.RulesEngine.DevTool
{
    /// <summary>
    ///     Checks if a given version is the latest DevTool version available or not.
    /// </summary>
    internal class VersionChecker
    {
        // Points to the version file.
        const string urlToVersionFile = "https://updates.example/docs/RulesEngineDevTool/version.txt";

        /// <summary>
        /// Returns false when the downloaded text is not a parsable version; a failed download
        /// throws instead of returning false.
        /// </summary>
        public static bool GetLatestVersion(out Version latestVersion) => Version.TryParse(new WebClient().DownloadString(urlToVersionFile), out latestVersion);
    }
}
