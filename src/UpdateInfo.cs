/*
 * Holds the values read from the update feed; every string field starts empty, never null.
 */
namespace TruckyLauncher
{
    internal sealed class UpdateInfo
    {
        public string LatestVersion = "";
        public string MinimumSupportVersion = "";
        public string DownloadUrl = "";
        public string PageUrl = "";
        public string ExpectedSha256 = "";
        public bool ForceUpdate = false;
    }
}
