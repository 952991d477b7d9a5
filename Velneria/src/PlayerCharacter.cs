/*
 * Holds one character's stats as a record with value equality, where Zen defaults to null when
 * callers omit it.
 */
namespace Velneria;

public sealed record PlayerCharacter(string Name, string ClassName, int Level, int Resets, int MasterResets, string Guild, decimal? Zen = null);
