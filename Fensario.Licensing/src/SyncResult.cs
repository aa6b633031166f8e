namespace Fensario.Licensing;

/// <summary>Sync chaqiruv natijasi — UI holati uchun (Off → ko‘rsatilmaydi).</summary>
public sealed record SyncResult(
    bool Reached,
    int? Used,
    int? Docs,
    int Machines,
    string Detail = "")
{
    /// <summary>Sozlanmagan — Off.</summary>
    public static readonly SyncResult Off =
        new(Reached: false, Used: null, Docs: null, Machines: 0, Detail: "server sozlanmagan");
}
