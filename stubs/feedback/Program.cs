// Stands in for the feedback server AppFeedbackService posts to, which this repository does not hold.
// It listens on 127.0.0.1 (--port N, default 8650) at the endpoint's path, takes the POSTed JSON
// feedback, answers 202 for feedback it accepts, 400 for a body it refuses and 404 for another
// path, and writes each accepted body to its output, one JSON line each.
using System.Net;
using System.Text.Json;

const string EndpointPath = "/api/v1/app-feedback";
var at = Array.IndexOf(args, "--port");
var port = at >= 0 && at + 1 < args.Length ? int.Parse(args[at + 1]) : 8650;
using var listener = new HttpListener();
listener.Prefixes.Add($"http://127.0.0.1:{port}/");
listener.Start();
Console.Error.WriteLine($"feedback stand-in: http://127.0.0.1:{port}{EndpointPath}");

while (true)
{
    var context = await listener.GetContextAsync();
    using var reader = new StreamReader(context.Request.InputStream);
    var body = await reader.ReadToEndAsync();
    if (context.Request.Url!.AbsolutePath != EndpointPath)
    {
        context.Response.StatusCode = 404;
    }
    else if ((context.Request.HttpMethod == "POST" ? Refusal(body) : "not a POST") is { } refusal)
    {
        context.Response.StatusCode = 400;
        Console.Error.WriteLine($"refused: {refusal}");
    }
    else
    {
        context.Response.StatusCode = 202;
        Console.WriteLine(JsonSerializer.Serialize(JsonDocument.Parse(body).RootElement));
    }
    context.Response.Close();
}

// Why the body is refused, or null when it is the feedback AppFeedbackService sends: a kind of
// "bug" or "idea", a message of AppFeedbackService.MinMessageLength..MaxMessageLength (3..2000)
// characters, and the other fields present (reply_email and diagnostics may be null).
static string? Refusal(string body)
{
    JsonElement f;
    try
    {
        f = JsonDocument.Parse(body).RootElement;
    }
    catch (JsonException)
    {
        return "not JSON";
    }
    if (f.ValueKind != JsonValueKind.Object)
    {
        return "not a JSON object";
    }
    string? Text(string name) =>
        f.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
    if (Text("kind") is not ("bug" or "idea"))
    {
        return "kind is not bug or idea";
    }
    if (Text("message") is not { Length: >= 3 and <= 2000 })
    {
        return "message is missing or not 3 to 2000 characters";
    }
    foreach (var name in new[] { "app_version", "channel", "ui_language", "os_version", "distribution" })
    {
        if (Text(name) is null)
        {
            return $"{name} is missing";
        }
    }
    foreach (var name in new[] { "reply_email", "diagnostics" })
    {
        if (!f.TryGetProperty(name, out var v) || v.ValueKind is not (JsonValueKind.String or JsonValueKind.Null))
        {
            return $"{name} is missing";
        }
    }
    return null;
}
