/*
 * Login returns a token string, and Characters, Benefits and Purchases each take that token. The
 * records describe what each call returns.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Velneria.Future;

public interface IPlayerApi {
	Task<string> Login(string user, string password, CancellationToken cancellationToken);
	Task<IReadOnlyList<Character>> Characters(string token, CancellationToken cancellationToken);
	Task<AccountBenefits> Benefits(string token, CancellationToken cancellationToken);
	Task<IReadOnlyList<Purchase>> Purchases(string token, CancellationToken cancellationToken);
}

public record Character(string Name, int Level);
/// <summary>
/// VipExpires can be null. Currencies maps a string key to a decimal balance.
/// </summary>
public record AccountBenefits(
	string Vip,
	DateTimeOffset? VipExpires,
	IReadOnlyDictionary<string, decimal> Currencies);
public record Purchase(string Id, DateTimeOffset Created, string Description);
