// Part of the Lightning stand-in (see LightningStub.cs): writes BOLT11 invoices with the payment
// hash (p), payment secret (s) and description hash (h) fields; no node signature, which
// nothing here checks.

namespace LightningStub;

/// <summary>
/// Writes a bech32 string with the lnbc prefix and the amount in nano-BTC when the millisatoshis
/// divide by 100 (150000 becomes lnbc1500n), else in pico-BTC; then come seven 5-bit timestamp
/// words, the three tagged fields, and a six-word checksum.
/// </summary>
public static class Bolt11
{
    private const string Charset = "qpzry9x8gf2tvdw0s3jn54khce6mua7l";

    public static string Encode(long amountMsats, byte[] paymentHash, byte[] paymentSecret, byte[] descriptionHash)
    {
        var hrp = amountMsats % 100 == 0 ? $"lnbc{amountMsats / 100}n" : $"lnbc{amountMsats * 10}p";
        var data = new List<byte>();
        var timestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        for (var i = 6; i >= 0; i--)
            data.Add((byte)((timestamp >> (i * 5)) & 31));
        AddField(data, 'p', paymentHash);
        AddField(data, 's', paymentSecret);
        AddField(data, 'h', descriptionHash);

        var checksum = Checksum(hrp, data);
        return hrp + "1" + new string(data.Concat(checksum).Select(v => Charset[v]).ToArray());
    }

    private static void AddField(List<byte> data, char type, byte[] value)
    {
        var words = ConvertBits(value, 8, 5);
        data.Add((byte)Charset.IndexOf(type));
        data.Add((byte)(words.Count >> 5));
        data.Add((byte)(words.Count & 31));
        data.AddRange(words);
    }

    private static List<byte> ConvertBits(IEnumerable<byte> values, int fromBits, int toBits)
    {
        int acc = 0, bits = 0;
        var result = new List<byte>();
        foreach (var value in values)
        {
            acc = (acc << fromBits) | value;
            bits += fromBits;
            for (; bits >= toBits; bits -= toBits)
                result.Add((byte)((acc >> (bits - toBits)) & ((1 << toBits) - 1)));
        }
        if (bits > 0)
            result.Add((byte)((acc << (toBits - bits)) & ((1 << toBits) - 1)));
        return result;
    }

    private static IEnumerable<byte> Checksum(string hrp, List<byte> data)
    {
        var values = hrp.Select(c => (byte)(c >> 5)).Append((byte)0).Concat(hrp.Select(c => (byte)(c & 31)))
            .Concat(data).Concat(new byte[6]);
        uint chk = 1;
        uint[] generator = [0x3b6a57b2, 0x26508e6d, 0x1ea119fa, 0x3d4233dd, 0x2a1462b3];
        foreach (var value in values)
        {
            var top = chk >> 25;
            chk = ((chk & 0x1ffffff) << 5) ^ value;
            for (var i = 0; i < 5; i++)
                if (((top >> i) & 1) != 0)
                    chk ^= generator[i];
        }
        chk ^= 1;
        return Enumerable.Range(0, 6).Select(i => (byte)((chk >> (5 * (5 - i))) & 31));
    }
}
