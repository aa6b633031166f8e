using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace Fensario.Licensing;

/// <summary>
/// Holat mashinasi — dasturdagi yagona nuqta: kalit, hujjat kvotasi,
/// muddat, sinov ishga tushirishlari va soat orqaga surilishini tekshiradi.
/// </summary>
public sealed class LicenseManager
{
    /// <summary>Sinov davrida ruxsat etilgan ishga tushirishlar soni.</summary>
    public const int TrialRuns = 15;

    /// <summary>Shu kompyuterning "kitobchasi".</summary>
    private readonly string _machineKey;

    /// <summary>Holatni saqlovchi. Ochib bo‘lmasa <c>null</c>.</summary>
    private readonly LicenseStore? _store;

    /// <summary>Nega ochilmaganini ushlaydi — <see cref="LicenseState"/> ichida chiqadi.</summary>
    private readonly string? _openError;

    /// <param name="dbPath">Holat fayli yo‘li; <c>null</c> — standart joy.</param>
    public LicenseManager(string? dbPath = null)
    {
        _machineKey = MachineId.Current;
        // A store failure is kept rather than thrown, so the app still starts and every call
        // reports Error with the message.
        try { _store = new LicenseStore(_machineKey, dbPath); }
        catch (Exception e) { _openError = e.Message; }
    }

    /// <summary>Shu kompyuterning "kitobchasi" — ilova uchun qiymat.</summary>
    public string MachineKey => _machineKey;

    /// <summary>Tekshiradi, hech narsa sarflamaydi.</summary>
    public LicenseState Evaluate()
    {
        return Evaluate(burnTrial: false);
    }

    /// <summary>Tekshiradi va bitta ishga tushirishni (yoki kvotadan bitta hujjatni) sarflaydi.</summary>
    public LicenseState Consume()
    {
        return Evaluate(burnTrial: true);
    }

    /// <param name="burnTrial">
    /// <c>true</c> — sinov ishga tushirishi yoki kvotadan bitta hujjat sarflanadi.
    /// </param>
    private LicenseState Evaluate(bool burnTrial)
    {
        if (_store is null)
        {
            return new LicenseState(LicenseStatus.Error, 0, null, _machineKey,
                                    LicenseFault.StoreError, _openError ?? "", 0, null);
        }

        var now = DateTime.UtcNow;
        var today = DateOnly.FromDateTime(now);

        var key = _store.Get("license_key", out bool keyDamaged);
        if (keyDamaged)
            return Tampered();

        if (key is not null && key.Length > 0)
        {
            if (!LicenseKey.TryValidate(key, _machineKey, out var info, out var fault))
                return new LicenseState(LicenseStatus.Tampered, 0, null, _machineKey,
                                        fault, "", 0, null);
            // The clock is checked only on the key path; a rollback or damaged last_seen record
            // blocks even a valid key.
            if (!StampClock(now, out bool rolledBack) || rolledBack)
                return Tampered();

            if (info.Docs is { } docs)             // hujjat kvotali kalit
            {
                string ktag = KeyTag(key);
                // Usage is counted per key tag, so activating a new key starts from that key's own
                // counter.
                int kused = PaidUsed(ktag);
                // At zero remaining, nothing more is written, so the stored count never goes past
                // the quota.
                if (burnTrial && kused < docs)
                {
                    kused++;
                    _store.Set(LicenseStore.PaidUsed(ktag), kused.ToString(CultureInfo.InvariantCulture));
                    // The anchor copy is written with the record; reads take the larger of the
                    // two, so deleting one does not lower the count.
                    _store.WriteAnchorCount(LicenseStore.PaidAnchor(ktag), kused);
                }
                int kremain = Math.Max(0, docs - kused);
                if (kremain <= 0)
                {
                    return new LicenseState(LicenseStatus.QuotaSpent, 0, null, _machineKey,
                                            LicenseFault.QuotaSpent, "", 0, docs);
                }
                return new LicenseState(LicenseStatus.Licensed, int.MaxValue, null, _machineKey,
                                        LicenseFault.None, "", kremain, docs);
            }

            if (info.Expiry is not { } d)          // muddatsiz kalit
            {
                return new LicenseState(LicenseStatus.Licensed, int.MaxValue, null, _machineKey,
                                        LicenseFault.None, "", int.MaxValue, null);
            }

            // A key expiring today gives days = 0 and stays Licensed until the next UTC day.
            int days = d.DayNumber - today.DayNumber;
            if (days < 0)                          // muddatli kalit — muddati o‘tgan
            {
                return new LicenseState(LicenseStatus.LicenseExpired, 0, d, _machineKey,
                                        LicenseFault.None, "", 0, null);
            }
            return new LicenseState(LicenseStatus.Licensed, days, d, _machineKey,
                                    LicenseFault.None, "", int.MaxValue, null);
        }

        // Kalit yo'q → sinov.
        var runs = _store.Get("trial_runs", out bool runsDamaged);
        if (runsDamaged)
            return Tampered();

        // Yozuv va zaxira nusxadan kattasi olinadi — sanoq orqaga qaytmaydi.
        int used = Math.Max(ParseRuns(runs), _store.ReadAnchorCount("Sessions"));

        // Evaluate reads without burning; only Consume increases the count, and never past
        // TrialRuns.
        if (burnTrial && used < TrialRuns)
        {
            used++;
            _store.Set("trial_runs", used.ToString(CultureInfo.InvariantCulture));
            _store.WriteAnchorCount("Sessions", used);
        }

        // Sinov boshlangan vaqt birinchi marta yoziladi.
        if (_store.Get("trial_start", out bool trialStartDamaged) == null)
        {
            _store.Set("trial_start", now.ToString("O"));
            // The anchor is written only if missing, so deleting trial_start does not move an
            // existing anchor.
            if (_store.ReadAnchor() == null)
                _store.WriteAnchor(now);
        }

        int remaining = Math.Max(0, TrialRuns - used);
        if (remaining <= 0)
        {
            return new LicenseState(LicenseStatus.TrialExpired, 0, null, _machineKey, LicenseFault.None, "", 0, null);
        }

        return new LicenseState(LicenseStatus.Trial, 0, null, _machineKey, LicenseFault.None, "", remaining, null);
    }

