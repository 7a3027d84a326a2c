/*
 * Stores uploaded files on local disk under a configured base path, sorted into year and month
 * subfolders, and deletes them again. UploadAsync returns the folder as Data.Path and a
 * GUID-prefixed file name as Data.FileName. RemoveFileAsync expects those two values back, and
 * GetFileUrl builds a site URL from a relative path. Testimonial uploads reuse the same path with
 * no resizing or format change. Failures are caught, and their message is returned in a Response
 * whose Status stays false.
 */
using FileUploader.DigitalOcean;

using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Options;

using System;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

using Utility;

using SixLabors.ImageSharp.Processing;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Formats.Webp;
using SixLabors.ImageSharp.Formats;

namespace FileUploader.LocalStorage
{
    public class LocalStorageUploader : IFileUploader
    {
        private readonly AppSettings _appSettings;
        private readonly LocalStorageConfiguration _localStorageConfiguration;
        public LocalStorageUploader(LocalStorageConfiguration localStorageConfiguration, IOptionsSnapshot<AppSettings> appSettings)
        {
            _localStorageConfiguration = localStorageConfiguration;
            _appSettings = appSettings.Value;
        }

        public string GetFileUrl(string filePath)
        {
            // Backslashes from Windows-style paths are turned into forward slashes, so "a\\b.pdf"
            // becomes SiteURL + "/a/b.pdf".
            return (_appSettings.SiteURL + @"/" + filePath).Replace("\\", "/");
        }

        public Task<Response> RemoveFileAsync(string objectName, string bucketName = null)
        {
            Response response = new Response();
            try
            {
                // bucketName is the Data.Path that UploadAsync returned, year and month included.
                string filePath = Path.Combine(_localStorageConfiguration.BasePath, bucketName, objectName);
                // A missing file is raised as an exception only so the catch below reports it as a
                // failure message.
                if (!File.Exists(filePath))
                {
                    throw new FileNotFoundException($"File not found: {filePath}");
                }
                File.Delete(filePath);
                response.Status = true;
                response.Message = "Successfully removed " + objectName;
            }
            catch(Exception ex)
            {
                // Status is never set here, so it keeps its default of false.
                response.Message = ex.Message;
            }
            // The work is synchronous, so the result is wrapped in a completed task.
            return Task.FromResult(response);
        }

        public async Task<Response> UploadAsync(IFormFile file,  string bucketName)
        {
            Response response = new Response();
            try
            {
                // Example: "docs" becomes "docs/<year>/<month>", and the month is not zero-padded
                // (3, not 03).
                bucketName = $"{bucketName}/{DateTime.UtcNow.Year}/{DateTime.UtcNow.Month}";

              
                string bucketDirectory = _localStorageConfiguration.BasePath + "/" + bucketName;
                if (!Directory.Exists(bucketDirectory))
                {
                    // Creates any missing intermediate folders under BasePath as well.
                    Directory.CreateDirectory(bucketDirectory);
                }

                string fileName = Path.GetFileNameWithoutExtension(file.FileName);
                // Example: "My Report.pdf" becomes "MyReport", then "<32 hex
                // digits>_MyReport.pdf"; the GUID keeps names unique even when cleaned names
                // collide.
                fileName =Regex.Replace(fileName.Trim(), @"[^a-zA-Z0-9]", "");
                var documentPath = $"{Guid.NewGuid().ToString().Replace("-", "")}_{fileName}{Path.GetExtension(file.FileName)}";
                using (var stream = new FileStream(Path.Combine(bucketDirectory, documentPath), FileMode.Create))
                {
                    await file.CopyToAsync(stream);
                }
                // Path excludes BasePath, so it can be passed both to GetFileUrl and back into
                // RemoveFileAsync.
                response.Data = new ReponseFileData() { FileName = documentPath, Path = bucketName , ContentType = Path.GetExtension(file.FileName) };
                response.Status = true;
                response.Message = "Successfully uploaded " + file.FileName;
            }
            catch(Exception ex)
            {
                response.Message = ex.Message;
            }
            return response;
        }

         public async Task<Response> UploadTestimonialAsync(IFormFile file, string bucketName) {
            // The file is stored exactly as UploadAsync would store it.
            return  await UploadAsync(file, bucketName); 
         }
    }
}
