// Starts the ENS JSON-RPC stand-in: dotnet run --project stubs/EnsRpc -- <port> <records.json>
// records.json: { "alice.eth": { "bravivex": "dml1...", "bravivex.enckey": "0x..." } }
using System.Text.Json;
using EnsRpc;

using var node = new EnsRpcNode(int.Parse(args[0]));
var records = JsonSerializer.Deserialize<Dictionary<string, Dictionary<string, string>>>(File.ReadAllText(args[1]))!;
foreach (var (name, texts) in records)
    node.AddName(name, texts);
node.Start();
Console.WriteLine($"ENS JSON-RPC stand-in on {node.Url} with {records.Count} names");
await Task.Delay(Timeout.Infinite);
