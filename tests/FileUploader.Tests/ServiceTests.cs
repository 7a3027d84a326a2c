using System.Text.RegularExpressions;

namespace FileUploader.Tests;

public class ServiceTests : IClassFixture<PortalFixture>
{
    private readonly PortalFixture _portal;
    private readonly (string, string) _credentials = (PortalFixture.User, PortalFixture.Password);

    public ServiceTests(PortalFixture portal)
    {
        _portal = portal;
    }

    [Fact]
    public void Service_UploadsExistingAndDroppedFiles_ThenDeletesOrBacksThemUp()
    {
        using var program = new InstalledProgram();
        var invoices = Directory.CreateDirectory(Path.Combine(program.WorkDir, "invoices")).FullName;
        var contracts = Directory.CreateDirectory(Path.Combine(program.WorkDir, "contracts")).FullName;
        var backup = Path.Combine(program.WorkDir, "backup");
        // Both files exist before the service starts, so they have to be found by a scan of the
        // folders at startup rather than by the watcher.
        File.WriteAllText(Path.Combine(invoices, "svc-existing.txt"), "existing");
        File.WriteAllText(Path.Combine(contracts, "svc-contract.txt"), "contract");
        program.WriteSettings(new
        {
            BasePath = _portal.BasePath,
            WatchFolders = new object[]
            {
                new { Path = invoices, TargetId = PortalFixture.InvoiceImport },
                new { Path = contracts, TargetId = PortalFixture.Contracts, BackupFiles = true, BackupLocation = backup }
            }
        });

        program.StartService(_credentials);
        // Written after the banner, so this one must be noticed while the service is already
        // watching.
        File.WriteAllText(Path.Combine(invoices, "svc-dropped.txt"), "dropped");

        // Invoices has no backup, so its files are deleted after upload; Contracts has BackupFiles
        // on, so its file is to be moved to the backup folder.
        program.WaitUntil(() => _portal.ProcessLabelled("svc-dropped") != null && File.Exists(Path.Combine(backup, "svc-contract.txt")));
        Assert.Equal(PortalFixture.InvoiceImport, _portal.ProcessLabelled("svc-existing")!.Value.GetProperty("TargetID").GetString());
        Assert.Equal(PortalFixture.Contracts, _portal.ProcessLabelled("svc-contract")!.Value.GetProperty("TargetID").GetString());
        program.WaitUntil(() => Directory.GetFiles(invoices).Length == 0);
        Assert.Empty(Directory.GetFiles(contracts));
        // The service logs into one file in the logs folder beside the program, which the
        // constructor never copies from the build.
        var log = Assert.Single(Directory.GetFiles(Path.Combine(program.Dir, "logs")));
        // The service keeps the log open, hence the shared read, and the entry may lag behind the
        // upload.
        program.WaitUntil(() => ReadShared(log).Contains("svc-dropped.txt"));
    }

    [Fact]
    public void Service_KeepsUnpublishedFiles_MovesPermanentFailures_RetriesOldFailures()
    {
        using var program = new InstalledProgram();
        var drafts = Directory.CreateDirectory(Path.Combine(program.WorkDir, "drafts")).FullName;
        var unknown = Directory.CreateDirectory(Path.Combine(program.WorkDir, "unknown")).FullName;
        // Creating invoices/failed also creates invoices; Parent gives the watch folder itself.
        var invoices = Directory.CreateDirectory(Path.Combine(program.WorkDir, "invoices", "failed")).Parent!.FullName;
        File.WriteAllText(Path.Combine(drafts, "draft.txt"), "draft");
        File.WriteAllText(Path.Combine(unknown, "lost.txt"), "lost");
        // An old failure with its error file; the retried process is expected to be labelled with
        // the name before the _<date>_<time>_FAILED suffix.
        File.WriteAllText(Path.Combine(invoices, "failed", "svc-retried_20200101_000000_FAILED.txt"), "retried");
        File.WriteAllText(Path.Combine(invoices, "failed", "svc-retried_20200101_000000_FAILED.error.txt"), "Failed at: 2020-01-01 00:00:00\nError: timeout");
        program.WriteSettings(new
        {
            BasePath = _portal.BasePath,
            WatchFolders = new object[]
            {
                new { Path = drafts, TargetId = PortalFixture.Drafts },
                new { Path = unknown, TargetId = "no-such-workflow" },
                new { Path = invoices, TargetId = PortalFixture.InvoiceImport }
            }
        });

        program.StartService(_credentials);

        // Waits for all three outcomes together: the old failure retried, the failure folder of
        // the unknown target holding a file and its error file, and the unpublished notice
        // printed.
        program.WaitUntil(() => _portal.ProcessLabelled("svc-retried") != null && Directory.Exists(Path.Combine(unknown, "failed"))
            && Directory.GetFiles(Path.Combine(unknown, "failed")).Length == 2 && program.Output.Contains("Workflow not published"));
        // Sorted, "…_FAILED.error.txt" comes before "…_FAILED.txt", since ".e" sorts before ".t".
        var failed = Directory.GetFiles(Path.Combine(unknown, "failed")).Select(Path.GetFileName).Order().ToList();
        Assert.Matches(@"^lost_\d{8}_\d{6}_FAILED\.error\.txt$", failed[0]);
        Assert.Matches(@"^lost_\d{8}_\d{6}_FAILED\.txt$", failed[1]);
        Assert.Contains("No object found with ID: no-such-workflow", File.ReadAllText(Path.Combine(unknown, "failed", failed[0]!)));
        // The Drafts workflow is expected to be reported as not published; its file must then stay
        // in place, with no failed folder created.
        Assert.True(File.Exists(Path.Combine(drafts, "draft.txt")));
        Assert.False(Directory.Exists(Path.Combine(drafts, "failed")));
        program.WaitUntil(() => Directory.GetFiles(invoices).Length == 0);
        // Both the retried file and its error file must leave the failed folder.
        Assert.Empty(Directory.GetFiles(Path.Combine(invoices, "failed")));
    }

