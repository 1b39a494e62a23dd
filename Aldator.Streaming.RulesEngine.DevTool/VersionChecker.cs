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
        /// Returns false when the download fails or the downloaded text is not a parsable version.
        /// </summary>
        public static bool GetLatestVersion(out Version latestVersion)
        {
            try
            {
                return Version.TryParse(new WebClient().DownloadString(urlToVersionFile), out latestVersion);
            }
            catch (WebException)
            {
                latestVersion = null;
                return false;
            }
        }
    }
}
