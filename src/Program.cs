/*
 * Entry point that picks one mode from the command line and runs it: help, credential encryption,
 * config building, single-file processing, or a hosted monitoring service. The --base-path and
 * --save-workflows-response options are first removed from the arguments wherever they appear, so
 * the mode checks only see what is left. A given base path is written to appsettings.json before
 * any mode runs, and a failure there ends the program. Every mode except the service returns when
 * its work is done. Only the service path sets up Serilog and the host.
 */
using System.IO;
using System.Reflection;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Serilog;
using Serilog.Events;
using Serilog.Extensions.Hosting;
using Serilog.Sinks.File;

namespace FileUploader
{
    class Program
    {
        /// <summary>
        /// The checks run in a fixed order, and each mode returns. Moving a check changes which
        /// mode wins, for example when a file path also starts with "--".
        /// </summary>
        static async Task Main(string[] args)
        {
            // Display help information
            if (args.Length > 0 && (args[0] == "--help" || args[0] == "-h" || args[0] == "/?" || args[0] == "help"))
            {
                // Help is checked only in the first raw argument, before any option is removed or
                // the base path is written.
                ShowHelp();
                return;
            }

            // Extract --base-path and --save-workflows-response options from args
            string? basePath = null;
            // Only the interactive file mode reads this flag. The other modes accept it and ignore
            // it.
            bool saveWorkflowsResponse = false;
            var argsList = args.ToList();
            
            for (int i = 0; i < argsList.Count; i++)
            {
                if (argsList[i] == "--base-path" && i + 1 < argsList.Count)
                {
                    basePath = argsList[i + 1];
                    argsList.RemoveAt(i); // Remove --base-path
                    argsList.RemoveAt(i); // Remove its value
                    // Without this step, the item that slid into position i after the removal
                    // would be skipped.
                    i--; // Adjust index after removal
                }
                else if (argsList[i] == "--save-workflows-response")
                {
                    saveWorkflowsResponse = true;
                    argsList.RemoveAt(i); // Remove --save-workflows-response
                    i--; // Adjust index after removal
                }
            }
            // From here on, all mode checks and the host builder see the stripped array.
            args = argsList.ToArray();
            
            // If base path was provided, update appsettings.json
            if (!string.IsNullOrEmpty(basePath))
            {
                try
                {
                    // This runs before mode dispatch, so a command line holding only --base-path
                    // leaves args empty. Control then continues to service mode.
                    UpdateBasePath(basePath);
                    Console.WriteLine($"Base path updated to: {basePath}");
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"Failed to update base path: {ex.Message}");
                    return;
                }
            }

