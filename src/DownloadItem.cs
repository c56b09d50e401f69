/*
 * Holds one download's source URL and the file name it is saved under.
 */
namespace SolviTix
{
    internal sealed class DownloadItem
    {
        public string Url { get; set; } = string.Empty;
        public string Path { get; set; } = string.Empty;
    }
}
