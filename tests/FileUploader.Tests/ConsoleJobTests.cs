using System.Text.Json;

namespace FileUploader.Tests;

public class ConsoleJobTests : IClassFixture<PortalFixture>
{
    private readonly PortalFixture _portal;
    /// <summary>
    /// Passed to Run, which puts these into FILEUPLOADER_USERNAME and FILEUPLOADER_PASSWORD for the
    /// child process.
    /// </summary>
    private readonly (string, string) _credentials = (PortalFixture.User, PortalFixture.Password);

    public ConsoleJobTests(PortalFixture portal)
    {
        _portal = portal;
    }

    [Fact]
    public void Help_PrintsUsage()
    {
        using var program = new InstalledProgram();

        // No input and no credentials: help must print without a portal, and without settings
        // beyond the copied default file.
        var output = program.Run(null, null, "--help");

        Assert.Contains("USAGE:", output);
        Assert.Contains("--encrypt-creds <username> <password>", output);
    }

    [Fact]
    public void BasePath_RewritesBasePathKeepsOtherSettingsAndLeavesBackup()
    {
        using var program = new InstalledProgram();
        // WriteSettings replaces the whole file, so AppSettings holds only these three keys;
        // reading MaxRetryAttempts back afterwards shows that --base-path rewrote one key and not
        // the section.
        program.WriteSettings(new { BasePath = "http://old", MaxRetryAttempts = 5, WatchFolders = Array.Empty<object>() });

        var output = program.Run(null, null, "--base-path", "http://127.0.0.1:1234");

        Assert.Contains("Base path updated to: http://127.0.0.1:1234", output);
        var settings = program.ReadSettings();
        Assert.Equal("http://127.0.0.1:1234", settings.GetProperty("BasePath").GetString());
        Assert.Equal(5, settings.GetProperty("MaxRetryAttempts").GetInt32());
        // The constructor of InstalledProgram skips appsettings.json.* files of the build, so
        // exactly one backup here must come from this run; Assert.Single fails on none or on
        // several.
        var backup = Assert.Single(Directory.GetFiles(program.Dir, "appsettings.json.backup.*"));
        Assert.Contains("http://old", File.ReadAllText(backup));
    }

    [Fact]
    public void BasePath_WithoutSettingsFile_PrintsFailure()
    {
        using var program = new InstalledProgram();
        // With the file gone, the command is expected to report the failure on standard output
        // rather than create a new file.
        File.Delete(program.SettingsPath);

        var output = program.Run(null, null, "--base-path", "http://127.0.0.1:1234");

        Assert.Contains("Failed to update base path: Configuration file not found", output);
    }

    [Fact]
    public void EncryptCreds_FileAuthenticatesLaterRunsAndWrongPasswordIsRefused()
    {
        using var program = new InstalledProgram();
        program.WriteSettings(new { BasePath = _portal.BasePath });

        // The portal's password holds a ':', and the program runs from another folder.
        program.Run(null, null, "--encrypt-creds", PortalFixture.User, PortalFixture.Password);
        Assert.True(File.Exists(Path.Combine(program.Dir, "credentials.dat")));
        // Credentials are null, so the child gets no FILEUPLOADER_ variables and can authenticate
        // only through the credentials.dat just written.
        var output = program.Run(null, null, "--build-config");
        Assert.Contains("Found 3 compatible workflows", output);

        // Encrypting again overwrites credentials.dat; the portal compares the whole Basic header,
        // so the wrong password draws a 401 on the next run.
        program.Run(null, null, "--encrypt-creds", PortalFixture.User, "wrong");
        output = program.Run(null, null, "--build-config");
        Assert.Contains("Failed to build config: Response status code does not indicate success: 401", output);
    }

