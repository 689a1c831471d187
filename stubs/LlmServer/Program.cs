// Stand-in for the LLM service: serves POST /v1/chat/completions on 127.0.0.1.
// Usage: dotnet run --project stubs/LlmServer -- --port 5077 [--key KEY]
using LlmServer;

var port = 5077;
string? key = null;
for (var i = 0; i + 1 < args.Length; i += 2)
{
    if (args[i] == "--port")
        port = int.Parse(args[i + 1]);
    else if (args[i] == "--key")
        key = args[i + 1];
}

using var server = ChatCompletionServer.Start(port, key);
Console.WriteLine($"LLM stand-in listening on {server.Endpoint}{(key is null ? "" : " (Bearer key required)")}");
await Task.Delay(Timeout.Infinite);
