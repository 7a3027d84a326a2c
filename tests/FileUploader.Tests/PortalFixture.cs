using System.Diagnostics;
using System.Text.Json;

namespace FileUploader.Tests;

/// <summary>
/// The portal stand-in started on 127.0.0.1 with a data folder of its own.
/// </summary>
public sealed class PortalFixture : IDisposable
{
    public const string User = "admin";
    public const string Password = "s3cret:pass";
    public const string InvoiceImport = "3f2c6a1e-0b7d-4c55-9a1e-5d2f8c7b9a01";
    public const string Contracts = "8b41d2c9-7e3a-4f60-b2d8-1c9e0a4f7b02";
    public const string Drafts = "c7e90f14-2a6b-4d83-9f5c-3e8b1d2a6c03";

    public string BasePath { get; }
    public string WorkflowsFile { get; }
    public string Uploads { get; }
    public string Processes { get; }
    private readonly string _data;
    private readonly Process _server;

    public PortalFixture()
    {
        _data = InstalledProgram.NewTempFolder();
        var build = InstalledProgram.OutputOf(Path.Combine("stubs", "PortalServer"));
        WorkflowsFile = Path.Combine(_data, "workflows.json");
        // The server reads the workflows file on every request, so it works on a copy that tests
        // may change without touching the build.
        File.Copy(Path.Combine(build, "workflows.json"), WorkflowsFile);
        Uploads = Path.Combine(_data, "uploads");
        Processes = Path.Combine(_data, "processes");
        var port = InstalledProgram.FreePort();
        BasePath = $"http://127.0.0.1:{port}";

        var info = new ProcessStartInfo("dotnet") { WorkingDirectory = build };
        // WorkingDirectory is the build folder, so the server reads the appsettings shipped beside
        // PortalServer.dll; the arguments override only the keys given here.
        foreach (var arg in new[] { Path.Combine(build, "PortalServer.dll"), "--urls", BasePath, $"--Portal:Password={Password}",
            $"--Portal:WorkflowsFile={WorkflowsFile}", $"--Portal:UploadsFolder={Uploads}", $"--Portal:ProcessesFolder={Processes}" })
        {
            info.ArgumentList.Add(arg);
        }
        _server = Process.Start(info)!;

        InstalledProgram.WaitForPort(port);
    }

    /// <summary>The stored process whose Label is the given one, or null while there is none.</summary>
    public JsonElement? ProcessLabelled(string label)
    {
        try
        {
            // The cast to JsonElement? makes FirstOrDefault return null when nothing matches,
            // instead of a default struct.
            return Directory.GetFiles(Processes).Select(f => JsonDocument.Parse(File.ReadAllText(f)).RootElement)
                .Cast<JsonElement?>().FirstOrDefault(p => p!.Value.GetProperty("Label").GetString() == label);
        }
        catch (JsonException)
        {
            // A process file still being written.
            return null;
        }
    }

    public void Dispose()
    {
        _server.Kill(true);
        _server.WaitForExit();
        _server.Dispose();
        Directory.Delete(_data, true);
    }
}
