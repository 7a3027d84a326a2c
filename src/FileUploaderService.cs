/*
 * Runs the folder monitor of FileUploaderApp as a hosted background task, hands it the host's
 * stopping token, and logs start, stop and failure. Disposing the service also disposes the app it
 * was given.
 */
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace FileUploader
{
    public class FileUploaderService : BackgroundService
    {
        private readonly ILogger<FileUploaderService> _logger;
        private readonly FileUploaderApp _app;

        public FileUploaderService(ILogger<FileUploaderService> logger, FileUploaderApp app)
        {
            _logger = logger;
            _app = app;
        }

        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            // Both catch blocks let ExecuteAsync finish normally, so the host does not see a
            // fault. A failure from monitoring only shows up in the log.
            try
            {
                _logger.LogInformation("FileUploader Service starting...");
                await _app.StartFolderMonitoringAsync(stoppingToken);
            }
            catch (OperationCanceledException)
            {
                _logger.LogInformation("FileUploader Service stopping...");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error in FileUploader Service");
            }
        }

        public override void Dispose()
        {
            _app?.Dispose();
            base.Dispose();
        }
    }
}