    /// <summary>
    /// Kalitni tekshiradi va saqlaydi. Muddati o‘tgan kalit rad etiladi.
    /// </summary>
    public LicenseState Activate(string? key)
    {
        if (_store is null)
        {
            return new LicenseState(LicenseStatus.Error, 0, null, _machineKey,
                                    LicenseFault.StoreError, _openError ?? "", 0, null);
        }

        // An invalid key leaves any stored key unchanged and reports the fault under TrialExpired
        // status.
        if (!LicenseKey.TryValidate(key ?? "", _machineKey, out var info, out var fault))
        {
            return new LicenseState(LicenseStatus.TrialExpired, 0, null, _machineKey, fault, "", 0, null);
        }

        // Muddati o‘tgan kalit saqlanmaydi.
        if (info.Expiry is { } d && d < DateOnly.FromDateTime(DateTime.UtcNow))
        {
            return new LicenseState(LicenseStatus.LicenseExpired, 0, d, _machineKey, LicenseFault.KeyExpired, "", 0, null);
        }

        // Stored trimmed; the tag still differs for differently grouped text, since KeyTag
        // regroups only keys that decode.
        _store.Set("license_key", Normalize(key!));
        _store.Set("activated_at", DateTime.UtcNow.ToString("O"));
        return Evaluate();
    }

