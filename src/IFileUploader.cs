/*
 * Contract shared by the disk and S3-compatible uploaders for uploading, building public URLs and
 * deleting, each reporting through Response.
 */
using Microsoft.AspNetCore.Http;
using System.Threading.Tasks;

namespace FileUploader
{
    public interface IFileUploader
    {
        Task<Response> UploadAsync(IFormFile file, string bucketName);

        Task<Response> UploadTestimonialAsync(IFormFile file, string bucketName);

        string GetFileUrl(string filePath);

        Task<Response> RemoveFileAsync(string fileName, string bucketName = null);
    }
}
