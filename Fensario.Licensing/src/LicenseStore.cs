using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace Fensario.Licensing;

/// <summary>
/// Litsenziya holati fayli. Har bir yozuv shu kompyuter kaliti bilan muhrlanadi, shuning uchun
/// qo‘lda o‘zgartirilgan yoki boshqa kompyuterdan ko‘chirilgan yozuv "buzilgan" bo‘lib o‘qiladi.
/// Sanoqlarning zaxira nusxalari (anchor) alohida faylda turadi: holat fayli o‘chirilsa ham
/// sanoq kamaymaydi.
/// </summary>
public sealed class LicenseStore
{
    private const string TrialAnchor = "TrialStart";

    private readonly byte[] _seal;
    private readonly string _anchorPath;
    /// <summary>Yozuv nomi → "qiymat(base64)\tmuhr", fayldagidek.</summary>
    private readonly Dictionary<string, string> _records;

    /// <summary>Holat fayli yo‘li.</summary>
    public string Path_ { get; }

    /// <param name="dbPath">Holat fayli; <c>null</c> — foydalanuvchi profilidagi standart joy.</param>
    public LicenseStore(string machineKey, string? dbPath)
    {
        _seal = SHA256.HashData(Encoding.UTF8.GetBytes("Fensario.LicenseStore|" + machineKey));
        if (dbPath is null)
        {
            Path_ = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Fensario", "license.dat");
            // The anchors live under another profile folder, so wiping the state folder leaves them.
            _anchorPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Fensario", "anchor.dat");
        }
        else
        {
            Path_ = Path.GetFullPath(dbPath);
            _anchorPath = Path_ + ".anchor";
        }
        Directory.CreateDirectory(Path.GetDirectoryName(Path_)!);
        Directory.CreateDirectory(Path.GetDirectoryName(_anchorPath)!);
        // Opening for writing proves the file is usable: a folder in its place or a denied file throws here.
        using (new FileStream(Path_, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.Read)) { }
        _records = Load(Path_);
    }

    /// <summary>Yozuv qiymati; yo‘q bo‘lsa <c>null</c>. Muhri mos kelmasa — <paramref name="damaged"/>.</summary>
    public string? Get(string name, out bool damaged)
    {
        damaged = false;
        if (!_records.TryGetValue(name, out var raw)) return null;
        var value = Unseal(name, raw);
        damaged = value is null;
        return value;
    }

    public void Set(string name, string value)
    {
        _records[name] = Seal(name, value);
        Save(Path_, _records);
    }

    /// <summary>Zaxira sanoq; yo‘q yoki buzilgan bo‘lsa 0.</summary>
    public int ReadAnchorCount(string name)
    {
        return Load(_anchorPath).TryGetValue(name, out var raw)
               && int.TryParse(Unseal(name, raw), NumberStyles.Integer, CultureInfo.InvariantCulture, out int n) ? n : 0;
    }

    public void WriteAnchorCount(string name, int count)
    {
        WriteAnchorRecord(name, count.ToString(CultureInfo.InvariantCulture));
    }

    /// <summary>Sinov boshlangan vaqtning zaxira nusxasi; yo‘q yoki buzilgan bo‘lsa <c>null</c>.</summary>
    public DateTime? ReadAnchor()
    {
        return Load(_anchorPath).TryGetValue(TrialAnchor, out var raw)
               && DateTime.TryParse(Unseal(TrialAnchor, raw), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var d)
            ? d : null;
    }

    public void WriteAnchor(DateTime start)
    {
        WriteAnchorRecord(TrialAnchor, start.ToString("O"));
    }

    /// <summary>Kalit bo‘yicha sarflangan hujjatlar yozuvi nomi.</summary>
    public static string PaidUsed(string keyTag) => "paid_used_" + keyTag;

    /// <summary>Kalit bo‘yicha zaxira sanoq nomi.</summary>
    public static string PaidAnchor(string keyTag) => "Paid_" + keyTag;

    private void WriteAnchorRecord(string name, string value)
    {
        var anchors = Load(_anchorPath);
        anchors[name] = Seal(name, value);
        Save(_anchorPath, anchors);
    }

    private string Seal(string name, string value)
    {
        return Convert.ToBase64String(Encoding.UTF8.GetBytes(value)) + "\t" + Mac(name, value);
    }

    /// <summary>Muhri to‘g‘ri bo‘lsa qiymat, aks holda <c>null</c>.</summary>
    private string? Unseal(string name, string raw)
    {
        var parts = raw.Split('\t');
        if (parts.Length != 2) return null;
        string value;
        try { value = Encoding.UTF8.GetString(Convert.FromBase64String(parts[0])); }
        catch (FormatException) { return null; }
        return CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(Mac(name, value)), Encoding.ASCII.GetBytes(parts[1]))
            ? value : null;
    }

    private string Mac(string name, string value)
    {
        return Convert.ToHexString(HMACSHA256.HashData(_seal, Encoding.UTF8.GetBytes(name + "\n" + value)));
    }

    private static Dictionary<string, string> Load(string path)
    {
        var records = new Dictionary<string, string>(StringComparer.Ordinal);
        if (!File.Exists(path)) return records;
        foreach (var line in File.ReadAllLines(path))
        {
            // A line broken by hand keeps its name, so the record reads back damaged rather than missing.
            int tab = line.IndexOf('\t');
            if (tab > 0) records[line[..tab]] = line[(tab + 1)..];
            else if (line.Length > 0) records[line] = "";
        }
        return records;
    }

    private static void Save(string path, Dictionary<string, string> records)
    {
        var tmp = path + ".tmp";
        File.WriteAllLines(tmp, records.Select(kv => kv.Key + "\t" + kv.Value));
        File.Move(tmp, path, overwrite: true);
    }
}
