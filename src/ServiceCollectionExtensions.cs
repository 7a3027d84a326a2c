/*
 * Registers the file uploader services. It applies the optional S3 settings delegate and registers
 * the disk root as a singleton. It then binds IFileUploader transiently to one implementation
 * chosen by name.
 */
using FileUploader.DigitalOcean;
using FileUploader.LocalStorage;

using Microsoft.Extensions.DependencyInjection;

using System;

namespace FileUploader
{
    public static class ServiceCollectionExtensions
    {
        /// <summary>
        /// Registers the S3 uploader, or LocalStorageUploader under basePath when defaultUploader
        /// is "LocalStorage".
        /// </summary>
        public static void AddFileUploader(this IServiceCollection services, string basePath, Action<DigitalOceanCdnSettings> fileUploadConfiguration = null, string defaultUploader = "")
        {
            if (fileUploadConfiguration != null)
                services.Configure(fileUploadConfiguration);

            services.AddSingleton(new LocalStorageConfiguration
            {
                BasePath = basePath
            });
            // The comparison is exact and case-sensitive, so "localstorage" or the empty default
            // selects the S3 uploader; LocalStorageUploader also needs
            // IOptionsSnapshot<AppSettings>, which this method does not register.
            if (defaultUploader == "LocalStorage")
                services.AddTransient<IFileUploader, LocalStorageUploader>();
            else
                services.AddTransient<IFileUploader, DigitalOceanFileuploader>();
        }
    }
}
