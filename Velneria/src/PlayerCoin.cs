/*
 * Pairs a coin name with its balance as an immutable value record.
 */
namespace Velneria;

public sealed record PlayerCoin(string Name, decimal Amount);