            // Check if this is credential encryption mode
            if (args.Length >= 3 && args[0] == "--encrypt-creds")
            {
                try
                {
                    // The username and password must be the second and third arguments. Any
                    // further arguments are ignored.
                    var username = args[1];
                    var password = args[2];
                    var credentials = $"{username}:{password}";
                    
                    // DPAPI with LocalMachine scope ties the blob to this computer, not to the
                    // user who ran the command. The entropy argument is null. ProtectedData is
                    // only supported on Windows, so elsewhere this throws and the catch below
                    // prints the message.
                    var encryptedBytes = System.Security.Cryptography.ProtectedData.Protect(
                        Encoding.UTF8.GetBytes(credentials), 
                        null, 
                        System.Security.Cryptography.DataProtectionScope.LocalMachine);
                    
                    // Written to the executable directory, where GetCredentials reads it.
                    var credentialsPath = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? Directory.GetCurrentDirectory(), "credentials.dat");
                    // Any existing credentials.dat is overwritten.
                    await File.WriteAllBytesAsync(credentialsPath, encryptedBytes);
                    
                    Console.WriteLine($"Credentials encrypted and saved to: {credentialsPath}");
                    return;
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"Failed to encrypt credentials: {ex.Message}");
                    return;
                }
            }

            // Check if this is build config mode
            if (args.Length > 0 && args[0] == "--build-config")
            {
                try
                {
                    // The app is built directly with a null argument, outside the DI container
                    // used by service mode.
                    var app = new FileUploaderApp(null);
                    await app.BuildWatchFoldersConfigAsync();
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"Failed to build config: {ex.Message}");
                }
                return;
            }

            // Check if running in interactive file processing mode
            if (args.Length > 0 && args[0] != "--service")
            {
                // Check for invalid options (starting with -- but not recognized)
                if (args[0].StartsWith("--") && args[0] != "--service" && args[0] != "--build-config" && args[0] != "--encrypt-creds" && args[0] != "--base-path" && args[0] != "--save-workflows-response")
                {
                    // Only arguments starting with "--" are rejected here. Anything else in
                    // args[0] is treated as a file path, and any arguments after it are ignored.
                    Console.WriteLine($"Unknown option: {args[0]}");
                    Console.WriteLine("Use --help to see available options.");
                    return;
                }
                
                try
                {
                    // The app is created before the file check, so construction errors are also
                    // printed by the catch below.
                    var app = new FileUploaderApp(null);
                    
                    var filePath = args[0];
                    if (!File.Exists(filePath))
                    {
                        Console.WriteLine($"File not found: {filePath}");
                        Console.WriteLine("Use --help to see usage examples.");
                        return;
                    }
                    
                    // An empty or null workflow id ends the run without processing or any message.
                    var workflowId = await app.SelectWorkflowInteractivelyAsync(saveWorkflowsResponse);
                    if (!string.IsNullOrEmpty(workflowId))
                    {
                        await app.ProcessFileAsync(filePath, workflowId);
                    }
                }
                catch (Exception ex)
                {
                    // Main returns Task, so the exit code stays 0 on this path and on the other
                    // error paths in Main.
                    Console.WriteLine($"Error: {ex.Message}");
                }
                return;
            }

            // Configure Serilog
            var logPath = Path.Combine(
                Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? Directory.GetCurrentDirectory(),
                "logs",
                "fileuploader-.log"
            );

            // With a daily rolling interval, Serilog puts the date between "fileuploader-" and
            // ".log" and keeps the newest 30 files. Log.Logger must be set before the host is
            // built, because AddSerilog below writes to it.
            Log.Logger = new LoggerConfiguration()
                .WriteTo.File(
                    path: logPath,
                    rollingInterval: RollingInterval.Day,
                    retainedFileCountLimit: 30,
                    outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}"
                )
                .CreateLogger();

            // Setup dependency injection and services for service mode
            var builder = Host.CreateApplicationBuilder(args);
            // Sends Microsoft.Extensions.Logging calls, including the ILogger injected into
            // FileUploaderService, to the static Serilog logger.
            builder.Services.AddSerilog();
            // As a singleton, FileUploaderService receives the one shared instance.
            builder.Services.AddSingleton<FileUploaderApp>();
            // Under the Windows service control manager the host runs as a service named here.
            // Started from a console, it runs as a normal console app.
            builder.Services.AddWindowsService(options =>
            {
                options.ServiceName = "FileUploader Service";
            });
            // Adds the Windows Event Log as another logging target next to Serilog.
            builder.Logging.AddEventLog();
            builder.Services.AddHostedService<FileUploaderService>();

            var host = builder.Build();
            // Blocks until the host shuts down, for example on Ctrl+C or a service stop. That
            // cancels the token passed to FileUploaderService.
            await host.RunAsync();
        }

        private static void ShowHelp()
        {
            // Reads the informational version stamped on the assembly and falls back to "1.0.0"
            // when the attribute is missing.
            var version = Assembly.GetExecutingAssembly().GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion ?? "1.0.0";
            
            Console.WriteLine($"FileUploader v{version} - Automated File Processing Service");
            Console.WriteLine("===============================================================================");
            Console.WriteLine();
            Console.WriteLine("USAGE:");
            Console.WriteLine("  FileUploader.exe [options] [file-path]");
            Console.WriteLine();
            Console.WriteLine("MODES:");
            Console.WriteLine();
            Console.WriteLine("  Interactive File Processing:");
            Console.WriteLine("    FileUploader.exe <file-path>");
            Console.WriteLine("    Process a single file with workflow selection");
            Console.WriteLine("    Example: FileUploader.exe \"C:\\Documents\\invoice.pdf\"");
            Console.WriteLine();
            Console.WriteLine("  Service Mode:");
            Console.WriteLine("    FileUploader.exe --service");
            Console.WriteLine("    Run in continuous monitoring mode (console or Windows service)");
            Console.WriteLine();
            Console.WriteLine("  Configuration Management:");
            Console.WriteLine("    FileUploader.exe --build-config");
            Console.WriteLine("    Auto-generate configuration from available workflows");
            Console.WriteLine("    Preserves existing settings and creates folder structure");
            Console.WriteLine();
            Console.WriteLine("  Credential Management:");
            Console.WriteLine("    FileUploader.exe --encrypt-creds <username> <password>");
            Console.WriteLine("    Encrypt and store API credentials securely");
            Console.WriteLine("    Example: FileUploader.exe --encrypt-creds myuser mypassword");
            Console.WriteLine();
            // This option list is plain text kept in step by hand with the checks in Main.
            Console.WriteLine("OPTIONS:");
            Console.WriteLine("  --help, -h, /?              Show this help information");
            Console.WriteLine("  --service                   Run in service mode for continuous monitoring");
            Console.WriteLine("  --build-config              Generate configuration from available workflows");  
            Console.WriteLine("  --encrypt-creds             Store encrypted credentials (requires username password)");
            Console.WriteLine("  --base-path <url>           Update the API server URL in configuration file");
            Console.WriteLine("  --save-workflows-response   Save API workflow response to workflows_response.json");
            Console.WriteLine();
            Console.WriteLine("AUTHENTICATION:");
            Console.WriteLine("  Priority order:");
            Console.WriteLine("  1. Environment variables: FILEUPLOADER_USERNAME, FILEUPLOADER_PASSWORD");
            Console.WriteLine("  2. Encrypted credentials file (created with --encrypt-creds)");
            Console.WriteLine();
            Console.WriteLine("CONFIGURATION:");
            Console.WriteLine("  Configuration file: appsettings.json");
            Console.WriteLine("  Required settings:");
            Console.WriteLine("    - BasePath: API server URL");
            Console.WriteLine("    - WatchFolders: Array of folders to monitor (service mode)");
            Console.WriteLine("  Optional settings:");
            Console.WriteLine("    - VerboseLogging: Enable detailed logging including JSON payloads (default: false)");
            Console.WriteLine();
            Console.WriteLine("EXAMPLES:");
            Console.WriteLine("  # Update base path in configuration");
            Console.WriteLine("  FileUploader.exe --base-path \"https://api.example.com\"");
            Console.WriteLine();
            Console.WriteLine("  # Process a single file");
            Console.WriteLine("  FileUploader.exe \"C:\\Files\\document.pdf\"");
            Console.WriteLine();
            Console.WriteLine("  # Process a file and save workflow response for debugging");
            Console.WriteLine("  FileUploader.exe --save-workflows-response \"C:\\Files\\document.pdf\"");
            Console.WriteLine();
            Console.WriteLine("  # Set up credentials");
            Console.WriteLine("  FileUploader.exe --encrypt-creds admin password123");
            Console.WriteLine();
            Console.WriteLine("  # Generate configuration");
            Console.WriteLine("  FileUploader.exe --build-config");
            Console.WriteLine();
            Console.WriteLine("  # Run as service");
            Console.WriteLine("  FileUploader.exe --service");
            Console.WriteLine();
            Console.WriteLine("WINDOWS SERVICE INSTALLATION:");
            Console.WriteLine("  sc create \"FileUploader Service\" binPath=\"C:\\Path\\FileUploader.exe --service\"");
            Console.WriteLine("  sc start \"FileUploader Service\"");
            Console.WriteLine();
            Console.WriteLine("For more information, see the user documentation.");
        }
        
        /// <summary>
        /// Rebuilds appsettings.json next to the executable with BasePath replaced. Any exception,
        /// including the one for a missing file, reaches Main, which prints it and exits.
        /// </summary>
        private static void UpdateBasePath(string newBasePath)
        {
            var executableDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? Directory.GetCurrentDirectory();
            var configPath = Path.Combine(executableDirectory, "appsettings.json");

            if (!File.Exists(configPath))
            {
                throw new InvalidOperationException($"Configuration file not found: {configPath}");
            }

            // Read current configuration
            var jsonContent = File.ReadAllText(configPath);
            var jsonDocument = JsonDocument.Parse(jsonContent);

            // Create new configuration object
            var settings = new Dictionary<string, object>();
            
            // Copy existing settings
            if (jsonDocument.RootElement.TryGetProperty("AppSettings", out var existingAppSettings))
            {
                foreach (var property in existingAppSettings.EnumerateObject())
                {
                    // Deserializing to object gives JsonElement values, so nested objects and
                    // arrays are written back unchanged by the serializer below.
                    var value = JsonSerializer.Deserialize<object>(property.Value.GetRawText());
                    // A property whose JSON value is null deserializes to null and is not carried
                    // into the new file.
                    if (value != null)
                    {
                        settings[property.Name] = value;
                    }
                }
            }

            // Update BasePath
            settings["BasePath"] = newBasePath;

            // Write updated configuration
            var updatedConfig = new { AppSettings = settings };
            // Serialization finishes before the backup and the write, so an error here leaves the
            // original file untouched.
            var jsonOptions = new JsonSerializerOptions { WriteIndented = true };
            var updatedJsonContent = JsonSerializer.Serialize(updatedConfig, jsonOptions);
            
            // Create backup
            var backupPath = $"{configPath}.backup.{DateTime.Now:yyyyMMdd_HHmmss}";
            // The backup name has one-second resolution, and File.Copy does not overwrite. Two
            // updates within the same second throw before the new content is written.
            File.Copy(configPath, backupPath);
            
            // Write new configuration
            File.WriteAllText(configPath, updatedJsonContent);
        }
    }
}
