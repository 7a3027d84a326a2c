/*
 * Uploads form files to an S3-compatible store through the AWS SDK, re-encoding images as WebP
 * first, and deletes stored objects. Each public call builds a fresh S3 client from the injected
 * settings, wraps it in a TransferUtility, and reports success or failure in a Response instead of
 * throwing. For uploads, the file is copied into memory and given a timestamped key. It is then
 * converted by GetWebPFile, or by GetTestimonialWebPFile, which also resizes it to 450 by 450. The
 * settings bucket name joined with the caller's folder is passed to S3 as the bucket name, and
 * GetFileUrl later prefixes a returned path with the CDN base URL.
 */
using Amazon.S3;
using Amazon.S3.Model;
using Amazon.S3.Transfer;

using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Options;

using System;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

using SixLabors.ImageSharp.Processing;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Formats.Webp;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Formats;
using SixLabors.ImageSharp.Formats.Png;

namespace FileUploader.DigitalOcean
{
    public class DigitalOceanFileuploader : IFileUploader
    {
        /// <summary>
        /// Read once at construction, and every client and bucket name is built from it.
        /// </summary>
        private readonly DigitalOceanCdnSettings _settings;
        public DigitalOceanFileuploader(IOptions<DigitalOceanCdnSettings> settings)
        {
            _settings = settings.Value;
        }

        /// <summary>
        /// Example: with Data.Path "avatars/x.webp" the result is CdnUrl followed by
        /// "/avatars/x.webp".
        /// </summary>
        public string GetFileUrl(string filePath)
        {
            return $"{_settings.CdnUrl}/{filePath}";
        }

        public async Task<Response> UploadAsync(IFormFile file, string bucketName)
        {
            Response response = new Response();
            try
            {
                // A new client is created per call and disposed when the method returns.
                using var s3Client = GetS3Client();
                using var client = new TransferUtility(s3Client);

                var fileInfo = GetFileInfo(file);
                // PartSize 6291456 bytes is 6 × 1024 × 1024, so a large stream is sent in 6 MiB
                // multipart chunks; PublicRead makes the object readable through the CDN URL
                // without credentials.
                var transferUtilityUploadRequest = new TransferUtilityUploadRequest
                {
                    BucketName = GetBuketName(bucketName),
                    InputStream = fileInfo.Stream,
                    StorageClass = S3StorageClass.StandardInfrequentAccess,
                    PartSize = 6291456,
                    Key = fileInfo.FileName,
                    CannedACL = S3CannedACL.PublicRead
                };
                await client.UploadAsync(transferUtilityUploadRequest);
                response.Status = true;
                response.Message = "success";
                // Data.Path holds the caller's folder and key without the settings bucket name,
                // which is the form GetFileUrl expects.
                response.Data.FileName = fileInfo.FileName;
                response.Data.Path = bucketName + "/" + fileInfo.FileName;
                // This is the extension of the client's original file name, such as ".png", not
                // the ".webp" of the stored key.
                response.Data.ContentType = System.IO.Path.GetExtension(file.FileName);              
            }
            catch(AmazonS3Exception amazonS3Exception) 
            {
                // Status is set to false explicitly, and the S3 error text is passed back in
                // Message for the caller to show or log.
                response.Status = false;
                response.Message = $"Error encountered ***. Message:'{amazonS3Exception.Message}' when writing an object";
            }
            catch(Exception ex)
            {
                response.Status = false;
                response.Message = $"Unknown encountered on server. Message:'{ex.Message}' when writing an object";
            }

            return response;
        }

        public async Task<Response> UploadTestimonialAsync(IFormFile file, string bucketName)
        {
            Response response = new Response();
            try
            {
                using var s3Client = GetS3Client();
                using var client = new TransferUtility(s3Client);

                // Differs from UploadAsync only here: the image is resized and cropped to 450 by
                // 450 before encoding.
                var fileInfo = GetTestimonialFileInfo(file);
                var transferUtilityUploadRequest = new TransferUtilityUploadRequest
                {
                    BucketName = GetBuketName(bucketName),
                    InputStream = fileInfo.Stream,
                    StorageClass = S3StorageClass.StandardInfrequentAccess,
                    PartSize = 6291456,
                    Key = fileInfo.FileName,
                    CannedACL = S3CannedACL.PublicRead
                };
                await client.UploadAsync(transferUtilityUploadRequest);
                response.Status = true;
                response.Message = "success";
                response.Data.FileName = fileInfo.FileName;
                response.Data.Path = bucketName + "/" + fileInfo.FileName;
                response.Data.ContentType = System.IO.Path.GetExtension(file.FileName);              
            }
            catch(AmazonS3Exception amazonS3Exception) 
            {
                response.Status = false;
                response.Message = $"Error encountered ***. Message:'{amazonS3Exception.Message}' when writing an object";
            }
            catch(Exception ex)
            {
                response.Status = false;
                response.Message = $"Unknown encountered on server. Message:'{ex.Message}' when writing an object";
            }

            return response;
        }

