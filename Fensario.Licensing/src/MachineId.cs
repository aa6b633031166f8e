using System.Security.Cryptography;
using System.Text;

namespace Fensario.Licensing;

/// <summary>
/// Kompyuter kodi — mijoz bizga yuboradigan matn (Crockford Base32, defisli guruhlarda),
/// va kalit imzolanadigan 8 baytli iz.
/// </summary>
public static class MachineId
{
    /// <summary>Shu kompyuterning kodi: bir kompyuterda doim bir xil, boshqasida boshqa.</summary>
    public static string Current { get; } = Compute();

    /// <summary>
    /// Koddan 8 baytli iz. Kod qanday yozilgan bo‘lsa ham (katta-kichik harf, defis, bo‘shliq)
    /// bir xil iz chiqadi.
    /// </summary>
    public static byte[] Fingerprint(string machineKey)
    {
        var bare = new string(machineKey.Where(char.IsLetterOrDigit).Select(char.ToUpperInvariant).ToArray());
        return SHA256.HashData(Encoding.UTF8.GetBytes(bare))[..8];
    }

    private static string Compute()
    {
        var parts = new List<string> { Environment.MachineName };
        // The installation id the system keeps, so two PCs with one name still get different codes.
        try
        {
            if (OperatingSystem.IsWindows())
            {
                using var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
                if (key?.GetValue("MachineGuid") is string guid) parts.Add(guid);
            }
            else if (File.Exists("/etc/machine-id"))
                parts.Add(File.ReadAllText("/etc/machine-id").Trim());
        }
        catch { /* the name alone still gives a stable code */ }
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(string.Join("|", parts)));
        // 10 bytes are exactly 16 Base32 characters: four groups of four.
        return Base32.Group(Base32.Encode(hash.AsSpan(0, 10)), 4);
    }
}