    [Fact]
    public void Service_WatchesFolderAddedToSettingsWhileRunning()
    {
        using var program = new InstalledProgram();
        var added = Path.Combine(program.WorkDir, "added");
        // The service starts with no folders to watch.
        program.WriteSettings(new { BasePath = _portal.BasePath, WatchFolders = Array.Empty<object>() });
        program.StartService(_credentials);

        // The added folder does not exist yet; writing the file below relies on the service having
        // created it by the time it prints that it is monitoring the folder.
        program.WriteSettings(new { BasePath = _portal.BasePath, WatchFolders = new[] { new { Path = added, TargetId = PortalFixture.InvoiceImport } } });
        program.WaitUntil(() => program.Output.Contains($"Monitoring: {added}"));
        File.WriteAllText(Path.Combine(added, "svc-added.txt"), "added");

        program.WaitUntil(() => _portal.ProcessLabelled("svc-added") != null && !File.Exists(Path.Combine(added, "svc-added.txt")));
    }

    [Fact]
    public void Service_SettingsEditedWhileFilesWait_UploadsEachFileOnce()
    {
        using var program = new InstalledProgram();
        var dropped = Directory.CreateDirectory(Path.Combine(program.WorkDir, "dropped")).FullName;
        var existing = Directory.CreateDirectory(Path.Combine(program.WorkDir, "existing")).FullName;
        File.WriteAllText(Path.Combine(existing, "svc-busy1.txt"), "busy");
        File.WriteAllText(Path.Combine(existing, "svc-busy2.txt"), "busy");
        // UploadDelayMs slows each upload, keeping the two existing files busy long enough for the
        // reload to happen while the dropped file waits.
        var settings = new
        {
            BasePath = _portal.BasePath,
            UploadDelayMs = 5000,
            WatchFolders = new[] { new { Path = dropped, TargetId = PortalFixture.InvoiceImport }, new { Path = existing, TargetId = PortalFixture.InvoiceImport } }
        };
        program.WriteSettings(settings);
        program.StartService(_credentials);

        // Both upload slots are taken, so the dropped file waits while the settings are reloaded.
        var waiting = Path.Combine(dropped, "svc-waiting.txt");
        File.WriteAllText(waiting, "waiting");
        program.WaitUntil(() => program.Output.Contains($"File detected: {waiting}"));
        // Writing identical settings still triggers a reload, which must not queue the waiting
        // file a second time.
        program.WriteSettings(settings);
        program.WaitUntil(() => program.Output.Contains("Watch folders reloaded successfully"));

        program.WaitUntil(() => program.Output.Contains($"Successfully processed: {waiting}"));
        // Exactly one start of processing and one stored process for the file show the reload
        // neither duplicated nor dropped it.
        Assert.Single(Regex.Matches(program.Output, Regex.Escape($"Starting processing: {waiting}")));
        // The portal writes compact JSON, so the label pair appears without spaces.
        Assert.Single(Directory.GetFiles(_portal.Processes), f => File.ReadAllText(f).Contains("\"Label\":\"svc-waiting\""));
    }

    private static string ReadShared(string path)
    {
        // FileShare.ReadWrite lets the log be read while the service still holds it open for
        // writing.
        using var reader = new StreamReader(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
        return reader.ReadToEnd();
    }
}