        public async Task<Response> RemoveFileAsync(string fileName, string bucketName = null)
        {
            Response response = new Response();
            try
            {
                using var s3Client = GetS3Client();
                using var client = new TransferUtility(s3Client);
                var deleteObjectRequest = new DeleteObjectRequest
                {
                    BucketName = GetBuketName(bucketName),
                    Key = fileName
                };

                // The delete goes through the raw S3 client, because TransferUtility only handles
                // uploads and downloads; fileName is used as the key unchanged.
                await client.S3Client.DeleteObjectAsync(deleteObjectRequest);
                response.Status = true;
                response.Message = "Success";
            }
            catch(AmazonS3Exception amazonS3Exception) 
            {
                response.Status = false;
                response.Message = $"Error encountered ***. Message:'{amazonS3Exception.Message}' when writing an object";
            }
            catch(Exception ex)
            {
                response.Status = false;
                response.Message = $"Unknown encountered on server. Message:'{ex.Message}' when writing an object";
            }

            return response;
        }

        private AmazonS3Client GetS3Client()
        {
            AmazonS3Config config = new AmazonS3Config()
            {
                ServiceURL = _settings.ServiceEndPointUrl
            };

            // Credentials and endpoint come straight from settings, so changing them in
            // configuration affects the next call.
            return new AmazonS3Client(_settings.AwsAccessKeyId, _settings.AwsSecretAccessKey, config);
        }

        private string GetBuketName(string folderName)
        {
            // Example: BuketName "media" and folder "avatars" give "media/avatars"; a null folder
            // gives "media/".
            return _settings.BuketName + "/" + folderName;
        }

        private (MemoryStream Stream, string FileName) GetFileInfo(IFormFile file)
        {
             // IFormFile.Name is the form field name. Example: field "photo-1" gives 18 timestamp
             // digits + "_photo-1", and the regex then strips "_" and "-", leaving the digits
             // followed by "photo1".
             var fileName = DateTime.UtcNow.ToString("yyyyMMddHHmmssffff") + "_" + file.Name;
             fileName = Regex.Replace(fileName.Trim(), @"[^a-zA-Z0-9]", "");
             MemoryStream stream = new MemoryStream();
             // The whole upload is buffered in memory before conversion.
             file.CopyTo(stream);

            var webPMemory = GetWebPFile(stream);
            return (webPMemory, $"{fileName}.webp" );

        }

        private (MemoryStream Stream, string FileName) GetTestimonialFileInfo(IFormFile file)
        {
            var fileName = DateTime.UtcNow.ToString("yyyyMMddHHmmssffff") + "_" + file.Name;
            fileName = Regex.Replace(fileName.Trim(), @"[^a-zA-Z0-9]", "");
            MemoryStream stream = new MemoryStream();
            file.CopyTo(stream);

            var webPMemory = GetTestimonialWebPFile(stream);
            return (webPMemory, $"{fileName}.webp" );
        }

        private MemoryStream GetWebPFile(MemoryStream stream)
        {
            try{
                // ToArray copies the full buffer regardless of the stream's position, and
                // Image.Load detects the input format from its content.
                using (Image image = Image.Load(stream.ToArray()))
                {
                    MemoryStream oms = new MemoryStream();
                    // The encoded WebP is written at quality 75 into a new stream that the caller
                    // uploads.
                    image.SaveAsWebp(oms, new WebpEncoder() { Quality = 75});
                    return oms;
                }
            }
            catch(Exception)
            {
                // If the data cannot be decoded as an image, the raw copy is returned and is still
                // uploaded under the ".webp" key.
                return stream;
            }
        }

        private MemoryStream GetTestimonialWebPFile(MemoryStream stream)
        {
            try{
                MemoryStream oms = new MemoryStream();
                using (Image image = Image.Load(stream.ToArray()))
                {
                    image.Mutate(i =>
                    {
                        // Scales to 450 by 450, then keeps the region from the top-left corner at
                        // that same size.
                        i.Resize(450, 450).Crop(new Rectangle(0, 0, 450, 450));
                    });
                    image.SaveAsWebp(oms, new WebpEncoder() { Quality = 75});
                }
                return oms;
            }
            catch(Exception)
            {
                return stream;
            }
        }
    }
}
