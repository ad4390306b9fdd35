/*
 * Converts between bytes and Bech32 text of the form hrp, a '1' separator, data characters and a
 * six-character checksum. Encode regroups bytes into 5-bit values with ConvertBits, computes a
 * checksum over the expanded HRP and those values with CreateChecksum, then maps every value
 * through Charset. Decode runs the same steps in reverse and rejects mixed case, a bad separator,
 * characters outside Charset, a failed checksum or nonzero padding.
 */
namespace BraviVex.Identity;

/// <summary>
/// Bech32 encoding/decoding implementation (BIP-173).
/// </summary>
public static class Bech32
{
    private const string Charset = "qpzry9x8gf2tvdw0s3jn54khce6mua7l";

    private static readonly int[] Generator =
        [0x3B6A57B2, 0x26508E6D, 0x1EA119FA, 0x3D4233DD, 0x2A1462B3];

    /// <summary>
    /// Encode binary data with HRP prefix.
    /// </summary>
    public static string Encode(string hrp, byte[] data)
    {
        ArgumentNullException.ThrowIfNull(hrp);
        ArgumentNullException.ThrowIfNull(data);

        if (hrp.Length == 0)
        {
            throw new ArgumentException("HRP cannot be empty", nameof(hrp));
        }

        // Convert 8-bit data to 5-bit
        var data5 = ConvertBits(data, 8, 5, true);

        // Create checksum
        var checksum = CreateChecksum(hrp.ToLowerInvariant(), data5);

        // Combine HRP + data + checksum
        var result = new char[hrp.Length + 1 + data5.Length + checksum.Length];
        var pos = 0;

        foreach (var c in hrp.ToLowerInvariant())
        {
            result[pos++] = c;
        }

        result[pos++] = '1';

        foreach (var b in data5)
        {
            result[pos++] = Charset[b];
        }

        foreach (var b in checksum)
        {
            result[pos++] = Charset[b];
        }

        return new string(result);
    }

    /// <summary>
    /// Decode Bech32 string to HRP and data bytes.
    /// </summary>
    public static (string Hrp, byte[] Data) Decode(string bech32)
    {
        ArgumentNullException.ThrowIfNull(bech32);

        if (bech32.Length < 8)
        {
            throw new FormatException("Bech32 string too short");
        }

        // Check for mixed case
        var hasLower = bech32.Any(char.IsLower);
        var hasUpper = bech32.Any(char.IsUpper);

        if (hasLower && hasUpper)
        {
            throw new FormatException("Bech32 string has mixed case");
        }

        bech32 = bech32.ToLowerInvariant();

        // Find separator
        var sepPos = bech32.LastIndexOf('1');
        // Below 1 means an empty HRP. Fewer than 6 characters after the separator leave no room
        // for the checksum.
        if (sepPos < 1 || sepPos + 7 > bech32.Length)
        {
            throw new FormatException("Invalid separator position");
        }

        var hrp = bech32[..sepPos];
        var dataStr = bech32[(sepPos + 1)..];

        // Convert data characters to 5-bit values
        var data5 = new byte[dataStr.Length];
        for (var i = 0; i < dataStr.Length; i++)
        {
            var idx = Charset.IndexOf(dataStr[i]);
            if (idx < 0)
            {
                throw new FormatException($"Invalid character '{dataStr[i]}' in data part");
            }

            data5[i] = (byte)idx;
        }

        // Verify checksum
        if (!VerifyChecksum(hrp, data5))
        {
            throw new FormatException("Invalid checksum");
        }

        // Remove checksum (last 6 characters) and convert to bytes
        var data = ConvertBits(data5[..^6], 5, 8, false);
        return (hrp, data);
    }

    /// <summary>
    /// Validate Bech32 string without decoding.
    /// </summary>
    public static bool IsValid(string bech32)
    {
        // Every exception, including null input, is reported as false.
        try
        {
            Decode(bech32);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Regroups a stream of fromBits-wide values into toBits-wide ones, most significant bits
    /// first. acc is a shift register and bits counts its unread low bits. Only bits below maxv are
    /// ever emitted.
    /// </summary>
    private static byte[] ConvertBits(byte[] data, int fromBits, int toBits, bool pad)
    {
        var acc = 0;
        var bits = 0;
        var result = new List<byte>();
        var maxv = (1 << toBits) - 1;

        foreach (var b in data)
        {
            if (b < 0 || b >> fromBits != 0)
            {
                throw new FormatException("Invalid data value");
            }

            acc = (acc << fromBits) | b;
            bits += fromBits;

            while (bits >= toBits)
            {
                bits -= toBits;
                result.Add((byte)((acc >> bits) & maxv));
            }
        }

        if (pad)
        {
            if (bits > 0)
            {
                result.Add((byte)((acc << (toBits - bits)) & maxv));
            }
        }
        else if (bits >= fromBits || ((acc << (toBits - bits)) & maxv) != 0)
        {
            throw new FormatException("Invalid padding");
        }

        return result.ToArray();
    }

    /// <summary>
    /// Folds each 5-bit value into a checksum register that starts at 1. The bits shifted out above
    /// bit 25 select which Generator entries get XORed back in.
    /// </summary>
    private static int Polymod(IEnumerable<byte> values)
    {
        var chk = 1;
        foreach (var v in values)
        {
            var top = chk >> 25;
            chk = ((chk & 0x1FFFFFF) << 5) ^ v;
            for (var i = 0; i < 5; i++)
            {
                if (((top >> i) & 1) != 0)
                {
                    chk ^= Generator[i];
                }
            }
        }

        return chk;
    }

    /// <summary>
    /// Builds the high 3 bits of each HRP character, a zero separator, then the low 5 bits. For
    /// example, "ab" gives [3,3,0,1,2].
    /// </summary>
    private static byte[] HrpExpand(string hrp)
    {
        var result = new byte[hrp.Length * 2 + 1];
        for (var i = 0; i < hrp.Length; i++)
        {
            result[i] = (byte)(hrp[i] >> 5);
            result[i + hrp.Length + 1] = (byte)(hrp[i] & 31);
        }

        result[hrp.Length] = 0;
        return result;
    }

    private static bool VerifyChecksum(string hrp, byte[] data)
    {
        var values = HrpExpand(hrp).Concat(data).ToArray();
        // This holds because CreateChecksum XORs its remainder with 1.
        return Polymod(values) == 1;
    }

    private static byte[] CreateChecksum(string hrp, byte[] data)
    {
        // Six zero slots stand in for the checksum so the remainder covers its positions.
        var values = HrpExpand(hrp).Concat(data).Concat(new byte[6]).ToArray();
        var mod = Polymod(values) ^ 1;

        var result = new byte[6];
        for (var i = 0; i < 6; i++)
        {
            // Splits the 30-bit remainder into six 5-bit values, highest first. For i=0 the shift
            // is 25.
            result[i] = (byte)((mod >> (5 * (5 - i))) & 31);
        }

        return result;
    }
}
