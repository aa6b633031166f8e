using System.Text;

namespace Fensario.Licensing;

/// <summary>
/// Base32 (Crockford) — litsenziya kalitini o‘qishga qulay, o‘xshash belgilarsiz
/// (0/O, 1/I) etalon alifbo bilan kodlash.
/// </summary>
public static class Base32
{
    /// <summary>Etalon alifbo: 32 belgi, I/L/O/U'siz.</summary>
    private const string Alphabet = "0123456789ABCDEFGHJKMNPQRSTVWXYZ";

    /// <summary>Baytlarni Base32 matnga aylantiradi (padding’siz).</summary>
    public static string Encode(ReadOnlySpan<byte> data)
    {
        // Capacity is the Base32 length rounded up: 68 bytes give (544 + 4) / 5 = 109 characters.
        var sb = new StringBuilder((data.Length * 8 + 4) / 5);
        int buffer = 0, bits = 0;
        foreach (var b in data)
        {
            // Only the low bits still unemitted matter; the & 31 mask drops older bits, so the int
            // shifting past 32 bits does not change the output.
            buffer = (buffer << 8) | b;
            bits += 8;
            while (bits >= 5)
            {
                sb.Append(Alphabet[(buffer >> (bits - 5)) & 31]);
                bits -= 5;
            }
        }
        // Leftover bits are left-aligned into a final character and zero-padded: 68 bytes leave 4
        // bits, padded with one zero bit.
        if (bits > 0)
            sb.Append(Alphabet[(buffer << (5 - bits)) & 31]);
        return sb.ToString();
    }

    /// <summary>
    /// Matnni <paramref name="expectedBytes"/> baytga qaytaradi; shakli buzilgan
    /// bo‘lsa <c>null</c>. Harf registri, ajratgichlar (-/_/bo‘shliq) va Crockford’ning
    /// o‘xshash-belgi qoidalari (I/L → 1, O → 0, U → V) hisobga olinadi.
    /// </summary>
    public static byte[]? Decode(string text, int expectedBytes)
    {
        var bytes = new List<byte>(expectedBytes);
        int buffer = 0, bits = 0;
        foreach (var raw in text)
        {
            // Separators are skipped anywhere, so grouped keys with dashes or pasted line breaks
            // decode the same as the bare string.
            if (raw is '-' or '_' or ' ' or '\t' or '\r' or '\n')
                continue; // ajratgich
            char c = char.ToUpperInvariant(raw) switch
            {
                'I' or 'L' => '1',
                'O' => '0',
                'U' => 'V',
                var u => u,
            };
            int v = Alphabet.IndexOf(c);
            if (v < 0)
                return null; // noto‘g‘ri belgi
            buffer = (buffer << 5) | v;
            bits += 5;
            if (bits >= 8)
            {
                bytes.Add((byte)((buffer >> (bits - 8)) & 0xFF));
                bits -= 8;
            }
        }
        // Trailing pad bits under 8 are dropped; a wrong character count gives a different byte
        // count and so null rather than a truncated array.
        return bytes.Count == expectedBytes ? bytes.ToArray() : null;
    }

    /// <summary>
    /// Belgilarni <paramref name="size"/> tadan defis bilan guruhlaydi —
    /// inson uchun o‘qish oson.
    /// </summary>
    public static string Group(string s, int size)
    {
        var sb = new StringBuilder(s.Length + s.Length / size);
        for (int i = 0; i < s.Length; i++)
        {
            // A dash goes before every size-th character, so "ABCDEFGHIJK" with size 5 becomes
            // "ABCDE-FGHIJ-K".
            if (i > 0 && i % size == 0)
                sb.Append('-');
            sb.Append(s[i]);
        }
        return sb.ToString();
    }
}
