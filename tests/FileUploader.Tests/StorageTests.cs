/*
 * Drives IFileUploader as built by AddFileUploader against two stores: moto_server, started by
 * MotoFixture and shared by the class, as the S3 endpoint, and a temporary folder as local
 * storage. Uploads are generated PNGs or plain bytes wrapped in FormFile; results are read back
 * through the S3 client or the file system. The tests check the conversion to WebP, the fixed
 * testimonial size, pass-through of non-images, failure reporting for an endpoint that does not
 * answer, storage paths and links, and removal.
 */
using System.Diagnostics;
using Amazon.S3;
using Amazon.S3.Model;
using FileUploader.DigitalOcean;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using Utility;

namespace FileUploader.Tests;

/// <summary>
/// moto_server on 127.0.0.1 as the S3-compatible endpoint, with the root bucket created.
/// </summary>
public sealed class MotoFixture : IDisposable
{
    public const string Bucket = "media";
    public string Endpoint { get; }
    public AmazonS3Client Client { get; }
    private readonly Process _server;

    public MotoFixture()
    {
        var port = InstalledProgram.FreePort();
        Endpoint = $"http://127.0.0.1:{port}";
        // Both output streams are redirected and drained, so moto_server never blocks on a full
        // pipe.
        _server = Process.Start(new ProcessStartInfo("moto_server", $"-H 127.0.0.1 -p {port}") { RedirectStandardError = true, RedirectStandardOutput = true })!;
        _server.BeginErrorReadLine();
        _server.BeginOutputReadLine();
        InstalledProgram.WaitForPort(port);
        // Path-style addressing puts the bucket in the URL path, as a bare IP endpoint cannot
        // serve bucket host names.
        Client = new AmazonS3Client("test", "test", new AmazonS3Config { ServiceURL = Endpoint, ForcePathStyle = true });
        // The bucket every test writes into; it is created once for the class.
        Client.PutBucketAsync(Bucket).GetAwaiter().GetResult();
    }

    public void Dispose()
    {
        Client.Dispose();
        _server.Kill(true);
        _server.WaitForExit();
    }
}

public class StorageTests : IClassFixture<MotoFixture>
{
    private readonly MotoFixture _moto;

    public StorageTests(MotoFixture moto)
    {
        _moto = moto;
    }

    /// <summary>
    /// basePath is the root folder of local storage; defaultUploader chooses the store,
    /// "LocalStorage" for the folder and the empty string for S3 in these tests.
    /// </summary>
    private static IFileUploader Uploader(string basePath, string endpoint, string defaultUploader = "")
    {
        var services = new ServiceCollection();
        services.AddFileUploader(basePath, settings =>
        {
            settings.ServiceEndPointUrl = endpoint;
            settings.AwsAccessKeyId = "test";
            settings.AwsSecretAccessKey = "test";
            settings.BuketName = MotoFixture.Bucket;
            settings.CdnUrl = "https://cdn.example.test";
        }, defaultUploader);
        services.Configure<AppSettings>(settings => settings.SiteURL = "https://site.example.test");
        return services.BuildServiceProvider().GetRequiredService<IFileUploader>();
    }

    private static IFormFile Png(int width, int height)
    {
        var stream = new MemoryStream();
        using (var image = new Image<Rgba32>(width, height, Color.Orange))
        {
            image.SaveAsPng(stream);
        }
        // The spaces and parentheses in this name let the local test check how a stored file name
        // is cleaned.
        return new FormFile(stream, 0, stream.Length, "photo", "my photo (1).png");
    }

    private async Task<byte[]> StoredBytes(string key)
    {
        // A key that does not exist makes GetObjectAsync throw AmazonS3Exception, which the
        // removal test relies on.
        using var response = await _moto.Client.GetObjectAsync(MotoFixture.Bucket, key);
        using var copy = new MemoryStream();
        await response.ResponseStream.CopyToAsync(copy);
        return copy.ToArray();
    }

