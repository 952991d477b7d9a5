/*
 * Bundles account details, where Wallet may be null and the Coins and Characters lists can still
 * be changed after construction.
 */
using System.Collections.Generic;

namespace Velneria;

public sealed record PlayerProfile(string Username, string Email, List<PlayerCoin> Coins, decimal? Wallet, string Vip, string VipExpires, List<PlayerCharacter> Characters);