    /// <summary>
    /// Kvotali kalit uchun sarflangan hujjatlar sonini server bilan sinxronlaydi.
    /// Server kattaroq son qaytarsa, mahalliy son oshiriladi. Har doim yangi holat qaytaradi.
    /// </summary>
    /// <param name="appVersion">Serverga bildiriladigan versiya.</param>
    public async Task<LicenseState> SyncAsync(string appVersion, CancellationToken ct = default)
    {
        var state = Evaluate();
        if (_store is null || !ServerConfig.Enabled)
            return state;
        string? key = _store.Get("license_key", out bool keyDamaged);
        if (keyDamaged || key is null || key.Length == 0)
            return state;
        if (!LicenseKey.TryValidate(key, _machineKey, out var info, out _))
            return state;

        // Only quota keys are synced; date and unlimited keys return the local state.
        if (info.Docs is null) return state;    // kvotasiz kalit sinxronlanmaydi

        string tag = KeyTag(key);
        var sync = new LicenseSync(_machineKey, appVersion);
        var result = await sync.PushAsync(tag, PaidUsed(tag), ct).ConfigureAwait(false);
        if (!result.Reached || result.Used is not { } used) return state;

        // The server can only raise the local count, never lower it, so both sources stay
        // monotonic.
        if (used > PaidUsed(tag))
        {
            _store.Set(LicenseStore.PaidUsed(tag), used.ToString(CultureInfo.InvariantCulture));
            _store.WriteAnchorCount(LicenseStore.PaidAnchor(tag), used);
        }
        _store.Set("last_sync", DateTime.UtcNow.ToString("O"));
        return Evaluate();
    }

    /// <summary>Holat faylining yo‘li — ko‘rsatish uchun.</summary>
    public string StorePath => _store?.Path_ ?? "—";

    // ── ichki yordamchilar ──────────────────────────────────────────────

    private LicenseState Tampered()
    {
        return new LicenseState(LicenseStatus.Tampered, 0, null, _machineKey, LicenseFault.None, "", 0, null);
    }

    /// <summary>
    /// Oxirgi ko‘rilgan vaqtni yangilaydi. Soat oxirgi qiymatdan <see cref="ClockSlack"/>
    /// dan ko‘proq orqada bo‘lsa — <paramref name="rolledBack"/>. Yozuv buzilgan bo‘lsa — <c>false</c>.
    /// </summary>
    private bool StampClock(DateTime now, out bool rolledBack)
    {
        rolledBack = false;
        if (_store is null)
            return false;

        var last = _store.Get("last_seen", out bool damaged);
        if (damaged)
            return false;

        if (last is not null && TryParse(last, out var prev))
        {
            // Going back less than ClockSlack is tolerated; e.g. last_seen 10:00 and now 09:00
            // same day keeps 10:00 stored.
            if (now + ClockSlack < prev)
            {
                rolledBack = true;
                return true;
            }
            if (prev > now)
                return true; // ruxsat etilgan chetlanish — oxirgi qiymat saqlanib qoladi
        }
        _store.Set("last_seen", now.ToString("O"));
        return true;
    }

    /// <summary>Sarflangan hujjatlar soni — kalit uchun: yozuv bilan zaxira nusxa orasidan katta.</summary>
    private int PaidUsed(string keyTag)
    {
        if (_store is null)
            return 0;
        int values = ParseRuns(_store.Get(LicenseStore.PaidUsed(keyTag), out _));
        return Math.Max(values, _store.ReadAnchorCount(LicenseStore.PaidAnchor(keyTag)));
    }

    /// <summary>Kalitdan ixcham belgi — SHA-256 boshi (16 hex).</summary>
    private static string KeyTag(string key)
    {
        var full = Base32.Decode(key, KeyBytes);
        // Valid keys are re-encoded to one canonical grouped form, so case, dashes or look-alike
        // letters give the same tag.
        string text = full is null ? key : Base32.Group(Base32.Encode(full), 5);
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text))).Substring(0, 16);
    }

    /// <summary>Kalit baytlari: VERSIYA(1) + QIYMAT(2) + SERIYA(1) + IMZO(64).</summary>
    private const int KeyBytes = 1 + 2 + 1 + 64;

    private static int ParseRuns(string? s)
    {
        // Missing, unparsable, zero or negative text all count as 0 used.
        return s is not null && int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out int n) && n > 0
            ? n : 0;
    }

    private static bool TryParse(string s, out DateTime utc)
    {
        return DateTime.TryParse(s, CultureInfo.InvariantCulture,
                                 DateTimeStyles.RoundtripKind, out utc);
    }

    private static string Normalize(string key)
    {
        return key.Trim();
    }

    /// <summary>Soat orqaga surilishiga ruxsat etilgan chetlanish.</summary>
    private static readonly TimeSpan ClockSlack = TimeSpan.FromDays(1);
}