    [Fact]
    public async Task S3_UploadStoresWebPUnderFolderAndRemoveDeletesIt()
    {
        var uploader = Uploader("", _moto.Endpoint);

        var response = await uploader.UploadAsync(Png(40, 30), "users");

        Assert.True(response.Status, response.Message);
        Assert.Equal($"users/{response.Data.FileName}", response.Data.Path);
        Assert.Equal($"https://cdn.example.test/{response.Data.Path}", uploader.GetFileUrl(response.Data.Path));
        var stored = await StoredBytes(response.Data.Path);
        // A WebP file is a RIFF container whose bytes 8 to 11 read "WEBP", so this shows the PNG
        // was converted.
        Assert.Equal("WEBP", System.Text.Encoding.ASCII.GetString(stored, 8, 4));

        // The S3 store removes by file name and folder, not by the full key that Path holds.
        var removed = await uploader.RemoveFileAsync(response.Data.FileName, "users");

        Assert.True(removed.Status, removed.Message);
        var missing = await Assert.ThrowsAsync<AmazonS3Exception>(() => StoredBytes(response.Data.Path));
        Assert.Equal(System.Net.HttpStatusCode.NotFound, missing.StatusCode);
    }

    [Fact]
    public async Task S3_TestimonialIsStoredAs450By450()
    {
        var response = await Uploader("", _moto.Endpoint).UploadTestimonialAsync(Png(300, 120), "testimonials");

        Assert.True(response.Status, response.Message);
        var stored = await StoredBytes(response.Data.Path);
        Assert.Equal("WEBP", System.Text.Encoding.ASCII.GetString(stored, 8, 4));
        var info = Image.Identify(stored);
        // A 300 by 120 input comes out at 450 by 450, so the output size does not follow the
        // input's aspect ratio; Identify reads only the header.
        Assert.Equal((450, 450), (info.Width, info.Height));
    }

    [Fact]
    public async Task S3_BytesThatAreNoImageAreStoredUnchanged()
    {
        var bytes = System.Text.Encoding.UTF8.GetBytes("plain text, not an image");
        var file = new FormFile(new MemoryStream(bytes), 0, bytes.Length, "notes", "notes.txt");

        var response = await Uploader("", _moto.Endpoint).UploadAsync(file, "docs");

        Assert.True(response.Status, response.Message);
        // Bytes that do not decode as an image are expected to be stored byte for byte, without
        // conversion.
        Assert.Equal(bytes, await StoredBytes(response.Data.Path));
    }

    [Fact]
    public async Task S3_EndpointThatDoesNotAnswer_GivesStatusFalse()
    {
        // Nothing listens on a freshly freed port, so the connection fails; the uploader is
        // expected to report this in the Response rather than throw.
        var response = await Uploader("", $"http://127.0.0.1:{InstalledProgram.FreePort()}").UploadAsync(Png(4, 4), "users");

        Assert.False(response.Status);
        Assert.False(string.IsNullOrEmpty(response.Message));
    }

    [Fact]
    public async Task Local_UploadWritesUnderYearAndMonth_RemoveDeletesOnce()
    {
        var basePath = InstalledProgram.NewTempFolder();
        var uploader = Uploader(basePath, _moto.Endpoint, "LocalStorage");

        var response = await uploader.UploadAsync(Png(4, 4), "avatars");

        Assert.True(response.Status, response.Message);
        // The local Path is folder/year/month with the month in UTC and no leading zero.
        Assert.Equal($"avatars/{DateTime.UtcNow.Year}/{DateTime.UtcNow.Month}", response.Data.Path);
        // A 32-digit hex prefix and an underscore come before the name, which loses its spaces and
        // parentheses: "my photo (1).png" becomes "myphoto1.png".
        Assert.Matches("^[0-9a-f]{32}_myphoto1\\.png$", response.Data.FileName);
        Assert.True(File.Exists(Path.Combine(basePath, response.Data.Path, response.Data.FileName)));
        // Backslashes in the given path turn into slashes behind SiteURL and a slash.
        Assert.Equal($"https://site.example.test/avatars/1/{response.Data.FileName}", uploader.GetFileUrl($"avatars\\1\\{response.Data.FileName}"));

        var removed = await uploader.RemoveFileAsync(response.Data.FileName, response.Data.Path);

        Assert.True(removed.Status, removed.Message);
        Assert.False(File.Exists(Path.Combine(basePath, response.Data.Path, response.Data.FileName)));
        // A second removal of the same file reports Status false, since the file is already gone.
        Assert.False((await uploader.RemoveFileAsync(response.Data.FileName, response.Data.Path)).Status);
    }
}
