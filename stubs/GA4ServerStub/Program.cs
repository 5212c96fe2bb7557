// Stand-in for Google's GA4 Measurement Protocol server, for running the library on this machine.
// Listens on 127.0.0.1 only: POST /mp/collect prints each event it receives, POST /debug/mp/collect
// answers with the validation messages for the body, and any other request gets an empty 200.
// Usage: dotnet run --project stubs/GA4ServerStub -- [port]   (default 5080)
using System.Net;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

int port = args.Length > 0 ? int.Parse(args[0]) : 5080;
using var listener = new HttpListener();
listener.Prefixes.Add($"http://127.0.0.1:{port}/");
listener.Start();
Console.WriteLine($"GA4 stand-in listening on http://127.0.0.1:{port}/");

while (true)
{
    HttpListenerContext context = listener.GetContext();
    try
    {
        Handle(context.Request, context.Response);
    }
    catch (Exception ex)
    {
        Console.WriteLine($"error: {ex.Message}");
        context.Response.StatusCode = 500;
    }

    context.Response.Close();
}

static void Handle(HttpListenerRequest request, HttpListenerResponse response)
{
    string path = request.Url.AbsolutePath;
    bool debug = path == "/debug/mp/collect";
    if (request.HttpMethod != "POST" || (!debug && path != "/mp/collect"))
    {
        response.StatusCode = 200;
        return;
    }

    string measurementId = request.QueryString["measurement_id"];
    JsonObject body;
    try
    {
        using var reader = new StreamReader(request.InputStream);
        body = JsonNode.Parse(reader.ReadToEnd()) as JsonObject;
    }
    catch (JsonException)
    {
        body = null;
    }

    if (body is null)
    {
        Console.WriteLine($"{path}: body is not a JSON object, answered 400");
        // GA4's collection endpoints answer 2xx to every request they receive, even a malformed
        // body. This stub answers 400 instead.
        response.StatusCode = 400;
        return;
    }

    if (debug)
    {
        JsonArray messages = Validate(body);
        Console.WriteLine($"debug measurement_id={measurementId}: {messages.Count} validation message(s) {messages.ToJsonString()}");
        response.StatusCode = 200;
        response.ContentType = "application/json";
        using var writer = new StreamWriter(response.OutputStream);
        writer.Write(new JsonObject { ["validationMessages"] = messages }.ToJsonString());
        return;
    }

    // A non-debug body is not validated here: any event is printed whether or not it would pass
    // Validate.
    foreach (JsonNode evt in body["events"] as JsonArray ?? [])
    {
        Console.WriteLine(
            $"collect measurement_id={measurementId} client_id={Text(body["client_id"])} event={Text(evt?["name"])} " +
            $"params={evt?["params"]?.ToJsonString() ?? "{}"} user_properties={body["user_properties"]?.ToJsonString() ?? "{}"}");
    }

    response.StatusCode = 204;
}

static JsonArray Validate(JsonObject body)
{
    // This checks only a few of the rules GA4 validates, so an empty array does not mean GA4 would
    // accept the body.
    var messages = new JsonArray();
    void Add(string fieldPath, string description, string validationCode) =>
        messages.Add(new JsonObject
        {
            ["fieldPath"] = fieldPath,
            ["description"] = description,
            ["validationCode"] = validationCode,
        });

    if (string.IsNullOrEmpty(Text(body["client_id"])))
        Add("client_id", "client_id is required.", "VALUE_REQUIRED");

    var events = body["events"] as JsonArray ?? [];
    for (int i = 0; i < events.Count; i++)
    {
        string name = Text(events[i]?["name"]);
        if (string.IsNullOrEmpty(name))
            Add($"events[{i}].name", "Event name is required.", "VALUE_REQUIRED");
        else if (name.Length > 40 || !Regex.IsMatch(name, "^[A-Za-z][A-Za-z0-9_]*$"))
            Add($"events[{i}].name",
                $"Event name {name} must start with a letter, hold only letters, digits and underscores, and be at most 40 characters.",
                "NAME_INVALID");

        if (events[i]?["params"] is JsonObject parameters && parameters.Count > 25)
            Add($"events[{i}].params", $"Event has {parameters.Count} params; at most 25 are allowed.", "EXCEEDED_MAX_ENTITIES");
    }

    foreach (var property in body["user_properties"] as JsonObject ?? [])
    {
        string value = Text(property.Value?["value"]);
        if (value?.Length > 36)
            Add($"user_properties.{property.Key}.value",
                $"User property value is {value.Length} characters; at most 36 are allowed.", "VALUE_OUT_OF_BOUNDS");
    }

    return messages;
}

static string Text(JsonNode node) => node is JsonValue value && value.TryGetValue(out string text) ? text : null;
