/*
 * Installs a fresh copy of the built program in a temporary folder and drives it with dotnet as a
 * separate process. Run starts one command, feeds it standard input, and returns its standard
 * output once it exits. StartService instead keeps a --service process alive and collects its
 * output lines under a lock, so WaitUntil and Output can poll them while it works. The static
 * helpers for free ports, waiting on ports and temporary folders are shared with the fixtures that
 * start the other servers. Dispose stops the service before it deletes the folder.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;

namespace FileUploader.Tests;

/// <summary>
/// The built program copied to a folder of its own, started with dotnet as a user starts it.
/// </summary>
public sealed class InstalledProgram : IDisposable
{
    public string Dir { get; }
    public string WorkDir { get; }
    private readonly string _root;
    private readonly StringBuilder _output = new();
    private Process? _service;

    public InstalledProgram()
    {
        _root = NewTempFolder();
        Dir = Path.Combine(_root, "app");
        WorkDir = Directory.CreateDirectory(Path.Combine(_root, "work")).FullName;
        // OutputOf maps this test project's output folder onto the program's, e.g.
        // …/tests/FileUploader.Tests/bin/Debug/… becomes …/src/bin/Debug/…, so both projects must
        // be built with the same configuration.
        var build = OutputOf("src");
        foreach (var file in Directory.GetFiles(build, "*", SearchOption.AllDirectories))
        {
            var relative = Path.GetRelativePath(build, file);
            // What earlier runs left beside the build stays behind.
            if (relative.StartsWith("logs") || relative.StartsWith("credentials.dat") || relative.StartsWith("appsettings.json."))
            {
                continue;
            }
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(Dir, relative))!);
            // Dir itself is never created directly: each file creates its own parent folder, the
            // first of them creating Dir.
            File.Copy(file, Path.Combine(Dir, relative));
        }
    }

    public string SettingsPath => Path.Combine(Dir, "appsettings.json");

    /// <summary>The build output of a project at the same place as this test project's.</summary>
    public static string OutputOf(string project) =>
        AppContext.BaseDirectory.Replace(Path.Combine("tests", "FileUploader.Tests"), project);

    public static string NewTempFolder() =>
        Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "fu-tests", Guid.NewGuid().ToString("N"))).FullName;

    public static void WaitForPort(int port)
    {
        // Polls every 200 ms; the when filter lets SocketException escape once the 30-second
        // deadline has passed, so a server that never opens its port fails the test.
        var deadline = DateTime.UtcNow.AddSeconds(30);
        while (true)
        {
            try
            {
                using var client = new TcpClient("127.0.0.1", port);
                return;
            }
            catch (SocketException) when (DateTime.UtcNow < deadline)
            {
                Thread.Sleep(200);
            }
        }
    }

    public static int FreePort()
    {
        // Port 0 lets the operating system choose a free port, which is read back before the
        // listener is released for the server to bind.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    public void WriteSettings(object appSettings)
    {
        // Overwrites the whole file, wrapping the object as the AppSettings section; any other
        // content of the copied appsettings.json is lost.
        File.WriteAllText(SettingsPath, JsonSerializer.Serialize(new { AppSettings = appSettings }));
    }

    public JsonElement ReadSettings() =>
        JsonDocument.Parse(File.ReadAllText(SettingsPath)).RootElement.GetProperty("AppSettings");

    public string Run(string? input, (string User, string Password)? credentials, params string[] args)
    {
        using var process = Start(credentials, args);
        // Standard input is closed right after writing, so a prompt reading past the supplied text
        // sees end of input instead of waiting.
        process.StandardInput.Write(input ?? "");
        process.StandardInput.Close();
        var output = process.StandardOutput.ReadToEndAsync();
        // A run that exceeds 60 seconds is killed with its child processes; the output read so far
        // is still returned.
        if (!process.WaitForExit(60_000))
        {
            process.Kill(true);
        }
        return output.Result;
    }

    public void StartService((string User, string Password) credentials)
    {
        _service = Start(credentials, "--service");
        // OutputDataReceived fires on a thread-pool thread, so appends and the Output getter share
        // the lock on _output.
        _service.OutputDataReceived += (_, e) =>
        {
            lock (_output)
            {
                _output.AppendLine(e.Data);
            }
        };
        _service.BeginOutputReadLine();
        // The banner is taken as the sign that the service is ready; tests write files and
        // settings only after it.
        WaitUntil(() => Output.Contains("Press Ctrl+C to quit..."));
    }

    public string Output
    {
        get
        {
            lock (_output)
            {
                return _output.ToString();
            }
        }
    }

    public void WaitUntil(Func<bool> condition, int seconds = 30)
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        // The condition is checked before the first sleep, so one that already holds returns at
        // once; on timeout the failure message carries everything the service printed.
        while (!condition())
        {
            Assert.True(DateTime.UtcNow < deadline, $"Timed out. Program output:\n{Output}");
            Thread.Sleep(200);
        }
    }

    private Process Start((string User, string Password)? credentials, params string[] args)
    {
        var info = new ProcessStartInfo("dotnet")
        {
            WorkingDirectory = WorkDir,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true
        };
        info.ArgumentList.Add(Path.Combine(Dir, "FileUploader.dll"));
        foreach (var arg in args)
        {
            info.ArgumentList.Add(arg);
        }
        // Variables inherited from the test runner's environment are removed, so only the
        // credentials passed here reach the child.
        info.Environment.Remove("FILEUPLOADER_USERNAME");
        info.Environment.Remove("FILEUPLOADER_PASSWORD");
        if (credentials is var (user, password))
        {
            info.Environment["FILEUPLOADER_USERNAME"] = user;
            info.Environment["FILEUPLOADER_PASSWORD"] = password;
        }
        var process = Process.Start(info)!;
        // Standard error is redirected and drained with an empty handler so the child never blocks
        // on a full error pipe.
        process.ErrorDataReceived += (_, _) => { };
        process.BeginErrorReadLine();
        return process;
    }

    public void Dispose()
    {
        if (_service != null)
        {
            // The service is killed with its child processes and awaited before the recursive
            // delete, so its files are released by then.
            _service.Kill(true);
            _service.WaitForExit();
            _service.Dispose();
        }
        Directory.Delete(_root, true);
    }
}
