/*
 * Runs the stand-in for the hosted model, image, speech and translation services on its own.
 * Arguments: the proxy port (default 8899) and the Ollama port (default 11434). Point a client at
 * it with HTTPS_PROXY set to the printed proxy address; stop it with Ctrl+C or SIGTERM.
 */
using StandIn;

var proxyPort = args.Length > 0 ? int.Parse(args[0]) : 8899;
var ollamaPort = args.Length > 1 ? int.Parse(args[1]) : 11434;
var server = await StandInServer.StartAsync(proxyPort, ollamaPort);
Console.WriteLine($"HTTPS proxy: {server.ProxyUri}");
Console.WriteLine($"Ollama: {server.OllamaUrl}");

await server.WaitForShutdownAsync();
await server.DisposeAsync();
