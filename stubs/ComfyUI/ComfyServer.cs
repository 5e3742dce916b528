// Stand-in for a local ComfyUI server, which can't be had here: it answers only the calls that
// CardStudio's ComfyUiArtProvider makes (GET /system_stats, POST /prompt, GET /history/{id},
// GET /view) and, instead of running a model, draws each prompt's text into a PNG whose colours
// come from the prompt, so two prompts give two different pictures.
using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using SkiaSharp;

namespace ComfyUI.StandIn;

public sealed class ComfyServer : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly ConcurrentDictionary<string, byte[]> _images = new();
    private readonly ConcurrentDictionary<string, string> _history = new();

    public ComfyServer(int port)
    {
        _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        _listener.Start();
        _ = Task.Run(ServeAsync);
    }

    public static void Main(string[] args)
    {
        var port = args.Length > 0 ? int.Parse(args[0]) : 8188;
        using var server = new ComfyServer(port);
        Console.WriteLine($"ComfyUI stand-in listening on http://127.0.0.1:{port}/ (Ctrl+C stops it)");
        Thread.Sleep(Timeout.Infinite);
    }

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch (Exception ex) when (ex is HttpListenerException or ObjectDisposedException) { return; }
            try { Answer(context); }
            catch (Exception ex) { Write(context.Response, 500, "text/plain", Encoding.UTF8.GetBytes(ex.Message)); }
        }
    }

    private void Answer(HttpListenerContext context)
    {
        var request = context.Request;
        var path = request.Url!.AbsolutePath;
        if (request.HttpMethod == "GET" && path == "/system_stats")
        {
            WriteJson(context.Response, new JsonObject { ["system"] = new JsonObject { ["os"] = "stand-in" } });
        }
        else if (request.HttpMethod == "POST" && path == "/prompt")
        {
            using var reader = new StreamReader(request.InputStream);
            var workflow = JsonNode.Parse(reader.ReadToEnd())?["prompt"]?.AsObject() ?? throw new InvalidDataException("no prompt");
            // The positive prompt is the text of the encoder wired into the sampler's "positive" input.
            var sampler = workflow.First(n => (string?)n.Value?["class_type"] == "KSampler").Value!;
            var positive = (string?)sampler["inputs"]?["positive"]?[0] ?? "";
            var text = (string?)workflow[positive]?["inputs"]?["text"] ?? "";
            var id = Guid.NewGuid().ToString();
            var file = $"ComfyUI_{id[..8]}.png";
            _images[file] = Draw(text);
            _history[id] = file;
            WriteJson(context.Response, new JsonObject { ["prompt_id"] = id, ["number"] = _history.Count });
        }
        else if (request.HttpMethod == "GET" && path.StartsWith("/history/"))
        {
            var id = Uri.UnescapeDataString(path["/history/".Length..]);
            var body = new JsonObject();
            if (_history.TryGetValue(id, out var file))
                body[id] = new JsonObject { ["outputs"] = new JsonObject { ["9"] = new JsonObject { ["images"] = new JsonArray(new JsonObject { ["filename"] = file, ["subfolder"] = "", ["type"] = "output" }) } } };
            WriteJson(context.Response, body);
        }
        else if (request.HttpMethod == "GET" && path == "/view" && _images.TryGetValue(request.QueryString["filename"] ?? "", out var png))
        {
            Write(context.Response, 200, "image/png", png);
        }
        else
        {
            Write(context.Response, 404, "text/plain", Encoding.UTF8.GetBytes("not found"));
        }
    }

    private static byte[] Draw(string prompt)
    {
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(prompt));
        using var bitmap = new SKBitmap(512, 512);
        using (var canvas = new SKCanvas(bitmap))
        {
            using var gradient = SKShader.CreateLinearGradient(new SKPoint(0, 0), new SKPoint(512, 512),
                [new SKColor(hash[0], hash[1], hash[2]), new SKColor(hash[3], hash[4], hash[5])], SKShaderTileMode.Clamp);
            canvas.DrawRect(0, 0, 512, 512, new SKPaint { Shader = gradient });
            using var font = new SKFont(SKTypeface.Default, 28);
            using var ink = new SKPaint { Color = SKColors.White, IsAntialias = true };
            var y = 60f;
            foreach (var line in Wrap(prompt, 30))
            {
                canvas.DrawText(line, 24, y, SKTextAlign.Left, font, ink);
                y += 36;
            }
        }
        using var data = bitmap.Encode(SKEncodedImageFormat.Png, 100);
        return data.ToArray();
    }

    private static IEnumerable<string> Wrap(string text, int width)
    {
        var line = new StringBuilder();
        foreach (var word in text.Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            if (line.Length > 0 && line.Length + word.Length >= width) { yield return line.ToString(); line.Clear(); }
            line.Append(line.Length > 0 ? " " : "").Append(word);
        }
        if (line.Length > 0) yield return line.ToString();
    }

    private static void WriteJson(HttpListenerResponse response, JsonNode body) =>
        Write(response, 200, "application/json", Encoding.UTF8.GetBytes(body.ToJsonString()));

    private static void Write(HttpListenerResponse response, int status, string type, byte[] body)
    {
        response.StatusCode = status;
        response.ContentType = type;
        response.OutputStream.Write(body);
        response.Close();
    }

    public void Dispose() => _listener.Close();
}
