// Starts the Lightning stand-in on 127.0.0.1:
//   dotnet run --project stubs/LightningStub -- <port> <btcpay-api-key> <btcpay-store-id> <user> [<user> ...]
using LightningStub;

await using var server = new LightningServer(int.Parse(args[0]), args[3..], args[1], args[2]);
await server.StartAsync();
Console.WriteLine($"Lightning stand-in on https://localhost:{server.Port} (users: {string.Join(", ", args[3..])})");
await server.WaitForShutdownAsync();
