// Stand-in for an Ethereum JSON-RPC node (none can be had here). It answers only the two eth_call
// requests EnsResolver makes: the ENS registry's resolver(bytes32) and a resolver's
// text(bytes32,string), from the name records it is given. Every other call gets a JSON-RPC error.
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Org.BouncyCastle.Crypto.Digests;

namespace EnsRpc;

public sealed class EnsRpcNode : IDisposable
{
    /// <summary>The resolver address this node reports for every name it holds.</summary>
    public const string ResolverAddress = "0x4976fb03c32e5b8cfe2b6ccb31c09ba78ebaba41";

    private const string ResolverSelector = "0178b8bf"; // resolver(bytes32)
    private const string TextSelector = "59d1d43c";     // text(bytes32,string)

    private readonly Dictionary<string, Dictionary<string, string>> _recordsByNode = new();
    private readonly HttpListener _listener = new();

    public EnsRpcNode(int port)
    {
        Url = $"http://127.0.0.1:{port}/";
        _listener.Prefixes.Add(Url);
    }

    public string Url { get; }

    /// <summary>Gives a name its text records (key to value).</summary>
    public void AddName(string name, Dictionary<string, string> textRecords) =>
        _recordsByNode[Convert.ToHexString(NameHash(name)).ToLowerInvariant()] = textRecords;

    public void Start()
    {
        _listener.Start();
        _ = Task.Run(async () =>
        {
            while (_listener.IsListening)
            {
                try { Answer(await _listener.GetContextAsync()); }
                catch (Exception) when (!_listener.IsListening) { }
            }
        });
    }

    private void Answer(HttpListenerContext context)
    {
        using var reader = new StreamReader(context.Request.InputStream);
        var request = JsonNode.Parse(reader.ReadToEnd())!;
        var response = new JsonObject { ["jsonrpc"] = "2.0", ["id"] = request["id"]?.DeepClone() };
        var data = (string?)request["params"]?[0]?["data"] ?? (string?)request["params"]?[0]?["input"];
        var result = (string?)request["method"] == "eth_call" && data != null ? Call(data[2..].ToLowerInvariant()) : null;
        if (result != null)
            response["result"] = "0x" + result;
        else
            response["error"] = new JsonObject { ["code"] = -32601, ["message"] = "not supported by this stand-in" };

        var bytes = Encoding.UTF8.GetBytes(response.ToJsonString());
        context.Response.ContentType = "application/json";
        context.Response.OutputStream.Write(bytes);
        context.Response.Close();
    }

    private string? Call(string data)
    {
        var node = data.Substring(8, 64);
        _recordsByNode.TryGetValue(node, out var records);
        if (data.StartsWith(ResolverSelector))
            return (records == null ? "" : ResolverAddress[2..]).PadLeft(64, '0');
        if (!data.StartsWith(TextSelector))
            return null;

        // ABI: node, offset of the key, then the key's length and bytes.
        var keyOffset = Convert.ToInt32(data.Substring(72, 64), 16) * 2 + 8;
        var keyLength = Convert.ToInt32(data.Substring(keyOffset, 64), 16);
        var key = Encoding.UTF8.GetString(Convert.FromHexString(data.Substring(keyOffset + 64, keyLength * 2)));
        var value = Encoding.UTF8.GetBytes(records != null && records.TryGetValue(key, out var text) ? text : "");
        var padded = new byte[(value.Length + 31) / 32 * 32];
        value.CopyTo(padded, 0);
        return Word(32) + Word(value.Length) + Convert.ToHexString(padded).ToLowerInvariant();
    }

    private static string Word(int value) => value.ToString("x").PadLeft(64, '0');

    /// <summary>ENS namehash: keccak256 over the labels from the right.</summary>
    private static byte[] NameHash(string name)
    {
        var node = new byte[32];
        foreach (var label in name.ToLowerInvariant().Split('.').Reverse())
            node = Keccak(node.Concat(Keccak(Encoding.UTF8.GetBytes(label))).ToArray());
        return node;
    }

    private static byte[] Keccak(byte[] input)
    {
        var digest = new KeccakDigest(256);
        digest.BlockUpdate(input, 0, input.Length);
        var output = new byte[32];
        digest.DoFinal(output, 0);
        return output;
    }

    public void Dispose() => _listener.Close();
}
