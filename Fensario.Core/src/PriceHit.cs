/*
 * Immutable record holding a row number, a factor and a UnitFit; equality compares all three.
 */
namespace Fensario.Core;

public sealed record PriceHit(int Row, double Factor, UnitFit Fit);
