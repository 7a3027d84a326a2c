/*
 * Holds the S3-compatible endpoint, access credentials, public CDN base URL and bucket name that
 * the DigitalOcean uploader reads through options.
 */
namespace FileUploader.DigitalOcean
{
    public class DigitalOceanCdnSettings
    {
        public string AwsAccessKeyId { get; set; }
        public string AwsSecretAccessKey { get; set; }
        public string ServiceEndPointUrl { get; set; }
        public string CdnUrl { get; set; }
        public string BuketName { get; set; }
    }
}
