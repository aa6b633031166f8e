namespace Fensario.Licensing;

/// <summary>Decoded license data returned by <see cref="LicenseKey.TryValidate"/>.</summary>
/// <param name="Expiry">Calendar date the license lapses (last day on which it is still valid); <c>null</c> when the token carries no expiry.</param>
/// <param name="Docs">Permitted document count; <c>null</c> when the token carries no usage cap.</param>
/// <param name="Serial">Token format version.</param>
public sealed record LicenseInfo(DateOnly? Expiry, int? Docs, byte Serial)
{
    /// <summary>True when the token carries no expiry and no usage cap, so it never lapses and never runs out.</summary>
    public bool Perpetual => Expiry is null && Docs is null;
}
