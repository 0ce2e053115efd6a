// Stand-in for the app's web server (not the real one). The app reaches it as its HTTP proxy, so it
// routes by path whatever the host; all it answers comes from one data file (default data.json,
// or the path given as --data), and files from the folder files/ beside that data file.
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

StandInServer.Start(args).WaitForShutdown();

public static class StandInServer
{
    static readonly JsonSerializerOptions options = new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    public static WebApplication Start(string[] args)
    {
        var app = WebApplication.CreateBuilder(args).Build();
        var dataPath = Path.GetFullPath(app.Configuration["data"] ?? Path.Combine(AppContext.BaseDirectory, "data.json"));
        var data = JsonNode.Parse(File.ReadAllText(dataPath));
        var files = Path.Combine(Path.GetDirectoryName(dataPath), "files");
        var tokens = new HashSet<string>();

        app.MapPost("/api/june/v1/unitynotice", () => data["notice"] == null ? Answer(404, null) : Answer(200, data["notice"].DeepClone()));

        app.MapPost("/api/june/v1/matchcodeverify", (HttpRequest request) =>
        {
            var code = data["codes"][request.Form["matchcode"].ToString()];
            if (code == null) return Answer(404, null);
            var answer = new JsonObject { ["newmatchcode"] = code["newmatchcode"].DeepClone() };
            foreach (var list in new[] { "favorites", "purchased", "owned" })
            {
                answer[list] = new JsonArray(code[list].AsArray().Select(id =>
                {
                    var tile = Pick(data["products"][id.ToString()], "coverimg", "seriesname", "bookvol", "productno");
                    tile["productid"] = id.DeepClone();
                    return (JsonNode)tile;
                }).ToArray());
            }
            return Answer(200, answer);
        });

        app.MapPost("/api/june/v1/matchcodetoken", (HttpRequest request) =>
        {
            if (data["codes"][request.Form["matchcode"].ToString()] == null) return Answer(404, null);
            var token = Guid.NewGuid().ToString("N");
            lock (tokens) tokens.Add(token);
            return Answer(200, new JsonObject { ["token"] = token });
        });

        app.MapPost("/api/june/v1/productcreatingdetail", (HttpRequest request) =>
        {
            lock (tokens) if (!tokens.Contains(request.Form["token"].ToString())) return Results.StatusCode(401);
            var product = data["products"][request.Form["productid"].ToString()];
            return product == null ? Answer(404, null) : Answer(200, Pick(product, "seriesname", "imageurlsuffix", "videourlsuffix", "items"));
        });

        app.MapGet("/{file}", (string file) =>
        {
            var path = Path.Combine(files, Path.GetFileName(file));
            return File.Exists(path) ? Results.File(path, "application/octet-stream") : Results.NotFound();
        });

        app.Start();
        return app;
    }

    // The named fields that a product has
    static JsonObject Pick(JsonNode from, params string[] names)
    {
        var picked = new JsonObject();
        foreach (var name in names.Where(n => from[n] != null)) picked[name] = from[name].DeepClone();
        return picked;
    }

    static IResult Answer(int code, JsonNode data) => Results.Text(new JsonObject { ["code"] = code, ["message"] = code == 200 ? "ok" : "not found", ["data"] = data }.ToJsonString(options), "application/json");
}
