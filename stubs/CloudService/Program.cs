// Stands in for the cloud machine-configuration service (camClientApi v4) that 008 ObdaRa calls. Serves the versions,
// OEMs and milling tools, and per version the OEM machine models, OEM milling tools and material database, from the
// JSON files under Data/ (Data/<version>/ for the per-version lists). An unknown version answers 404 with an error body.
// It refuses every machine lookup (/machines): that is licence data, and a licence-server stand-in always refuses.
// Start: dotnet run --project stubs/CloudService -- --urls http://127.0.0.1:5080
using System.Text.Json;
using System.Text.Json.Nodes;

const string Api = "/machine-configuration-service/camClientApi/v4";
var dataFolder = Path.Combine(AppContext.BaseDirectory, "Data");
var app = WebApplication.CreateBuilder(args).Build();

// The data files begin with a comment; they are parsed with comments skipped and sent as plain JSON.
IResult Serve(params string[] path)
{
    var file = Path.Combine([dataFolder, .. path]);
    if (!File.Exists(file))
        return Results.Json(new { error = 404, errorMessage = $"{string.Join('/', path)} not found." }, statusCode: 404);
    var json = JsonNode.Parse(File.ReadAllText(file), documentOptions: new() { CommentHandling = JsonCommentHandling.Skip });
    return Results.Text(json!.ToJsonString(), "application/json");
}

app.MapGet(Api + "/versions", () => Serve("versions.json"));
app.MapGet(Api + "/oems", () => Serve("oems.json"));
app.MapGet(Api + "/millingTools", () => Serve("millingTools.json"));
app.MapGet(Api + "/versions/{version}/oemMachineModels", (string version) => Serve(version, "oemMachineModels.json"));
app.MapGet(Api + "/versions/{version}/oemMillingTools", (string version) => Serve(version, "oemMillingTools.json"));
app.MapGet(Api + "/versions/{version}/materials", (string version) => Serve(version, "materials.json"));
// 400 with error 6000: the client maps it to TaltetraCloudException(-5).
app.MapGet(Api + "/machines", () =>
    Results.Json(new { error = 6000, errorMessage = "Machine lookup refused: no licence server here." }, statusCode: 400));

app.Run();
