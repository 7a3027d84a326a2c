namespace Utility
{
    /// <summary>
    /// Site-wide settings; LocalStorageUploader builds public links from SiteURL.
    /// </summary>
    public class AppSettings
    {
        public string SiteURL { get; set; }
    }
}
