// Stand-in for the workflow portal's REST API that FileUploader calls at AppSettings:BasePath.
// It serves only what FileUploaderApp calls: the workflow list, file uploads and process
// creation, behind HTTP Basic authentication, keeping its data in local files and folders.
using System.Text;
using System.Text.Json.Nodes;

var builder = WebApplication.CreateBuilder(args);
var app = builder.Build();

var settings = app.Configuration.GetSection("Portal");
string Resolve(string key) => Path.GetFullPath(settings[key]!, AppContext.BaseDirectory);
var workflowsFile = Resolve("WorkflowsFile");
var uploadsFolder = Directory.CreateDirectory(Resolve("UploadsFolder")).FullName;
var processesFolder = Directory.CreateDirectory(Resolve("ProcessesFolder")).FullName;
var expectedAuthorization = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes($"{settings["Username"]}:{settings["Password"]}"));
var processLock = new object();

app.Use(async (context, next) =>
{
    if (context.Request.Headers.Authorization != expectedAuthorization)
    {
        context.Response.StatusCode = StatusCodes.Status401Unauthorized;
        return;
    }
    await next();
});

// The data file is read on every request, so an edit takes effect at once.
app.MapGet("/portals/workflows/{name}", (string name) =>
    Results.Text(File.ReadAllText(workflowsFile), "application/json"));

app.MapPost("/files", async (HttpRequest request) =>
{
    var file = request.HasFormContentType ? (await request.ReadFormAsync()).Files["file"] : null;
    if (file == null)
    {
        return Results.BadRequest("A multipart field named 'file' is required.");
    }

    var storedPath = Path.Combine(uploadsFolder, $"{Guid.NewGuid():N}_{Path.GetFileName(file.FileName)}");
    using (var stream = File.Create(storedPath))
    {
        await file.CopyToAsync(stream);
    }
    return Results.Json(new[] { storedPath });
});

app.MapPost("/portal/{portalId:int}/process", async (int portalId, HttpRequest request) =>
{
    JsonNode? process;
    try
    {
        process = JsonNode.Parse(await new StreamReader(request.Body).ReadToEndAsync());
    }
    catch (System.Text.Json.JsonException ex)
    {
        return Results.BadRequest($"Body is not JSON: {ex.Message}");
    }

    var targetId = process?["TargetID"]?.GetValue<string>();
    var workflows = JsonNode.Parse(File.ReadAllText(workflowsFile))!.AsArray();
    if (!workflows.Any(w => w?["ID"]?.GetValue<string>() == targetId && w?["PortalID"]?.GetValue<int>() == portalId))
    {
        return Results.BadRequest($"TargetID '{targetId}' is not a workflow of portal {portalId}.");
    }

    var filePath = (process!["NodeProperties"] as JsonArray)?
        .FirstOrDefault(p => p?["Name"]?.GetValue<string>() == "FilePath")?["Value"]?.GetValue<string>();
    if (filePath == null || Path.GetDirectoryName(filePath) != uploadsFolder || !File.Exists(filePath))
    {
        return Results.BadRequest($"NodeProperties hold no FilePath naming a stored upload: '{filePath}'.");
    }

    lock (processLock)
    {
        var id = Directory.GetFiles(processesFolder, "*.json").Length + 1;
        process["ID"] = id;
        File.WriteAllText(Path.Combine(processesFolder, $"{id}.json"), process.ToJsonString());
    }
    return Results.Text(process.ToJsonString(), "application/json");
});

app.Run();
