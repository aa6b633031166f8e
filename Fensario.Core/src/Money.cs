namespace Fensario.Core;

/// <summary>Денежное округление — до копеек, как ROUND(…;2) в Excel.</summary>
public static class Money
{
    /// <summary>Сумма, округлённая до двух знаков (половина — от нуля, как в Excel).</summary>
    public static double Round(double v) => Math.Round(v, 2, MidpointRounding.AwayFromZero);

    /// <summary>То же округление формулой: <c>ROUND(expr,2)</c>.</summary>
    public static string Round(string expr) => $"ROUND({expr},2)";
}
