// Uploads a file through IFileUploader with the store named on the command line, prints each
// Response and link, then removes the first upload.
// Usage: StorageExample S3|LocalStorage <file> [S3 endpoint URL | local folder]
using FileUploader;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Utility;

var store = args[0];
var filePath = args[1];
var local = store == "LocalStorage";
var target = args.Length > 2 ? args[2] : local ? "uploads" : "http://127.0.0.1:5000";

var services = new ServiceCollection();
services.AddFileUploader(target, settings =>
{
    settings.ServiceEndPointUrl = target;
    settings.AwsAccessKeyId = "test";
    settings.AwsSecretAccessKey = "test";
    settings.BuketName = "media";
    settings.CdnUrl = $"{target}/media";
}, store);
services.Configure<AppSettings>(settings => settings.SiteURL = "http://127.0.0.1:8080/files");
using var provider = services.BuildServiceProvider();
var uploader = provider.GetRequiredService<IFileUploader>();

await using var stream = File.OpenRead(filePath);
var file = new FormFile(stream, 0, stream.Length, "upload", Path.GetFileName(filePath));
var first = await uploader.UploadAsync(file, "examples");
Print("UploadAsync", first);
stream.Position = 0;
Print("UploadTestimonialAsync", await uploader.UploadTestimonialAsync(file, "testimonials"));

// The S3 store removes by folder, the local store by the Data.Path that UploadAsync returned.
var removed = await uploader.RemoveFileAsync(first.Data.FileName, local ? first.Data.Path : "examples");
Console.WriteLine($"RemoveFileAsync: Status={removed.Status} Message={removed.Message}");

void Print(string call, Response response)
{
    Console.WriteLine($"{call}: Status={response.Status} Message={response.Message}");
    Console.WriteLine($"  FileName={response.Data.FileName} Path={response.Data.Path} ContentType={response.Data.ContentType}");
    // Data.Path is folder/name for the S3 store and the folder alone for the local store.
    Console.WriteLine($"  GetFileUrl: {uploader.GetFileUrl(local ? $"{response.Data.Path}/{response.Data.FileName}" : response.Data.Path)}");
}
