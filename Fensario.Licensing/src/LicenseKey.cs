using System.Buffers.Binary;
using System.Security.Cryptography;

namespace Fensario.Licensing;

/// <summary>
/// Litsenziya kaliti — ECDSA P-256 bilan imzolanadi, dasturda faqat ochiq kalit
/// bilan tekshiriladi.
///
/// Shakli (Crockford Base32, defisli guruhlarda):
/// <c>VERSIYA(1B) · QIYMAT(2B) · SERIYA(1B) · IMZO(64B)</c> = 68 bayt.
/// Imzo <c>VERSIYA · kompyuter izi · QIYMAT · SERIYA</c> ustidan olinadi.
/// </summary>
public static class LicenseKey
{
    /// <summary>Hujjat kvotali kalit versiyasi.</summary>
    private const byte VersionQuota = 2;
    /// <summary>Sanaga muddatli kalit versiyasi.</summary>
    private const byte VersionDate = 1;
    /// <summary>VERSIYA(1) + QIYMAT(2) + SERIYA(1) + IMZO(64).</summary>
    private const int BlobBytes = 1 + 2 + 1 + 64;
    /// <summary>Yozuvdagi "cheksiz" belgisi.</summary>
    private const ushort NoLimit = ushort.MaxValue;

    /// <summary>Bitta kalit ko‘tarishi mumkin bo‘lgan eng ko‘p hujjat — <see cref="NoLimit"/> bilan to‘qnashmasin.</summary>
    public const int MaxDocs = ushort.MaxValue - 1;   // 65534

    /// <summary>Imzoni tekshiruvchi ochiq kalit (P-256, SPKI, base64).</summary>
    public const string PublicKeyBase64 =
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAE+vzk+vQe2phg1Fc/E3SkgX8jovdlf6QeeIvHfqsqyIqrxOMF4qy2xfsUpUBQWhxL68QH8fnkp8BC5rpvEACpQw==";

    /// <summary>
    /// Hujjat kvotali kalit yasaydi, imzolaydi, base32 + guruh.
    /// </summary>
    /// <param name="machineKey">Shu kompyuterning "kitobchasi" (MachineId.Current).</param>
    /// <param name="docs">Hujjatlar soni (1 … <see cref="MaxDocs"/>); yoki <c>null</c> = cheksiz.</param>
    /// <param name="serial">Kalitning seriya raqami.</param>
    /// <param name="privateKey">Imzolovchi maxfiy kalit (P-256).</param>
    public static string Issue(string machineKey, int? docs, byte serial, ECDsa privateKey)
    {
        // Runs before signing, so an out-of-range quota throws and no key is produced.
        ushort value = DocsToValue(docs);
        // The fingerprint is signed but not stored in the key; validation rebuilds it from the
        // local machine, which is how a key is bound to one machine.
        byte[] blob = Payload(VersionQuota, MachineId.Fingerprint(machineKey), value, serial);
        byte[] sig = privateKey.SignData(blob, HashAlgorithmName.SHA256);
        // The span from byte 4 holds exactly 64 signature bytes, so any other signature length
        // would break the fixed 68-byte layout.
        if (sig.Length != 64)
            throw new InvalidOperationException("Kutilmagan imzo uzunligi — P-256 kutilgan edi.");

        byte[] full = new byte[BlobBytes];
        full[0] = VersionQuota;
        // QIYMAT is big-endian, matching the order Payload writes for signing.
        full[1] = (byte)(value >> 8);
        full[2] = (byte)(value & 0xFF);
        full[3] = serial;
        sig.CopyTo(full, 4);
        return Base32.Group(Base32.Encode(full), 5);
    }

    /// <summary>
    /// Kalitni tekshiradi: shakli, versiyasi, imzosi, shu kompyuterga mosligi.
    /// <paramref name="info"/> — muddat (<c>null</c> = muddatsiz)
    /// yoki hujjatlar soni (<c>null</c> = cheksiz).
    /// </summary>
    public static bool TryValidate(string? key, string machineKey, out LicenseInfo info, out LicenseFault fault)
    {
        info = new LicenseInfo(null, null, 0);
        fault = LicenseFault.None;

        // A missing key becomes an empty string, which decodes to zero bytes and so is reported as
        // Malformed.
        var full = Base32.Decode(key ?? "", BlobBytes);
        if (full is null)
        {
            fault = LicenseFault.Malformed;
            return false;
        }

        byte version = full[0];
        if (version is not (VersionQuota or VersionDate))
        {
            fault = LicenseFault.WrongVersion;
            return false;
        }

        ushort value = (ushort)((full[1] << 8) | full[2]);
        byte serial = full[3];
        var blob = Payload(version, MachineId.Fingerprint(machineKey), value, serial);

        try
        {
            using var ecdsa = ECDsa.Create();
            ecdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(PublicKeyBase64), out _);
            // The machine is not stored in the key, so a signature mismatch cannot be told apart
            // from a forged key; both are reported as WrongMachine.
            if (!ecdsa.VerifyData(blob, full.AsSpan(4), HashAlgorithmName.SHA256))
            {
                fault = LicenseFault.WrongMachine;
                return false;
            }
        }
        catch
        {
            fault = LicenseFault.Unverifiable;
            return false;
        }

        // For a date key, value is days from Epoch: 366 means 2021-01-01. NoLimit means no expiry
        // in either version.
        info = version != VersionQuota
            ? new LicenseInfo(value == NoLimit ? null : (DateOnly?)Epoch.AddDays(value), null, 0)
            : new LicenseInfo(null, value == NoLimit ? null : (int?)value, serial);
        return true;
    }

    /// <summary>Imzolanadigan ma’lumot: version ‖ fp ‖ value_be ‖ serial.</summary>
    private static byte[] Payload(byte version, byte[] fingerprint, ushort value, byte serial)
    {
        // Layout is version(1) · fingerprint(8) · value(2) · serial(1); the fingerprint is assumed
        // to be 8 bytes.
        var blob = new byte[1 + 8 + 2 + 1];
        blob[0] = version;
        fingerprint.CopyTo(blob, 1);
        BinaryPrimitives.WriteUInt16BigEndian(blob.AsSpan(9, 2), value);
        blob[11] = serial;
        return blob;
    }

    /// <summary>Hujjat sonini imzolanadigan raqamga aylantiradi (<c>null</c> → <see cref="NoLimit"/>), chegaralarini tekshirib.</summary>
    private static ushort DocsToValue(int? docs)
    {
        if (docs is not { } d)
            return NoLimit;
        // MaxDocs stops at 65534 so a real quota never equals NoLimit and is never read back as
        // unlimited.
        if (d < 1 || d > MaxDocs)
            throw new ArgumentOutOfRangeException(nameof(docs),
                $"Hujjatlar soni 1 va {MaxDocs} oralig'ida bo'lishi kerak.");
        return (ushort)d;
    }

    /// <summary>Muddat hisobi boshlanadigan sana.</summary>
    private static readonly DateOnly Epoch = new(2020, 1, 1);
}