    [Fact]
    public void BuildConfig_WritesImportWorkflowsKeepingExistingEntries()
    {
        using var program = new InstalledProgram();
        var watch = Path.Combine(program.WorkDir, "watch");
        program.WriteSettings(new
        {
            BasePath = _portal.BasePath,
            DefaultWatchPath = watch,
            VerboseLogging = true,
            WatchFolders = new[] { new { Path = "/data/contracts", TargetId = PortalFixture.Contracts, BackupFiles = true, BackupLocation = "/data/done" } }
        });

        // The existing entry targets Contracts; the other compatible workflows are to be added
        // around it.
        program.Run(null, _credentials, "--build-config");

        var settings = program.ReadSettings();
        Assert.True(settings.GetProperty("VerboseLogging").GetBoolean());
        // ToDictionary throws on a repeated TargetId, so this line also proves that each workflow
        // appears only once.
        var folders = settings.GetProperty("WatchFolders").EnumerateArray().ToDictionary(f => f.GetProperty("TargetId").GetString()!);
        // Keys are compared in sequence, so the written order of WatchFolders is checked too, with
        // the kept entry staying between the new ones.
        Assert.Equal(new[] { PortalFixture.InvoiceImport, PortalFixture.Contracts, PortalFixture.Drafts }, folders.Keys);
        // A new entry's folder is DefaultWatchPath joined with a name built from the workflow,
        // here Invoice_Import.
        Assert.Equal(Path.Combine(watch, "Invoice_Import"), folders[PortalFixture.InvoiceImport].GetProperty("Path").GetString());
        var kept = folders[PortalFixture.Contracts];
        Assert.Equal("/data/contracts", kept.GetProperty("Path").GetString());
        Assert.True(kept.GetProperty("BackupFiles").GetBoolean());
        Assert.Equal("/data/done", kept.GetProperty("BackupLocation").GetString());
    }

    [Fact]
    public void FilePath_SelectedWorkflow_UploadsFileAndCreatesProcess()
    {
        using var program = new InstalledProgram();
        program.WriteSettings(new { BasePath = _portal.BasePath });
        var file = Path.Combine(program.WorkDir, "invoice-0042.pdf");
        File.WriteAllText(file, "invoice 42");

        // "1" on standard input selects the first workflow offered; the process is then found by
        // the file name without its extension.
        program.Run("1\n", _credentials, file);

        var process = _portal.ProcessLabelled("invoice-0042");
        Assert.NotNull(process);
        Assert.Equal(PortalFixture.InvoiceImport, process.Value.GetProperty("TargetID").GetString());
        var properties = process.Value.GetProperty("NodeProperties").EnumerateArray().ToList();
        Assert.Equal(new[] { "Department", "Priority", "FilePath" }, properties.Select(p => p.GetProperty("Name").GetString()));
        Assert.Equal("Accounts", properties[0].GetProperty("Value").GetString());
        // The FilePath value names the copy the portal stored in its uploads folder, so reading it
        // proves the file's bytes arrived.
        Assert.Equal("invoice 42", File.ReadAllText(properties[2].GetProperty("Value").GetString()!));
    }

    [Fact]
    public void FilePath_InvalidSelection_UploadsNothing()
    {
        using var program = new InstalledProgram();
        program.WriteSettings(new { BasePath = _portal.BasePath });
        var file = Path.Combine(program.WorkDir, "unsent.txt");
        File.WriteAllText(file, "unsent");

        // "x" is no number, so the run must stop at the selection prompt before any upload.
        var output = program.Run("x\n", _credentials, file);

        Assert.Contains("Invalid selection.", output);
        Assert.DoesNotContain("Uploading file", output);
        // The portal stores uploads as <guid>_<name>, hence the wildcard in front of the file
        // name.
        Assert.Empty(Directory.GetFiles(_portal.Uploads, "*unsent.txt"));
    }

    [Fact]
    public void SaveWorkflowsResponse_WritesResponseBesideProgram()
    {
        using var program = new InstalledProgram();
        program.WriteSettings(new { BasePath = _portal.BasePath });
        var file = Path.Combine(program.WorkDir, "a.txt");
        File.WriteAllText(file, "a");

        // The run is again stopped at the selection with "x", after the workflow response has been
        // fetched and saved.
        program.Run("x\n", _credentials, "--save-workflows-response", file);

        // The response goes beside the program in Dir, not into WorkDir, the working directory of
        // the child process.
        var saved = JsonDocument.Parse(File.ReadAllText(Path.Combine(program.Dir, "workflows_response.json"))).RootElement;
        Assert.Equal(4, saved.GetArrayLength());
    }

    [Theory]
    [InlineData("--bogus", "Unknown option: --bogus")]
    [InlineData("missing.txt", "File not found: missing.txt")]
    public void BadArgument_PrintsItsMessage(string argument, string message)
    {
        using var program = new InstalledProgram();
        program.WriteSettings(new { BasePath = _portal.BasePath });

        // missing.txt is relative and resolved against WorkDir, where no such file exists.
        Assert.Contains(message, program.Run(null, _credentials, argument));
    }
}
