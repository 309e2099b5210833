using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Nvr;

/// <summary>
/// The in-memory tokens minted by the management API's login. A token is stored here only hashed,
/// so a memory dump does not reveal a usable credential.
///
/// <para>A <see cref="Session"/> is the record of one logged-in user: who it is and the password hash it was
/// opened under, which is what lets a password change end every session that is not using the new
/// password. A session is valid while a request is using it, or until its deadline after its last request;
/// once it has run out it is remembered as expired for a day, then forgotten.</para>
/// </summary>
internal sealed class SessionTokens
{
	/// <summary>How long a session lives from login, and from each request that starts using it.</summary>
	public static TimeSpan InUseLife { get; set; } = TimeSpan.FromMinutes(15);

	/// <summary>How long a session survives once its last request has finished.</summary>
	public static TimeSpan IdleLife { get; set; } = TimeSpan.FromMinutes(1);

	public sealed class Session
	{
		internal Session(string user, string passwordHash)
		{
			User = user;
			PasswordHash = passwordHash;
		}

		public string User { get; }
		public string PasswordHash { get; }
		internal int Active;
		internal DateTime ExpiresUtc;
	}

	private readonly object _sync = new();
	/// <summary>Keyed by token hash, so an in-memory dump does not reveal a usable credential.</summary>
	private readonly Dictionary<string, Session> _live = new(StringComparer.Ordinal);
	private readonly Dictionary<string, DateTime> _expired = new(StringComparer.Ordinal);
	private DateTime _nextPrune = DateTime.UtcNow;
	private static readonly TimeSpan RememberExpired = TimeSpan.FromDays(1);

	private static string Hash(string token)
		=> Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(token)));

	/// <summary>Records a token that has just been handed to <paramref name="user"/> and who they are. The
	/// session starts in use by the login request itself.</summary>
	public (string Token, Session Session) Issue(UserAccount user)
	{
		// 32 random bytes, made URL-safe base64 with padding stripped, give a 43-character token.
		var token = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32))
			.TrimEnd('=').Replace('+', '-').Replace('/', '_');
		var session = new Session(user.Name, user.PasswordHash) { Active = 1, ExpiresUtc = DateTime.UtcNow + InUseLife };
		lock (_sync)
		{
			Prune(DateTime.UtcNow);
			_live[Hash(token)] = session;
		}
		return (token, session);
	}

	/// <summary>The outcome of checking a token: in use, known but expired, or never seen.</summary>
	public enum Check { Valid, Expired, Unknown }

	/// <summary>
	/// Checks a token for a request by <paramref name="userName"/>. It is <see cref="Check.Valid"/> only while
	/// the session is alive, was issued to that user, and the user's password hash is still the one it was
	/// opened under with no password change pending; the session is then marked in use and returned. Any
	/// other live token is ended and reported <see cref="Check.Expired"/>.
	/// </summary>
	public Check Use(string token, string userName, UserAccount? user, out Session? session)
	{
		session = null;
		var now = DateTime.UtcNow;
		lock (_sync)
		{
			Prune(now);

			if (!_live.TryGetValue(Hash(token), out var held))
			{
				// An unknown hash means the token was never issued or was forgotten more than a
				// day after it ran out.
				return _expired.ContainsKey(Hash(token)) ? Check.Expired : Check.Unknown;
			}

			// A session with a request in flight never expires, however old its deadline is.
			var alive = held.Active > 0 || now < held.ExpiresUtc;
			// The user name in the request, the account passed in and the session's user must all
			// match, ignoring case; a null account never matches.
			var sameUser = user is not null
				&& string.Equals(held.User, userName, StringComparison.OrdinalIgnoreCase)
				&& string.Equals(held.User, user.Name, StringComparison.OrdinalIgnoreCase)
				&& held.PasswordHash == user.PasswordHash && !user.MustChangePassword;
			// A failed check ends the session for good, so a token presented under the wrong name
			// or after a password change cannot be retried.
			if (!alive || !sameUser)
			{
				_live.Remove(Hash(token));
				_expired[Hash(token)] = now;
				return Check.Expired;
			}

			held.Active++;
			held.ExpiresUtc = now + InUseLife;
			session = held;
			return Check.Valid;
		}
	}

	/// <summary>Ends a request's claim on its session, so the session can age out once nothing is using it.</summary>
	public void Done(Session session)
	{
		lock (_sync)
		{
			// The Active check keeps a repeated Done from driving the count below zero; the idle
			// deadline starts only when the last request finishes.
			if (session.Active > 0 && --session.Active == 0)
			{
				session.ExpiresUtc = DateTime.UtcNow + IdleLife;
			}
		}
	}

	/// <summary>Drops sessions that have aged out, so the store stays bounded. Their hashes are remembered as
	/// expired for <see cref="RememberExpired"/>, then forgotten.</summary>
	private void Prune(DateTime now)
	{
		// Pruning runs at most once every 30 seconds, so a session can outlive its deadline by up
		// to that long before it moves to the expired set, though Use already rejects it.
		if (now < _nextPrune)
		{
			return;
		}

		_nextPrune = now.AddSeconds(30);
		// Sessions still in use are never pruned, whatever their deadline.
		foreach (var (hash, _) in _live.Where(kv => kv.Value.Active == 0 && now >= kv.Value.ExpiresUtc).ToList())
		{
			_live.Remove(hash);
			_expired[hash] = now;
		}

		// Entries older than a day are dropped, after which their tokens report Unknown instead of
		// Expired.
		foreach (var hash in _expired.Where(kv => now - kv.Value > RememberExpired).Select(kv => kv.Key).ToList())
		{
			_expired.Remove(hash);
		}
	}
}
