/*
 * Watches configured folders and sends every file that appears in them to an HTTP server. Folder
 * watchers and a startup scan put each file on a shared queue, and one dispatcher loop takes files
 * off it, capped by a semaphore. Each file goes through three calls: look up its workflow, upload
 * the file, then create a process that points at the uploaded path. A file that works is deleted
 * or moved to backup. A permanent failure goes to a "failed" subfolder that is retried later, and
 * a file whose workflow is unpublished is held in memory and re-checked on a timer. Edits to
 * appsettings.json rebuild the watchers after a one-second debounce, and two helper commands list
 * the compatible workflows or rewrite the watch-folder configuration.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net.Http.Headers;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace FileUploader;

/// <summary>
/// Used by constructing it, which needs credentials and appsettings.json, and then either calling
/// ProcessFileAsync once for a single file or StartFolderMonitoringAsync to run until cancelled.
/// Dispose releases the watchers, the HTTP client and the semaphore.
/// </summary>
public class FileUploaderApp
{
    /// <summary>
    /// Built with reloadOnChange, and every method reads its settings when it runs, so most values
    /// follow edits to the file without a restart.
    /// </summary>
    private readonly IConfiguration _configuration;
    private readonly HttpClient _httpClient;
    private readonly ILogger<FileUploaderApp>? _logger;
    /// <summary>
    /// Watches only appsettings.json in the executable directory. Its Changed handler arms
    /// _configReloadTimer.
    /// </summary>
    private FileSystemWatcher? _configWatcher;
    /// <summary>
    /// Holds the live folder watchers. CreateFolderWatchersAsync fills it, and the two stop methods
    /// empty it.
    /// </summary>
    private readonly List<FileSystemWatcher> _watchers = new();
    /// <summary>
    /// Normalized full paths of the folders being watched, compared without regard to case.
    /// CreateFolderWatchersAsync refuses to add a second watcher for a path already in this set.
    /// </summary>
    private readonly HashSet<string> _activeWatchPaths = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// FIFO of files waiting to be uploaded. Watcher Created handlers, ProcessExistingFilesAsync
    /// and RetrySkippedFilesAsync add to it, and only the loop in StartFileProcessingService
    /// removes from it.
    /// </summary>
    private readonly ConcurrentQueue<(string FilePath, WatchFolder Folder)> _fileQueue = new();
    /// <summary>
    /// Files held back because their workflow was unpublished, keyed by full path with the folder
    /// and the time they were held. RetrySkippedFilesAsync drains it.
    /// </summary>
    private readonly ConcurrentDictionary<string, (WatchFolder Folder, DateTime SkippedAt)> _skippedFiles = new();
    /// <summary>
    /// Works as a concurrent set of paths currently being processed; the byte value is ignored.
    /// ProcessExistingFilesAsync checks it so a reload does not queue a file that is already
    /// uploading.
    /// </summary>
    private readonly ConcurrentDictionary<string, byte> _filesInProgress = new();
    /// <summary>
    /// Caps how many ProcessFileWithRetryAsync runs happen at once. Each dispatched task takes one
    /// slot and gives it back in its finally block.
    /// </summary>
    private SemaphoreSlim? _uploadSemaphore;
    /// <summary>
    /// Volatile so the timer thread's write is seen by the next reload. While it is set, a reload
    /// request returns at once.
    /// </summary>
    private volatile bool _isReloadingConfiguration = false;
    /// <summary>
    /// One-shot debounce timer. It is recreated on each config change event, so only the last event
    /// in a burst leads to a reload.
    /// </summary>
    private Timer? _configReloadTimer;

    /// <summary>
    /// Sets up configuration, the HTTP client, Basic authentication and the upload semaphore.
    /// GetCredentials throws when no credentials are found, so a missing login makes construction
    /// fail.
    /// </summary>
    public FileUploaderApp(ILogger<FileUploaderApp>? logger = null)
    {
        _logger = logger;
        
        // Build configuration from appsettings.json in the executable directory
        var executableDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? Directory.GetCurrentDirectory();
        // optional: false makes Build throw if appsettings.json is absent. reloadOnChange keeps
        // _configuration current for later reads.
        var builder = new ConfigurationBuilder()
            .SetBasePath(executableDirectory)
            .AddJsonFile("appsettings.json", optional: false, reloadOnChange: true);
        
        _configuration = builder.Build();

        // Get HTTP timeout from configuration (default 2 minutes)
        var httpTimeoutMinutes = _configuration.GetValue<int>("AppSettings:HttpTimeoutMinutes", 2);
        
        _httpClient = new HttpClient();
        _httpClient.Timeout = TimeSpan.FromMinutes(httpTimeoutMinutes);
        _httpClient.DefaultRequestHeaders.Add("User-Agent", "FileUploader/1.0");
        _httpClient.DefaultRequestHeaders.Add("Accept", "application/json");

        // Set up authentication
        var (username, password) = GetCredentials();
        if (!string.IsNullOrEmpty(username) && !string.IsNullOrEmpty(password))
        {
            // Basic authentication encodes "username:password" as UTF-8 and then Base64. For
            // example, "a:b" becomes "YTpi".
            var credentials = Convert.ToBase64String(Encoding.UTF8.GetBytes($"{username}:{password}"));
            _httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", credentials);
        }

        // Initialize semaphore for concurrent operations
        var maxConcurrent = _configuration.GetValue<int>("AppSettings:MaxConcurrentUploads", 2);
        // The initial count equals the maximum, so all slots are free at start. With
        // MaxConcurrentUploads of 4, four files upload in parallel.
        _uploadSemaphore = new SemaphoreSlim(maxConcurrent, maxConcurrent);
    }

    /// <summary>
    /// Runs the three server calls for one file in sequence and lets any exception go to the
    /// caller. ProcessFileWithRetryAsync sorts those exceptions into retry, hold or fail. The
    /// targetId argument overrides AppSettings:TargetId. The local file is not touched here;
    /// removing it is left to HandleProcessedFileAsync.
    /// </summary>
    public async Task ProcessFileAsync(string filePath, string? targetId = null)
    {
        // Get configuration
        var basePath = _configuration["AppSettings:BasePath"];
        
        // Only null falls back to the configured value. An empty string passed in stays empty and
        // fails the check below.
        targetId = targetId ?? _configuration["AppSettings:TargetId"];

        if (string.IsNullOrEmpty(basePath) || string.IsNullOrEmpty(targetId))
        {
            throw new InvalidOperationException("BasePath and TargetId must be configured in appsettings.json");
        }

        // Debug output
        Console.WriteLine($"Configured Base Path: {basePath}");
        Console.WriteLine($"Processing file: {filePath}");
        Console.WriteLine($"Target ID: {targetId}");

        // Step 1: Find the node key and workflow info
        var (nodeKey, workflowName, portalId, workflowProperties) = await FindNodeKeyAndInfoAsync(basePath, targetId);
        Console.WriteLine($"Found node key: {nodeKey}");
        Console.WriteLine($"Workflow name: {workflowName}");
        Console.WriteLine($"Portal ID: {portalId}");

        // Step 2: Upload the file
        var serverFilePath = await UploadFileAsync(basePath, filePath, nodeKey, workflowName);
        
        // Step 3: Create process (file stays in watch folder)
        await CreateProcessAsync(basePath, portalId, targetId, workflowName, nodeKey, serverFilePath, filePath, workflowProperties);

        // Note: No cleanup of original file - watch folders manage their own file lifecycle
        Console.WriteLine("File processing completed. Original file preserved.");
    }

    /// <summary>
    /// Fetches the full workflow list and finds the entry whose string ID equals targetId. It
    /// requires Nodes, Name, PortalID and Published, and rejects unpublished workflows. It returns
    /// the key of the first node whose AssemblyID equals the fixed value below, together with the
    /// workflow's name, portal ID and Properties. RetrySkippedFilesAsync also calls it just to test
    /// whether a workflow is now published.
    /// </summary>
    private async Task<(string nodeKey, string workflowName, int portalId, JsonElement workflowProperties)> FindNodeKeyAndInfoAsync(string basePath, string targetId)
    {
        var workflowsUrl = basePath.TrimEnd('/') + "/portals/workflows/TalsaLix";
        Console.WriteLine($"Requesting: {workflowsUrl}");

        var response = await _httpClient.GetAsync(workflowsUrl);
        // A non-success status throws HttpRequestException, which IsTransientError counts as
        // transient, so lookup failures are retried with backoff.
        response.EnsureSuccessStatusCode();

        var responseBody = await response.Content.ReadAsStringAsync();
        // The response must be a top-level JSON array. Any other shape makes Deserialize throw
        // JsonException, which is treated as permanent.
        var jsonArray = JsonSerializer.Deserialize<JsonElement[]>(responseBody);

        // Find the object with matching ID
        var targetObject = jsonArray?.FirstOrDefault(obj => 
            obj.TryGetProperty("ID", out var id) && id.GetString() == targetId);

        // Covers the null array, a missing ID and a matching entry that is not a JSON object.
        if (targetObject?.ValueKind != JsonValueKind.Object)
        {
            throw new InvalidOperationException($"No object found with ID: {targetId}");
        }

        // Get the nodes
        if (!targetObject.Value.TryGetProperty("Nodes", out var nodes))
        {
            throw new InvalidOperationException("No 'Nodes' property found in target object");
        }

        // Get the workflow name (Name at top level)
        if (!targetObject.Value.TryGetProperty("Name", out var nameElement))
        {
            throw new InvalidOperationException("No 'Name' property found in target object");
        }

        // Get the PortalID
        if (!targetObject.Value.TryGetProperty("PortalID", out var portalIdElement))
        {
            throw new InvalidOperationException("No 'PortalID' property found in target object");
        }

        // Get the Published status
        if (!targetObject.Value.TryGetProperty("Published", out var publishedElement))
        {
            throw new InvalidOperationException("No 'Published' property found in target object");
        }

        // Check if workflow is published
        if (!publishedElement.GetBoolean())
        {
            // This exception type is what ProcessFileWithRetryAsync catches to hold the file
            // instead of counting a failed attempt.
            throw new WorkflowNotPublishedException($"Workflow with ID {targetId} is not published");
        }

        var workflowName = nameElement.GetString() ?? string.Empty;
        // GetInt32 throws if PortalID is not an integer that fits in 32 bits.
        var portalId = portalIdElement.GetInt32();

        // Get Properties from the target object
        var workflowProperties = targetObject.Value.TryGetProperty("Properties", out var properties) 
            ? properties 
            : JsonSerializer.Deserialize<JsonElement>("[]");

        // Find the node with our specific AssemblyID
        foreach (var node in nodes.EnumerateObject())
        {
            var nodeValue = node.Value;
            if (nodeValue.TryGetProperty("AssemblyID", out var assemblyId) &&
                assemblyId.GetString() == "6a3408d4-ad9e-4d05-83a7-a9c444f2ad71")
            {
                return (node.Name, workflowName, portalId, workflowProperties);
            }
        }

        // Reached when the workflow is published but none of its nodes carries the required
        // AssemblyID.
        throw new InvalidOperationException("No node found with AssemblyID: 6a3408d4-ad9e-4d05-83a7-a9c444f2ad71");
    }

    /// <summary>
    /// Posts the file as a multipart form with one part named "file", carrying the local file name.
    /// It returns the first string of the JSON array the server sends back, which is the
    /// server-side path used when creating the process.
    /// </summary>
    private async Task<string> UploadFileAsync(string basePath, string filePath, string nodeKey, string workflowName)
    {
        var uploadUrl = basePath.TrimEnd('/') + "/files";
        Console.WriteLine($"Uploading file to: {uploadUrl}");

        // The using declarations dispose the form, content and stream when the method ends, which
        // releases the local file before HandleProcessedFileAsync moves or deletes it.
        using var form = new MultipartFormDataContent();
        using var fileStream = File.OpenRead(filePath);
        using var fileContent = new StreamContent(fileStream);
        
        fileContent.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
        form.Add(fileContent, "file", Path.GetFileName(filePath));

        var response = await _httpClient.PostAsync(uploadUrl, form);
        // A non-success status throws HttpRequestException, which counts as transient for retries.
        response.EnsureSuccessStatusCode();

        var responseBody = await response.Content.ReadAsStringAsync();
        var jsonArray = JsonSerializer.Deserialize<string[]>(responseBody);
        
        // A body of JSON null gives a null array and lands on the throw. A non-string element
        // makes Deserialize throw instead.
        var serverFilePath = jsonArray?[0] ?? throw new InvalidOperationException("No file path returned from upload");
        
        Console.WriteLine($"Upload response: {Path.GetFileName(serverFilePath)}");
        
        return serverFilePath;
    }

    /// <summary>
    /// Startup order matters: the config watcher first, then the folder watchers, which also queue
    /// files already present, then the three background loops. It then waits on the token. In
    /// interactive mode a cancellation is caught and StopAllWatchers runs. Outside interactive mode
    /// the cancellation exception is not caught here and passes to the caller.
    /// </summary>
    public async Task StartFolderMonitoringAsync(CancellationToken cancellationToken = default)
    {
        var basePath = _configuration["AppSettings:BasePath"];
        Console.WriteLine("FileUploader Service Starting");
        Console.WriteLine("==============================");
        Console.WriteLine($"Configured Base Path: {basePath ?? "(not configured)"}");
        Console.WriteLine("To change the base path, use: --base-path <url>");
        Console.WriteLine();

        // Start the configuration file watcher first
        StartConfigWatcher();

        // Create watchers based on current configuration
        await CreateFolderWatchersAsync();

        // Start background services
        StartFailedFileRetryService(cancellationToken);
        // The only consumer of _fileQueue. The other two services only feed it, or move files back
        // into watch folders.
        StartFileProcessingService(cancellationToken);
        // The first check of held files runs at once, then every UnpublishedWorkflowRetryMinutes.
        StartUnpublishedWorkflowRetryService(cancellationToken);

        Console.WriteLine("Press Ctrl+C to quit...");
        
        // Wait indefinitely - this keeps the method from returning
        if (Environment.UserInteractive)
        {
            try
            {
                await Task.Delay(Timeout.Infinite, cancellationToken);
            }
            catch (OperationCanceledException)
            {
                // Expected when cancellation is requested
            }
        }
        else
        {
            // When running as a service, just wait indefinitely
            await Task.Delay(Timeout.Infinite, cancellationToken);
        }

        // Clean up
        StopAllWatchers();
    }

    /// <summary>
    /// Called only from the debounce timer. It disposes every folder watcher, pauses 500 ms, then
    /// builds watchers from the current WatchFolders section. _fileQueue, _filesInProgress and
    /// _skippedFiles survive the reload, so queued and held work carries on with the WatchFolder
    /// values captured before it.
    /// </summary>
    private async Task ReloadConfigurationAsync()
    {
        // The flag is checked and set without a lock, so it only turns away a reload that starts
        // while another is already running.
        if (_isReloadingConfiguration)
        {
            var skipTime = DateTime.Now;
            Console.WriteLine($"[{skipTime:yyyy-MM-dd HH:mm:ss.fff}] Configuration reload already in progress, skipping...");
            return;
        }

        _isReloadingConfiguration = true;
        var startTime = DateTime.Now;
        
        try
        {
            Console.WriteLine($"[{startTime:yyyy-MM-dd HH:mm:ss.fff}] Starting configuration reload...");
            
            // Stop existing watchers and wait for them to be completely disposed
            var cleanupStartTime = DateTime.Now;
            Console.WriteLine($"[{cleanupStartTime:yyyy-MM-dd HH:mm:ss.fff}] Starting watcher cleanup...");
            // Disposes watchers one by one, turning events off first, and removes only their paths
            // from _activeWatchPaths.
            await StopFolderWatchersRobustly();
            var cleanupEndTime = DateTime.Now;
            Console.WriteLine($"[{cleanupEndTime:yyyy-MM-dd HH:mm:ss.fff}] Cleanup completed, waiting 500ms before creating new watchers...");
            
            // Wait a bit more to ensure all file handles are released
            await Task.Delay(500);
            
            // Create new watchers based on updated configuration
            var createStartTime = DateTime.Now;
            Console.WriteLine($"[{createStartTime:yyyy-MM-dd HH:mm:ss.fff}] Creating new watchers...");
            // Existing files are queued again here, except those still queued or being processed
            // from before the reload.
            await CreateFolderWatchersAsync();
            
            var endTime = DateTime.Now;
            var totalDuration = endTime - startTime;
            Console.WriteLine($"[{endTime:yyyy-MM-dd HH:mm:ss.fff}] Watch folders reloaded successfully. Total time: {totalDuration.TotalMilliseconds}ms");
        }
        catch (Exception ex)
        {
            var endTime = DateTime.Now;
            var totalDuration = endTime - startTime;
            Console.WriteLine($"[{endTime:yyyy-MM-dd HH:mm:ss.fff}] Failed to reload configuration after {totalDuration.TotalMilliseconds}ms: {ex.Message}");
            _logger?.LogError(ex, "Failed to reload configuration during hot-reload after {Duration}ms", totalDuration.TotalMilliseconds);
        }
        finally
        {
            // Cleared in finally so a failed reload does not block every later one.
            _isReloadingConfiguration = false;
        }
    }

    /// <summary>
    /// Watches appsettings.json for LastWrite changes. A save can raise several Changed events, and
    /// each one replaces the timer, so the reload runs once about one second after the last event.
    /// For example, events at 0, 200 and 400 ms lead to one reload near 1400 ms.
    /// </summary>
    private void StartConfigWatcher()
    {
        var executableDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? Directory.GetCurrentDirectory();
        var configPath = Path.Combine(executableDirectory, "appsettings.json");
        var configDirectory = Path.GetDirectoryName(configPath);
        
        _configWatcher = new FileSystemWatcher(configDirectory!, "appsettings.json")
        {
            NotifyFilter = NotifyFilters.LastWrite,
            EnableRaisingEvents = true
        };
        
        _configWatcher.Changed += async (sender, e) =>
        {
            var eventTime = DateTime.Now;
            Console.WriteLine($"[{eventTime:yyyy-MM-dd HH:mm:ss.fff}] Configuration file change event detected, scheduling reload...");
            
            // Cancel any existing reload timer and start a new one
            _configReloadTimer?.Dispose();
            // Due after 1000 ms with an infinite period, so it fires only once. The async lambda
            // runs on a thread-pool thread.
            _configReloadTimer = new Timer(async _ => await ReloadConfigurationAsync(), null, TimeSpan.FromMilliseconds(1000), Timeout.InfiniteTimeSpan);
        };
    }

    /// <summary>
    /// Reads WatchFolders, drops entries with an empty path, and keeps the first entry for each
    /// full path, compared without regard to case. For each kept folder it creates the directory if
    /// needed, queues files already there, and starts a watcher whose Created events queue new
    /// files. A path already in _activeWatchPaths throws and stops processing the remaining
    /// folders.
    /// </summary>
    private async Task CreateFolderWatchersAsync()
    {
        var rawFolders = _configuration.GetSection("AppSettings:WatchFolders").Get<List<WatchFolder>>();
        // Get returns null when the section is missing. A missing section and an empty list both
        // leave no watchers.
        if (rawFolders == null || !rawFolders.Any())
        {
            Console.WriteLine("No watch folders configured");
            return;
        }

        // Validate and deduplicate watch folders
        var uniqueFolders = new Dictionary<string, WatchFolder>(StringComparer.OrdinalIgnoreCase);
        var duplicateCount = 0;
        var emptyPathCount = 0;
        
        foreach (var folder in rawFolders)
        {
            if (string.IsNullOrWhiteSpace(folder.Path))
            {
                Console.WriteLine($"Skipping watch folder with empty path (TargetId: {folder.TargetId})");
                emptyPathCount++;
                continue;
            }
            
            // GetFullPath resolves relative paths against the current directory, so "C:\Watch\A"
            // and "c:\WATCH\a" become one key in the case-insensitive dictionary.
            var normalizedPath = Path.GetFullPath(folder.Path);
            
            // The first entry for a path wins. Later duplicates are logged and never watched.
            if (uniqueFolders.ContainsKey(normalizedPath))
            {
                var existingFolder = uniqueFolders[normalizedPath];
                Console.WriteLine($"ERROR: Duplicate watch folder path detected: '{folder.Path}'");
                Console.WriteLine($"  First occurrence: TargetId={existingFolder.TargetId}, Name={existingFolder.Name}");
                Console.WriteLine($"  Duplicate occurrence: TargetId={folder.TargetId}, Name={folder.Name}");
                Console.WriteLine($"  SKIPPING duplicate to prevent multiple watchers on same folder.");
                
                _logger?.LogError("Duplicate watch folder path '{Path}' detected. First: {FirstTargetId}, Duplicate: {DuplicateTargetId}. Skipping duplicate.",
                    normalizedPath, existingFolder.TargetId, folder.TargetId);
                    
                duplicateCount++;
            }
            else
            {
                uniqueFolders[normalizedPath] = folder;
            }
        }
        
        var validatedFolders = uniqueFolders.Values.ToList();
        var folderValidationTime = DateTime.Now;
        // The skipped count adds duplicates and empty paths together. For example, two duplicates
        // and one blank entry report 3.
        Console.WriteLine($"[{folderValidationTime:yyyy-MM-dd HH:mm:ss.fff}] Validated {validatedFolders.Count} unique watch folders (skipped {duplicateCount + emptyPathCount} duplicates)");

        foreach (var folder in validatedFolders)
        {
            // Ensure the watch folder exists
            if (!Directory.Exists(folder.Path))
            {
                Console.WriteLine($"Creating watch folder: {folder.Path}");
                try
                {
                    Directory.CreateDirectory(folder.Path);
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"Failed to create watch folder {folder.Path}: {ex.Message}");
                    // A folder that cannot be created gets no scan and no watcher, and the loop
                    // moves on to the next folder.
                    continue;
                }
            }

            // Process any existing files in the watch folder
            await ProcessExistingFilesAsync(folder);

            var normalizedPath = Path.GetFullPath(folder.Path);
            
            // Final safety check before creating watcher
            if (_activeWatchPaths.Contains(normalizedPath))
            {
                var errorTime = DateTime.Now;
                Console.WriteLine($"[{errorTime:yyyy-MM-dd HH:mm:ss.fff}] CRITICAL ERROR: Attempted to create duplicate watcher for path: {normalizedPath}");
                Console.WriteLine($"[{errorTime:yyyy-MM-dd HH:mm:ss.fff}] Current active watch paths: {string.Join(", ", _activeWatchPaths)}");
                _logger?.LogError("CRITICAL: Attempted to create duplicate watcher for path: {Path}. Active paths: {ActivePaths}", 
                    normalizedPath, string.Join(", ", _activeWatchPaths));
                throw new InvalidOperationException($"Duplicate watcher attempted for path: {normalizedPath}");
            }
            
            // IncludeSubdirectories keeps its default of false, so files in the "failed" subfolder
            // do not raise Created events here.
            var watcher = new FileSystemWatcher(folder.Path)
            {
                NotifyFilter = NotifyFilters.FileName | NotifyFilters.LastWrite | NotifyFilters.CreationTime,
                Filter = "*.*",
                EnableRaisingEvents = true
            };
            
            // Recorded as soon as the watcher exists so a later build for the same path is
            // refused.
            _activeWatchPaths.Add(normalizedPath);

            // Each event runs its own async handler, which may wait up to 30 seconds for the
            // writer to finish. The lambda captures this iteration's folder, so the file is queued
            // with its own TargetId and backup settings.
            watcher.Created += async (sender, e) =>
            {
                Console.WriteLine($"File detected: {e.FullPath}");
                _logger?.LogInformation("File detected: {FilePath}", e.FullPath);

                // The file is queued only after an exclusive open succeeds, which means the copy
                // into the folder has finished. The lock is released again before queuing.
                if (await WaitForFileLockAsync(e.FullPath))
                {
                    // Queue the file for sequential processing
                    _fileQueue.Enqueue((e.FullPath, folder));
                    _logger?.LogInformation("Queued file for processing: {FilePath}", e.FullPath);
                }
                else
                {
                    Console.WriteLine($"Could not get exclusive lock on: {e.FullPath}");
                    _logger?.LogWarning("Could not get exclusive lock on file: {FilePath}", e.FullPath);
                }
            };

            _watchers.Add(watcher);
            var timestamp = DateTime.Now;
            Console.WriteLine($"[{timestamp:yyyy-MM-dd HH:mm:ss.fff}] Monitoring: {folder.Path} (Target: {folder.TargetId})");
            _logger?.LogInformation("Started monitoring folder: {FolderPath} (TargetId: {TargetId}) at {Timestamp}", folder.Path, folder.TargetId, timestamp);
        }
    }

    /// <summary>
    /// Synchronous teardown used at shutdown. It clears every active path, unlike the reload path,
    /// which removes only the paths it collected.
    /// </summary>
    private void StopFolderWatchers()
    {
        foreach (var watcher in _watchers)
        {
            watcher.Dispose();
        }
        _watchers.Clear();
        _activeWatchPaths.Clear();
    }
    
    /// <summary>
    /// Teardown used during reload. It snapshots the watchers and records their normalized paths
    /// while the watchers are still alive, then empties _watchers. It then turns off events, waits
    /// 50 ms and disposes each watcher in turn, so three watchers take at least 150 ms. Dispose
    /// errors are collected and logged rather than thrown.
    /// </summary>
    private async Task StopFolderWatchersRobustly()
    {
        // ToList copies the list so _watchers can be cleared while the copy is still being walked.
        var watchersToDispose = _watchers.ToList();
        var pathsToRemove = new List<string>();
        
        // Collect paths before disposing
        foreach (var watcher in watchersToDispose)
        {
            try
            {
                if (!string.IsNullOrEmpty(watcher.Path))
                {
                    // GetFullPath gives the same normalized form CreateFolderWatchersAsync used
                    // when it added the path, so Remove finds it.
                    pathsToRemove.Add(Path.GetFullPath(watcher.Path));
                }
            }
            catch (Exception ex)
            {
                // Path might not be accessible if watcher is already disposed
                _logger?.LogWarning(ex, "Error getting path from watcher during cleanup");
            }
        }
        
        // Clear collections immediately to avoid new events
        _watchers.Clear();
        
        var stopStartTime = DateTime.Now;
        Console.WriteLine($"[{stopStartTime:yyyy-MM-dd HH:mm:ss.fff}] Stopping {watchersToDispose.Count} folder watchers...");
        _logger?.LogInformation("Stopping {WatcherCount} folder watchers for hot-reload at {Timestamp}", watchersToDispose.Count, stopStartTime);
        
        // Dispose watchers one by one with small delays
        var disposeErrors = new List<Exception>();
        for (int i = 0; i < watchersToDispose.Count; i++)
        {
            var watcher = watchersToDispose[i];
            var disposeStartTime = DateTime.Now;
            try
            {
                Console.WriteLine($"[{disposeStartTime:yyyy-MM-dd HH:mm:ss.fff}] Disposing watcher {i + 1}/{watchersToDispose.Count} for path: {watcher.Path ?? "unknown"}");
                
                // Disable events first to stop any pending file processing
                watcher.EnableRaisingEvents = false;
                
                // Small delay to ensure no new events are being processed
                await Task.Delay(50);
                
                watcher.Dispose();
                
                var disposeEndTime = DateTime.Now;
                var disposeDuration = disposeEndTime - disposeStartTime;
                Console.WriteLine($"[{disposeEndTime:yyyy-MM-dd HH:mm:ss.fff}] Disposed watcher {i + 1}/{watchersToDispose.Count} successfully in {disposeDuration.TotalMilliseconds}ms");
            }
            catch (Exception ex)
            {
                disposeErrors.Add(ex);
                var errorTime = DateTime.Now;
                var errorDuration = errorTime - disposeStartTime;
                Console.WriteLine($"[{errorTime:yyyy-MM-dd HH:mm:ss.fff}] Error disposing watcher {i + 1}/{watchersToDispose.Count} after {errorDuration.TotalMilliseconds}ms: {ex.Message}");
                _logger?.LogWarning(ex, "Error disposing file system watcher {Index} during hot-reload after {Duration}ms", i + 1, errorDuration.TotalMilliseconds);
            }
        }
        
        if (disposeErrors.Any())
        {
            var errorTime = DateTime.Now;
            Console.WriteLine($"[{errorTime:yyyy-MM-dd HH:mm:ss.fff}] Warning: {disposeErrors.Count} errors occurred while disposing watchers");
            _logger?.LogWarning("{ErrorCount} errors occurred while disposing watchers during hot-reload at {Timestamp}", disposeErrors.Count, errorTime);
        }
        
        // Remove paths from active set after disposal
        var pathRemovalTime = DateTime.Now;
        Console.WriteLine($"[{pathRemovalTime:yyyy-MM-dd HH:mm:ss.fff}] Clearing active watch paths: {string.Join(", ", pathsToRemove)}");
        // A watcher whose path could not be read leaves its entry in _activeWatchPaths.
        foreach (var path in pathsToRemove)
        {
            _activeWatchPaths.Remove(path);
        }
        
        var stopEndTime = DateTime.Now;
        var totalStopDuration = stopEndTime - stopStartTime;
        Console.WriteLine($"[{stopEndTime:yyyy-MM-dd HH:mm:ss.fff}] Folder watcher cleanup completed. Cleared {pathsToRemove.Count} active watch paths in {totalStopDuration.TotalMilliseconds}ms.");
        _logger?.LogInformation("Folder watcher cleanup completed. Cleared {PathCount} active watch paths in {Duration}ms at {Timestamp}.", pathsToRemove.Count, totalStopDuration.TotalMilliseconds, stopEndTime);
    }

    /// <summary>
    /// Releases the folder watchers, the config watcher and any pending reload timer, and nulls the
    /// last two so repeat calls do nothing for them.
    /// </summary>
    private void StopAllWatchers()
    {
        StopFolderWatchers();
        
        if (_configWatcher != null)
        {
            _configWatcher.Dispose();
            _configWatcher = null;
        }
        
        if (_configReloadTimer != null)
        {
            _configReloadTimer.Dispose();
            _configReloadTimer = null;
        }
    }

    /// <summary>
    /// Queues the files already sitting at the top level of a watch folder; subfolders such as
    /// "failed" are not scanned. Files already queued or in progress are skipped, which keeps a
    /// reload from adding a second copy of work that is underway. Each remaining file must pass the
    /// exclusive-lock wait before it is queued.
    /// </summary>
    private async Task ProcessExistingFilesAsync(WatchFolder folder)
    {
        var existingFiles = Directory.GetFiles(folder.Path);
        
        if (existingFiles.Length == 0)
        {
            Console.WriteLine($"No existing files in: {folder.Path}");
            return;
        }

        Console.WriteLine($"Processing {existingFiles.Length} existing files in: {folder.Path}");

        foreach (var filePath in existingFiles)
        {
            // Any walks a snapshot of the ConcurrentQueue. The comparison is ordinal and
            // case-sensitive, matching the full paths GetFiles and the watcher produce for the
            // same folder string.
            if (_fileQueue.Any(item => item.FilePath == filePath) || _filesInProgress.ContainsKey(filePath))
            {
                continue;
            }

            if (await WaitForFileLockAsync(filePath))
            {
                Console.WriteLine($"Queuing existing file: {filePath}");
                _fileQueue.Enqueue((filePath, folder));
                _logger?.LogInformation("Queued existing file for processing: {FilePath}", filePath);
            }
            else
            {
                Console.WriteLine($"Could not get exclusive lock on existing file: {filePath}");
            }
        }
        
        Console.WriteLine($"Finished processing existing files in: {folder.Path}");
    }

    /// <summary>
    /// Tries to open the file for exclusive read-write every 500 ms and returns true on the first
    /// success. The stream is disposed straight away, so the lock is not held afterwards.
    /// FileNotFoundException and DirectoryNotFoundException derive from IOException, so a file that
    /// has vanished is retried until time runs out and then gives false. A read-only file keeps
    /// raising UnauthorizedAccessException and ends the same way.
    /// </summary>
    private async Task<bool> WaitForFileLockAsync(string filePath, int maxWaitSeconds = 30)
    {
        var attempts = 0;
        // Two tries per second: the default 30 seconds gives 60 tries, so about 30 seconds of
        // delay before giving up.
        var maxAttempts = maxWaitSeconds * 2; // Check every 500ms

        while (attempts < maxAttempts)
        {
            try
            {
                // Try to open the file with exclusive access
                using var stream = File.Open(filePath, FileMode.Open, FileAccess.ReadWrite, FileShare.None);
                return true; // Got exclusive access
            }
            catch (IOException)
            {
                // File is still being written or locked
                attempts++;
                await Task.Delay(500);
            }
            catch (UnauthorizedAccessException)
            {
                // Also should be retried for permission issues
                attempts++;
                await Task.Delay(500);
            }
        }

        return false; // Couldn't get exclusive access
    }

    /// <summary>
    /// Reads the retry settings on every call, so reloaded values apply to files processed after
    /// the reload. A success clears any hold entry and deletes or backs up the file. An unpublished
    /// workflow holds the file without using up an attempt. Other errors either wait with backoff
    /// and try again, or move the file to the failed folder. With MaxRetryAttempts at 0 or below
    /// the loop never runs and the file is left in place.
    /// </summary>
    private async Task ProcessFileWithRetryAsync(string filePath, WatchFolder folder)
    {
        var maxRetries = _configuration.GetValue<int>("AppSettings:MaxRetryAttempts", 3);
        var retryDelay = _configuration.GetValue<int>("AppSettings:RetryDelaySeconds", 30);
        var verboseLogging = _configuration.GetValue<bool>("AppSettings:VerboseLogging");
        
        for (var attempt = 1; attempt <= maxRetries; attempt++)
        {
            try
            {
                await ProcessFileAsync(filePath, folder.TargetId);
                Console.WriteLine($"Successfully processed: {filePath}");
                _logger?.LogInformation("Successfully processed file: {FilePath} (attempt {Attempt})", filePath, attempt);
                
                // Remove from skipped files if it was there
                _skippedFiles.TryRemove(filePath, out _);
                await HandleProcessedFileAsync(filePath, folder);
                return;
            }
            catch (WorkflowNotPublishedException)
            {
                Console.WriteLine($"Workflow not published for {filePath}, skipping for now. Will retry when workflow becomes published.");
                _logger?.LogInformation("Workflow not published for file {FilePath}, skipping. Will retry later.", filePath);
                
                // Store the file to be retried when workflow becomes published
                _skippedFiles.TryAdd(filePath, (folder, DateTime.Now));
                return; // Don't retry this attempt
            }
            catch (Exception ex)
            {
                var isTransientError = IsTransientError(ex);
                // The last attempt moves the file to the failed folder whether the error is
                // transient or not.
                var isFinalAttempt = attempt == maxRetries;
                
                if (verboseLogging)
                {
                    Console.WriteLine($"Attempt {attempt}/{maxRetries} failed for {filePath}: {ex}");
                    _logger?.LogError(ex, "Processing attempt {Attempt}/{MaxAttempts} failed for file: {FilePath}", attempt, maxRetries, filePath);
                }
                else
                {
                    Console.WriteLine($"Attempt {attempt}/{maxRetries} failed for {filePath}: {ex.Message}");
                    _logger?.LogWarning("Processing attempt {Attempt}/{MaxAttempts} failed for file {FilePath}: {ErrorMessage}", attempt, maxRetries, filePath, ex.Message);
                }

                if (isFinalAttempt)
                {
                    await MoveToFailedFolderAsync(filePath, folder, ex.Message);
                    return;
                }

                if (isTransientError && attempt < maxRetries)
                {
                    // The wait doubles each time: with RetryDelaySeconds 30 it is 30 s after
                    // attempt 1 and 60 s after attempt 2. With the default three attempts the
                    // third runs about 90 s after the first failure.
                    var delay = TimeSpan.FromSeconds(retryDelay * Math.Pow(2, attempt - 1)); // Exponential backoff
                    Console.WriteLine($"Retrying in {delay.TotalSeconds} seconds...");
                    _logger?.LogInformation("Retrying file {FilePath} in {DelaySeconds} seconds", filePath, delay.TotalSeconds);
                    await Task.Delay(delay);
                }
                else if (!isTransientError)
                {
                    Console.WriteLine($"Permanent error, moving to failed folder: {ex.Message}");
                    _logger?.LogError("Permanent error for file {FilePath}, moving to failed folder: {ErrorMessage}", filePath, ex.Message);
                    await MoveToFailedFolderAsync(filePath, folder, ex.Message);
                    return;
                }
            }
        }
    }

    /// <summary>
    /// Treats as retryable only network and timeout failures: HttpRequestException, which covers
    /// upload and lookup status errors; TaskCanceledException, which covers HttpClient timeouts;
    /// TimeoutException; socket errors; and IOExceptions whose message mentions the transport
    /// connection. Everything else is permanent. That includes the InvalidOperationException
    /// CreateProcessAsync throws on a failed status, and JsonException from bad responses.
    /// </summary>
    private static bool IsTransientError(Exception ex)
    {
        return ex is HttpRequestException ||
               ex is TaskCanceledException ||
               ex is TimeoutException ||
               ex is System.Net.Sockets.SocketException ||
               (ex is IOException ioEx && ioEx.Message.Contains("transport connection"));
    }

    /// <summary>
    /// Moves the file into a "failed" subfolder of its watch folder under a time-stamped name, and
    /// writes an error log next to it. For example, "scan.pdf" becomes
    /// "scan_&lt;yyyyMMdd_HHmmss&gt;_FAILED.pdf" with
    /// "scan_&lt;yyyyMMdd_HHmmss&gt;_FAILED.error.txt" beside it. If the move or the write throws,
    /// the error is only logged and the file may stay in the watch folder.
    /// </summary>
    private async Task MoveToFailedFolderAsync(string filePath, WatchFolder folder, string errorMessage)
    {
        try
        {
            // Create the 'failed' folder within the watch folder
            var failedFolderPath = Path.Combine(folder.Path, "failed");
            if (!Directory.Exists(failedFolderPath))
            {
                Directory.CreateDirectory(failedFolderPath);
            }

            // Create a timestamped filename to avoid conflicts
            var originalFileName = Path.GetFileName(filePath);
            // The stamp has one-second resolution, so two failures of the same name within one
            // second give the same target name, and File.Move throws into the catch below.
            var timestamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");
            var fileNameWithoutExt = Path.GetFileNameWithoutExtension(originalFileName);
            var extension = Path.GetExtension(originalFileName);
            var failedFileName = $"{fileNameWithoutExt}_{timestamp}_FAILED{extension}";
            var failedFilePath = Path.Combine(failedFolderPath, failedFileName);

            // Move the file
            File.Move(filePath, failedFilePath);

            // Create an error log file alongside the failed file
            var errorLogPath = Path.ChangeExtension(failedFilePath, ".error.txt");
            // The first line must start with "Failed at:" so ExtractFailedTime can read the
            // failure time back.
            await File.WriteAllTextAsync(errorLogPath, 
                $"Failed at: {DateTime.Now:yyyy-MM-dd HH:mm:ss}\n" +
                $"Error: {errorMessage}");

            Console.WriteLine($"Moved failed file to: {failedFilePath}");
            _logger?.LogWarning("Moved failed file to: {FailedPath} - Error: {ErrorMessage}", 
                failedFilePath, errorMessage);
        }
        catch (Exception ex)
        {
            Console.WriteLine($"Failed to move file to failed folder: {ex.Message}");
            _logger?.LogError(ex, "Failed to move file {FilePath} to failed folder", filePath);
        }
    }

    /// <summary>
    /// Background loop that checks held files right away and then every
    /// UnpublishedWorkflowRetryMinutes, 15 by default. The interval is read once when the loop
    /// starts. An unexpected error waits one minute before the next pass. Cancellation ends the
    /// loop.
    /// </summary>
    private void StartUnpublishedWorkflowRetryService(CancellationToken cancellationToken)
    {
        _ = Task.Run(async () =>
        {
            var retryInterval = TimeSpan.FromMinutes(_configuration.GetValue<int>("AppSettings:UnpublishedWorkflowRetryMinutes", 15));
            
            _logger?.LogInformation("Started unpublished workflow retry service, checking every {Minutes} minutes", retryInterval.TotalMinutes);

            while (!cancellationToken.IsCancellationRequested)
            {
                try
                {
                    await RetrySkippedFilesAsync();
                    // The delay comes after the check, so the first check happens as soon as
                    // monitoring starts.
                    await Task.Delay(retryInterval, cancellationToken);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
                catch (Exception ex)
                {
                    _logger?.LogError(ex, "Error in unpublished workflow retry service");
                    await Task.Delay(TimeSpan.FromMinutes(1), cancellationToken);
                }
            }
        }, cancellationToken);
    }

    /// <summary>
    /// Background loop that returns old failed files to their watch folders, once at start and then
    /// every FailedRetryHours, 24 by default. An unexpected error waits five minutes before trying
    /// again.
    /// </summary>
    private void StartFailedFileRetryService(CancellationToken cancellationToken)
    {
        _ = Task.Run(async () =>
        {
            var retryInterval = TimeSpan.FromHours(_configuration.GetValue<int>("AppSettings:FailedRetryHours", 24));
            
            _logger?.LogInformation("Started failed file retry service, checking every {Hours} hours", retryInterval.TotalHours);

            while (!cancellationToken.IsCancellationRequested)
            {
                try
                {
                    await RetryFailedFilesAsync();
                    await Task.Delay(retryInterval, cancellationToken);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
                catch (Exception ex)
                {
                    _logger?.LogError(ex, "Error in failed file retry service");
                    await Task.Delay(TimeSpan.FromMinutes(5), cancellationToken); // Brief delay before retry
                }
            }
        }, cancellationToken);
    }

    /// <summary>
    /// Single dispatcher: it dequeues one file, marks it in progress, waits for an upload slot,
    /// then starts a task that runs the retry logic and frees the slot when it ends. Files start in
    /// queue order but finish in any order. With two slots and five queued files, two run, the
    /// third is dequeued and waits for a slot, and two stay queued. When the queue is empty it
    /// checks again every second.
    /// </summary>
    private void StartFileProcessingService(CancellationToken cancellationToken)
    {
        _ = Task.Run(async () =>
        {
            // Nothing has taken a slot yet, so CurrentCount equals MaxConcurrentUploads here.
            _logger?.LogInformation("Started file processing service with {MaxConcurrent} concurrent uploads", _uploadSemaphore?.CurrentCount ?? 0);

            // Read once when the loop starts, so a changed UploadDelayMs takes effect only after a
            // restart.
            var uploadDelay = _configuration.GetValue<int>("AppSettings:UploadDelayMs", 0);

            while (!cancellationToken.IsCancellationRequested)
            {
                try
                {
                    if (_fileQueue.TryDequeue(out var fileItem))
                    {
                        // Marked before the slot wait so a reload scan during the wait does not
                        // queue the file again.
                        _filesInProgress.TryAdd(fileItem.FilePath, 0);
                        await _uploadSemaphore!.WaitAsync(cancellationToken);
                        
                        _ = Task.Run(async () =>
                        {
                            try
                            {
                                // Add delay between file processing starts to prevent 502 errors
                                if (uploadDelay > 0)
                                {
                                    // The pause runs after the slot is taken, so each started
                                    // upload holds its slot for the delay too.
                                    await Task.Delay(uploadDelay, cancellationToken);
                                }
                                
                                Console.WriteLine($"Starting processing: {fileItem.FilePath}");
                                await ProcessFileWithRetryAsync(fileItem.FilePath, fileItem.Folder);
                            }
                            finally
                            {
                                // Runs even if processing throws, so the path and the slot are
                                // always given back.
                                _filesInProgress.TryRemove(fileItem.FilePath, out _);
                                _uploadSemaphore!.Release();
                            }
                        }, cancellationToken);
                    }
                    else
                    {
                        await Task.Delay(1000, cancellationToken); // Wait before checking queue again
                    }
                }
                catch (OperationCanceledException)
                {
                    break;
                }
                catch (Exception ex)
                {
                    _logger?.LogError(ex, "Error in file processing service");
                    await Task.Delay(TimeSpan.FromSeconds(5), cancellationToken);
                }
            }
        }, cancellationToken);
    }

    /// <summary>
    /// For each held file: a file that has disappeared is dropped. A workflow that is now published
    /// puts the file back on the queue. A workflow still unpublished keeps the file held. Any other
    /// lookup error drops the file from tracking and leaves it in the folder. Each file costs one
    /// full workflow-list request. Removals happen after the walk, which ConcurrentDictionary
    /// allows even while other threads add entries.
    /// </summary>
    private async Task RetrySkippedFilesAsync()
    {
        if (_skippedFiles.IsEmpty)
        {
            return;
        }

        var filesToRetry = new List<string>();
        var filesToRemove = new List<string>();

        foreach (var kvp in _skippedFiles)
        {
            var filePath = kvp.Key;
            var (folder, _) = kvp.Value;

            // Check if file still exists
            if (!File.Exists(filePath))
            {
                filesToRemove.Add(filePath);
                continue;
            }

            try
            {
                // Check if workflow is now published
                await FindNodeKeyAndInfoAsync(_configuration["AppSettings:BasePath"]!, folder.TargetId);
                
                Console.WriteLine($"Workflow now published for {filePath}, re-queuing for processing");
                _logger?.LogInformation("Workflow now published for file {FilePath}, re-queuing for processing", filePath);
                
                // Re-queue the file for processing
                _fileQueue.Enqueue((filePath, folder));
                filesToRetry.Add(filePath);
            }
            catch (WorkflowNotPublishedException)
            {
                // Still not published, keep it for next retry
                continue;
            }
            catch (Exception ex)
            {
                // Other error, log and remove from retry list
                _logger?.LogWarning("Error checking workflow status for file {FilePath}: {Error}. Removing from retry list.", filePath, ex.Message);
                filesToRemove.Add(filePath);
            }
        }

        // Clean up tracking
        foreach (var file in filesToRetry.Concat(filesToRemove))
        {
            _skippedFiles.TryRemove(file, out _);
        }

        if (filesToRetry.Count > 0)
        {
            _logger?.LogInformation("Re-queued {Count} files with newly published workflows", filesToRetry.Count);
        }
    }

    /// <summary>
    /// Reads WatchFolders again on each pass. For every folder that has a "failed" subfolder, it
    /// finds files named with "_FAILED." that have a matching error log older than
    /// FailedRetryHours. It moves each back to its original name in the watch folder and deletes
    /// its log. Files without a log stay where they are, and a move that fails is only logged.
    /// </summary>
    private async Task RetryFailedFilesAsync()
    {
        var folders = _configuration.GetSection("AppSettings:WatchFolders").Get<List<WatchFolder>>();
        if (folders == null) return;

        foreach (var folder in folders)
        {
            if (string.IsNullOrWhiteSpace(folder.Path)) continue;

            var failedFolderPath = Path.Combine(folder.Path, "failed");
            if (!Directory.Exists(failedFolderPath)) continue;

            var failedFiles = Directory.GetFiles(failedFolderPath, "*_FAILED.*");
            if (failedFiles.Length > 0)
            {
                _logger?.LogInformation("Found {Count} failed files in {FolderPath}, attempting retry", failedFiles.Length, failedFolderPath);
            }

            foreach (var failedFile in failedFiles)
            {
                // The error logs match "*_FAILED.*" as well. For a log, ChangeExtension gives a
                // name ending ".error.error.txt", which does not exist, so logs are passed over.
                var errorFile = Path.ChangeExtension(failedFile, ".error.txt");
                if (File.Exists(errorFile))
                {
                    // Check if enough time has passed since failure
                    var lastFailTime = ExtractFailedTime(await File.ReadAllTextAsync(errorFile));
                    // The same setting is the service interval and the age threshold. With 24, a
                    // file that is 23 hours old at a pass waits for the next pass, so it can
                    // return up to about 48 hours after failing.
                    var retryAfterHours = _configuration.GetValue<int>("AppSettings:FailedRetryHours", 24);
                    if (DateTime.Now - lastFailTime >= TimeSpan.FromHours(retryAfterHours))
                    {
                        // Move back to watch folder with original name
                        var originalName = ExtractOriginalFileName(Path.GetFileName(failedFile));
                        var retryPath = Path.Combine(folder.Path, originalName);
                        
                        try
                        {
                            File.Move(failedFile, retryPath);
                            File.Delete(errorFile); // Clean up error file
                            _logger?.LogInformation("Moved failed file back for retry: {FilePath}", retryPath);
                        }
                        catch (Exception ex)
                        {
                            _logger?.LogError(ex, "Failed to move file {FailedFile} for retry", failedFile);
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Finds the first line starting with "Failed at:" and parses the rest with the current
    /// culture. A missing or unparseable time gives DateTime.MinValue, which is old enough for any
    /// threshold, so such files are retried on the next pass.
    /// </summary>
    private static DateTime ExtractFailedTime(string errorInfo)
    {
        var timeLine = errorInfo.Split('\n').FirstOrDefault(l => l.StartsWith("Failed at:"));
        // 11 skips the "Failed at:" prefix and the space after it, leaving the "yyyy-MM-dd
        // HH:mm:ss" text that MoveToFailedFolderAsync wrote.
        if (timeLine != null && DateTime.TryParse(timeLine.Substring(11), out var failedTime))
        {
            return failedTime;
        }
        return DateTime.MinValue;
    }

    /// <summary>
    /// Turns a workflow name into a folder name. It replaces the platform's invalid file-name
    /// characters, spaces, dots and commas with '_', trims underscores from the ends, and collapses
    /// runs of '_' into one. An empty result becomes "unknown", and the result is cut to 50
    /// characters. For example, "Invoices, Q1. (EU)" becomes "Invoices,_Q1._(EU)", then
    /// "Invoices__Q1__(EU)", and finally "Invoices_Q1_(EU)".
    /// </summary>
    private static string SanitizeForFolderName(string name)
    {
        if (string.IsNullOrWhiteSpace(name))
            return "unknown";
            
        var invalidChars = Path.GetInvalidFileNameChars();
        var sanitized = name;
        
        foreach (var c in invalidChars)
        {
            sanitized = sanitized.Replace(c, '_');
        }
        
        // Additional cleanup for folder-friendly names
        sanitized = sanitized
            .Replace(" ", "_")
            .Replace(".", "_")
            .Replace(",", "_")
            .Trim('_');
            
        // Remove consecutive underscores
        while (sanitized.Contains("__"))
            sanitized = sanitized.Replace("__", "_");
            
        // Ensure it's not empty after cleanup
        if (string.IsNullOrWhiteSpace(sanitized))
            sanitized = "unknown";
            
        // Limit length to avoid path issues
        if (sanitized.Length > 50)
            sanitized = sanitized.Substring(0, 50).TrimEnd('_');
            
        return sanitized;
    }

    /// <summary>
    /// Reverses the naming done by MoveToFailedFolderAsync. Group 1 is greedy, so only the last
    /// "_8digits_6digits_FAILED" before the extension is removed. A name with no extension, or that
    /// does not fit the pattern, is returned unchanged.
    /// </summary>
    private static string ExtractOriginalFileName(string failedFileName)
    {
        // Remove "_YYYYMMDD_HHmmss_FAILED" suffix to restore original name
        var pattern = @"^(.+)_\d{8}_\d{6}_FAILED(\..+)$";
        var match = Regex.Match(failedFileName, pattern);
        
        if (match.Success)
        {
            return match.Groups[1].Value + match.Groups[2].Value;
        }
        
        return failedFileName; // Fallback
    }

    /// <summary>
    /// Builds the process payload and posts it to the portal's process endpoint. The node
    /// properties are each workflow property copied with defaults for missing fields, followed by a
    /// FilePath entry that carries the uploaded server path. A non-success status throws
    /// InvalidOperationException with the response body. IsTransientError treats that as permanent,
    /// so the file moves straight to the failed folder.
    /// </summary>
    private async Task CreateProcessAsync(string basePath, int portalId, string targetId, string workflowName, string nodeKey, string serverFilePath, string originalFilePath, JsonElement workflowProperties)
    {
        var processUrl = $"{basePath.TrimEnd('/')}/portal/{portalId}/process";
        Console.WriteLine($"Creating process at: {processUrl}");

        var currentTime = DateTime.Now;
        
        // Build node properties: workflow user properties first, then file properties
        var nodeProperties = new List<object>();
        
        // Add user-configured workflow properties from the target object
        if (!workflowProperties.Equals(default) && workflowProperties.ValueKind == JsonValueKind.Array)
        {
            foreach (var prop in workflowProperties.EnumerateArray())
            {
                // Each field is read only if present. GetInt32 and GetString throw if a present
                // field has another JSON kind, and a non-null Value must be a string. Such an
                // exception fails the file as a permanent error.
                nodeProperties.Add(new
                {
                    ID = prop.TryGetProperty("ID", out var id) ? id.GetInt32() : 0,
                    Name = prop.TryGetProperty("Name", out var name) ? name.GetString() : "",
                    Type = prop.TryGetProperty("Type", out var type) ? type.GetInt32() : 0,
                    Edited = false,
                    Value = prop.TryGetProperty("Value", out var value) && value.ValueKind != JsonValueKind.Null ? value.GetString() : null,
                    DataType = (object?)null,
                    State = 100,
                    SourceType = prop.TryGetProperty("SourceType", out var sourceType) ? sourceType.GetInt32() : 0,
                    PortalID = prop.TryGetProperty("PortalID", out var propPortalId) ? propPortalId.GetInt32() : portalId,
                    DBID = prop.TryGetProperty("DBID", out var dbId) ? dbId.GetInt32() : 0,
                    FieldID = prop.TryGetProperty("FieldID", out var fieldId) ? fieldId.GetInt32() : 0,
                    ReturnPath = (object?)null,
                    VarType = 0,
                    IsEmpty = 0,
                    IsOptional = 0,
                    IsLocked = 0,
                    IsHidden = 0,
                    IsReadOnly = false
                });
            }
        }
        
        // Add the file path property last
        nodeProperties.Add(new
        {
            ID = -1,
            Name = "FilePath",
            Type = 1,
            Edited = false,
            Value = serverFilePath,
            DataType = (object?)null,
            State = 100,
            SourceType = 2,
            PortalID = portalId,
            DBID = 0,
            FieldID = -1,
            ReturnPath = (object?)null,
            VarType = 0,
            IsEmpty = 0,
            IsOptional = 0,
            IsLocked = 0,
            IsHidden = 0,
            IsReadOnly = false
        });

        // Anonymous types are serialized with their property names exactly as written, since no
        // naming policy is set. Guid.NewGuid gives each call, retries included, a new identifier.
        // StartTime and EndTime are the same local time, with the "K" specifier adding the local
        // offset. Label is the local file name without its extension.
        var jsonPayload = JsonSerializer.Serialize(new
        {
            ID = 0,
            Guid = Guid.NewGuid(),
            TargetID = targetId,
            Name = workflowName,
            Description = (string?)null,
            ACL = Array.Empty<object>(),
            UserID = portalId,
            Flags = 0,
            Messages = Array.Empty<object>(),
            Parent = (object?)null,
            Label = Path.GetFileNameWithoutExtension(originalFilePath),
            Progress = new { Value = 0, Min = 0, Max = 0 },
            StartTime = currentTime.ToString("yyyy-MM-ddTHH:mm:ss.fffffffK"),
            EndTime = currentTime.ToString("yyyy-MM-ddTHH:mm:ss.fffffffK"),
            State = 5,
            ActiveNode = nodeKey,
            Element = 0,
            SkipUntil = "0001-01-01T00:00:00",
            Priority = (object?)null,
            NodeProperties = nodeProperties.ToArray(),
            Interactive = (object?)null,
            Type = 0,
            Category = (object?)null,
            RetryCount = 0,
            Recover = (object?)null,
            RecurringID = (object?)null,
            Activation = 2,
            Schedule = (object?)null,
            Logs = new[]
            {
                new
                {
                    // The AssemblyID here is the same fixed value used to find the node in
                    // FindNodeKeyAndInfoAsync and the two workflow listings.
                    Title = "Import File.",
                    AssemblyID = "6a3408d4-ad9e-4d05-83a7-a9c444f2ad71",
                    Message = "Document Picked Up by GlobalCapture DirectConnect Import File: " + originalFilePath,
                    Level = 0,
                    Time = "0001-01-01T00:00:00",
                    User = "",
                    State = 5,
                    Data = (object?)null,
                    Element = 0
                }
            },
            Triggers = (object?)null,
            Constant = (object?)null
        }, new JsonSerializerOptions { WriteIndented = true });

        var content = new StringContent(jsonPayload, Encoding.UTF8, "application/json");

        // Show verbose JSON only if verbose logging is enabled
        var verboseLogging = _configuration.GetValue<bool>("AppSettings:VerboseLogging");
        if (verboseLogging)
        {
            _logger?.LogInformation("Sending JSON to {ProcessUrl}: {Json}", processUrl, jsonPayload);
        }

        // The body is read before the status check so the error message can include the server's
        // reply.
        var response = await _httpClient.PostAsync(processUrl, content);
        var responseContent = await response.Content.ReadAsStringAsync();

        if (!response.IsSuccessStatusCode)
        {
            Console.WriteLine($"Error {response.StatusCode}: {responseContent}");
            throw new InvalidOperationException($"Failed to create process: {response.StatusCode} - {responseContent}");
        }

        if (verboseLogging)
        {
            _logger?.LogInformation("Process created: {ResponseContent}", responseContent);
        }
    }

    /// <summary>
    /// Finishes a file after a successful upload. When BackupFiles is set, the file moves into
    /// BackupLocation, creating that folder if needed, and takes a time stamp when the name is
    /// already taken. Otherwise the file is deleted. A missing BackupLocation throws.
    /// </summary>
    private async Task HandleProcessedFileAsync(string filePath, WatchFolder watchFolder)
    {
        if (watchFolder.BackupFiles)
        {
            // Move to backup location
            if (string.IsNullOrEmpty(watchFolder.BackupLocation))
            {
                throw new InvalidOperationException($"BackupLocation must be configured for watch folder: {watchFolder.Path}");
            }

            if (!Directory.Exists(watchFolder.BackupLocation))
            {
                Directory.CreateDirectory(watchFolder.BackupLocation);
            }

            var fileName = Path.GetFileName(filePath);
            var backupPath = Path.Combine(watchFolder.BackupLocation, fileName);
            
            // Handle file name conflicts in backup location
            if (File.Exists(backupPath))
            {
                var timestamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");
                var nameWithoutExt = Path.GetFileNameWithoutExtension(fileName);
                var extension = Path.GetExtension(fileName);
                // For example, "scan.pdf" becomes "scan_<yyyyMMdd_HHmmss>.pdf" when a "scan.pdf"
                // already exists in the backup folder.
                fileName = $"{nameWithoutExt}_{timestamp}{extension}";
                backupPath = Path.Combine(watchFolder.BackupLocation, fileName);
            }
            
            File.Move(filePath, backupPath);
            Console.WriteLine($"File moved to backup: {backupPath}");
        }
        else
        {
            // Delete the file
            File.Delete(filePath);
            Console.WriteLine($"File deleted: {filePath}");
        }
        
        // Nothing above is awaited; this line only keeps the async signature.
        await Task.CompletedTask;
    }

    /// <summary>
    /// Uses the two environment variables when both are non-empty. Otherwise it decrypts
    /// credentials.dat from the executable directory with machine-scope Windows data protection, so
    /// the file must have been made on this machine. A decryption error is printed and the method
    /// falls through to the throw.
    /// </summary>
    private (string username, string password) GetCredentials()
    {
        // First try environment variables
        var username = Environment.GetEnvironmentVariable("FILEUPLOADER_USERNAME");
        var password = Environment.GetEnvironmentVariable("FILEUPLOADER_PASSWORD");

        if (!string.IsNullOrEmpty(username) && !string.IsNullOrEmpty(password))
        {
            return (username, password);
        }

        // Fallback to encrypted file
        var executableDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? Directory.GetCurrentDirectory();
        var credsPath = Path.Combine(executableDirectory, "credentials.dat");

        if (File.Exists(credsPath))
        {
            try
            {
                var encryptedData = File.ReadAllBytes(credsPath);
                // ProtectedData is a Windows API. On other platforms the call throws, and the
                // catch below reports it.
                var decryptedData = ProtectedData.Unprotect(encryptedData, null, DataProtectionScope.LocalMachine);
                // For example, "user:pa:ss" splits into "user" and "pa:ss". Text without ':' gives
                // one part and reaches the throw.
                var credentials = Encoding.UTF8.GetString(decryptedData).Split(':', 2);
                
                // Split at the first ':' only, so a password may contain ':'.
                if (credentials.Length == 2)
                {
                    return (credentials[0], credentials[1]);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Failed to decrypt credentials: {ex.Message}");
            }
        }

        throw new InvalidOperationException("Credentials not found. Set FILEUPLOADER_USERNAME/FILEUPLOADER_PASSWORD environment variables or run: dotnet run --encrypt-creds <username> <password>");
    }

    /// <summary>
    /// Rebuilds AppSettings:WatchFolders from the workflows on the server that have a node with the
    /// fixed AssemblyID. It keeps Path and backup settings for TargetIds already configured and
    /// gives new ones default folders named from the sanitized workflow name. Workflows no longer
    /// returned drop out. It then rewrites appsettings.json with the other AppSettings keys, after
    /// copying the old file aside. Only the AppSettings section is written, so other top-level
    /// sections are not carried over.
    /// </summary>
    public async Task BuildWatchFoldersConfigAsync()
    {
        var basePath = _configuration["AppSettings:BasePath"];
        if (string.IsNullOrEmpty(basePath))
        {
            throw new InvalidOperationException("BasePath must be configured in appsettings.json");
        }

        Console.WriteLine($"Configured Base Path: {basePath}");
        Console.WriteLine("Fetching available workflows...");

        var workflowsUrl = basePath.TrimEnd('/') + "/portals/workflows/TalsaLix";
        var response = await _httpClient.GetAsync(workflowsUrl);
        response.EnsureSuccessStatusCode();

        var responseContent = await response.Content.ReadAsStringAsync();
        var jsonArray = JsonSerializer.Deserialize<JsonElement[]>(responseContent);

        // Read current configuration to preserve existing watch folder settings
        var currentConfig = new Dictionary<string, WatchFolder>();
        var existingWatchFolders = _configuration.GetSection("AppSettings:WatchFolders").Get<List<WatchFolder>>();
        if (existingWatchFolders != null)
        {
            foreach (var folder in existingWatchFolders)
            {
                // Keyed by TargetId, so if two entries share a TargetId the later one's settings
                // are kept.
                currentConfig[folder.TargetId] = folder;
            }
        }

        var watchFolders = new List<object>();
        
        if (jsonArray != null)
        {
            foreach (var workflow in jsonArray)
            {
                // Check if this workflow has our required AssemblyID
                if (workflow.TryGetProperty("ID", out var id) &&
                    workflow.TryGetProperty("Name", out var name) &&
                    workflow.TryGetProperty("Nodes", out var nodes))
                {
                    var hasTargetNode = false;
                    foreach (var node in nodes.EnumerateObject())
                    {
                        var nodeValue = node.Value;
                        if (nodeValue.TryGetProperty("AssemblyID", out var assemblyId) &&
                            assemblyId.GetString() == "6a3408d4-ad9e-4d05-83a7-a9c444f2ad71")
                        {
                            hasTargetNode = true;
                            break;
                        }
                    }

                    if (hasTargetNode)
                    {
                        // ID and Name must be JSON strings. GetString throws for other kinds.
                        var idString = id.GetString()!;
                        var nameString = name.GetString()!;
                        
                        // Check if this workflow already exists in configuration
                        if (currentConfig.TryGetValue(idString, out var existingFolder))
                        {
                            // Preserve existing configuration
                            watchFolders.Add(new
                            {
                                Path = existingFolder.Path,
                                TargetId = idString,
                                Name = nameString,
                                BackupFiles = existingFolder.BackupFiles,
                                BackupLocation = existingFolder.BackupLocation
                            });
                            Console.WriteLine($"Preserved existing config for: {nameString} -> {existingFolder.Path}");
                        }
                        else
                        {
                            // Add new workflow with default configuration
                            var defaultWatchPath = _configuration["AppSettings:DefaultWatchPath"] ?? "C:\\Watch";
                            var defaultBackupPath = _configuration["AppSettings:DefaultBackupPath"] ?? "C:\\Backup";
                            var sanitizedName = SanitizeForFolderName(nameString) ?? idString ?? "unknown";
                            
                            watchFolders.Add(new
                            {
                                Path = Path.Combine(defaultWatchPath, sanitizedName),
                                TargetId = idString,
                                Name = nameString,
                                BackupFiles = false,
                                BackupLocation = Path.Combine(defaultBackupPath, sanitizedName)
                            });
                            Console.WriteLine($"Added new workflow: {nameString}");
                        }
                    }
                }
            }
        }

        // Read existing configuration to preserve other settings
        var existingConfig = new Dictionary<string, object>();
        var executableDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? Directory.GetCurrentDirectory();
        var configPath = Path.Combine(executableDirectory, "appsettings.json");
        
        if (File.Exists(configPath))
        {
            try
            {
                var json = await File.ReadAllTextAsync(configPath);
                // Reads the raw file rather than _configuration, so only keys actually present in
                // the file are kept, not values from other sources.
                var root = JsonDocument.Parse(json).RootElement;
                
                if (root.TryGetProperty("AppSettings", out var appSettings))
                {
                    foreach (var property in appSettings.EnumerateObject())
                    {
                        if (property.Name != "WatchFolders")
                        {
                            // Deserializing to object yields JsonElement values, which serialize
                            // back as the same JSON. Null settings are dropped.
                            var settingValue = JsonSerializer.Deserialize<object>(property.Value.GetRawText());
                            if (settingValue != null)
                            {
                                existingConfig[property.Name] = settingValue;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Warning: Could not read existing configuration: {ex.Message}");
                _logger?.LogWarning("Could not read existing configuration: {Error}", ex.Message);
            }
        }

        // Update with new watch folders
        existingConfig["BasePath"] = basePath; // Ensure BasePath is set
        // Replaces the old list entirely, so only the workflows found in this run remain
        // configured.
        existingConfig["WatchFolders"] = watchFolders;

        // Write back to JSON file
        var newConfigJson = JsonSerializer.Serialize(new { AppSettings = existingConfig }, new JsonSerializerOptions 
        { 
            WriteIndented = true 
        });

        // Backup existing config before writing
        if (File.Exists(configPath))
        {
            // The backup name carries a time stamp so earlier backups are not overwritten.
            var backupPath = $"{configPath}.backup.{DateTime.Now:yyyyMMdd_HHmmss}";
            File.Copy(configPath, backupPath);
            Console.WriteLine($"Existing config backed up to: {backupPath}");
        }

        // Writing the file raises a LastWrite change, so a running monitor in this process would
        // reload its watchers.
        await File.WriteAllTextAsync(configPath, newConfigJson);
        Console.WriteLine($"Watch folders config updated in: {configPath}");
        Console.WriteLine($"Found {watchFolders.Count} compatible workflows");
    }

    /// <summary>
    /// Lists the workflows on the server that have a node with the fixed AssemblyID, numbered from
    /// 1. It reads one line from the console and returns the chosen workflow's ID. It returns null
    /// when there are no matches or the input is invalid. With saveResponse, the raw JSON is also
    /// written to workflows_response.json next to the executable.
    /// </summary>
    public async Task<string?> SelectWorkflowInteractivelyAsync(bool saveResponse = false)
    {
        var basePath = _configuration["AppSettings:BasePath"];
        if (string.IsNullOrEmpty(basePath))
        {
            throw new InvalidOperationException("BasePath must be configured in appsettings.json");
        }

        Console.WriteLine($"Configured Base Path: {basePath}");
        Console.WriteLine("Fetching available workflows...");

        var workflowsUrl = basePath.TrimEnd('/') + "/portals/workflows/TalsaLix";
        var response = await _httpClient.GetAsync(workflowsUrl);
        response.EnsureSuccessStatusCode();

        var responseContent = await response.Content.ReadAsStringAsync();
        
        // Save response to file if requested
        if (saveResponse)
        {
            var executableDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? Directory.GetCurrentDirectory();
            var responseFile = Path.Combine(executableDirectory, "workflows_response.json");
            await File.WriteAllTextAsync(responseFile, responseContent);
            Console.WriteLine($"API response saved to: {responseFile}");
        }
        
        var jsonArray = JsonSerializer.Deserialize<JsonElement[]>(responseContent);

        var availableWorkflows = new List<(string Id, string Name)>();
        
        if (jsonArray != null)
        {
            foreach (var workflow in jsonArray)
            {
                // Check if this workflow has our required AssemblyID
                if (workflow.TryGetProperty("ID", out var id) &&
                    workflow.TryGetProperty("Name", out var name) &&
                    workflow.TryGetProperty("Nodes", out var nodes))
                {
                    var hasTargetNode = false;
                    foreach (var node in nodes.EnumerateObject())
                    {
                        var nodeValue = node.Value;
                        if (nodeValue.TryGetProperty("AssemblyID", out var assemblyId) &&
                            assemblyId.GetString() == "6a3408d4-ad9e-4d05-83a7-a9c444f2ad71")
                        {
                            hasTargetNode = true;
                            break;
                        }
                    }

                    if (hasTargetNode)
                    {
                        availableWorkflows.Add((id.GetString()!, name.GetString()!));
                    }
                }
            }
        }

        if (!availableWorkflows.Any())
        {
            Console.WriteLine("No compatible workflows found.");
            return null;
        }

        Console.WriteLine("\nAvailable workflows:");
        for (int i = 0; i < availableWorkflows.Count; i++)
        {
            Console.WriteLine($"{i + 1}. {availableWorkflows[i].Name} ({availableWorkflows[i].Id})");
        }

        Console.Write($"\nSelect workflow (1-{availableWorkflows.Count}): ");
        // Input is 1-based. With three workflows, "2" picks index 1, while "0", "4" or "abc" fail
        // the checks and give null.
        if (int.TryParse(Console.ReadLine(), out var selection) && 
            selection >= 1 && selection <= availableWorkflows.Count)
        {
            var selected = availableWorkflows[selection - 1];
            Console.WriteLine($"Selected: {selected.Name}");
            return selected.Id;
        }

        Console.WriteLine("Invalid selection.");
        return null;
    }

    /// <summary>
    /// Releases the watchers and timer first, then the HTTP client and semaphore. StopAllWatchers
    /// has already nulled _configReloadTimer, so the last line does nothing after it.
    /// </summary>
    public void Dispose()
    {
        StopAllWatchers();
        _httpClient?.Dispose();
        _uploadSemaphore?.Dispose();
        _configReloadTimer?.Dispose();
    }
}
