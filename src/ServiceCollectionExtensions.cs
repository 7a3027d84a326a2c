using FileUploader.DigitalOcean;
using FileUploader.LocalStorage;

using Microsoft.Extensions.DependencyInjection;

using System;

namespace FileUploader
{
    public static class ServiceCollectionExtensions
    {
        /// <summary>
        /// Only the S3 uploader is registered; basePath and defaultUploader do not change which
        /// implementation is resolved.
        /// </summary>
        public static void AddFileUploader(this IServiceCollection services, string basePath, Action<object> fileUploadConfiguration = null, string defaultUploader = "")
        {
            // Skipped when null so no empty configure callback is registered.
            if (fileUploadConfiguration != null)
                services.Configure(fileUploadConfiguration);

            services.AddSingleton(new LocalStorageConfiguration
            {
                BasePath = basePath
            });
            services.AddTransient<IFileUploader, DigitalOceanFileuploader>();
        }
    }
}
