namespace Fensario.Licensing;

/// <summary>
/// Litsenziya serveri manzili — <see cref="Variable"/> muhit o‘zgaruvchisidan.
/// Berilmagan bo‘lsa sinxronlash o‘chiq.
/// </summary>
public static class ServerConfig
{
    public const string Variable = "FENSARIO_LICENSE_SERVER";

    /// <summary>Server manzili (masalan <c>http://127.0.0.1:8765</c>); berilmagan bo‘lsa <c>null</c>.</summary>
    public static string? Url => Environment.GetEnvironmentVariable(Variable) is { Length: > 0 } url ? url : null;

    public static bool Enabled => Url is not null;
}
