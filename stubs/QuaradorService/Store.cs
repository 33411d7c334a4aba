// Stand-in for the game's online account service (not the real service): in-memory accounts, sessions and characters.
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace QuaradorService;

public sealed class Account { public string Id, Name, Email; public byte[] Salt, Hash; }
public sealed class Item { public string Code, Name, Kind; public int Quantity; }
public sealed class Character
{
    public string Id, AccountId, Name, ClassId;
    public int Level = 1, Xp, Gold = 10;
    public List<Item> Inventory = new();
}
public sealed record Ability(string Code, string Name, int ManaCost);
public sealed record ClassInfo(string Id, string Name, string Description, string WeaponCode, string WeaponName, Ability[] Abilities);
public sealed record Issued(string Token, DateTime ExpiresAt);

/// <summary>The whole service state. Every read and write of the collections happens under Gate.</summary>
public static class Store
{
    public const int MaxCharacters = 5, SessionDays = 30, HashIterations = 100_000;
    static readonly object Gate = new();
    static readonly Dictionary<string, Account> AccountsByEmail = new(StringComparer.OrdinalIgnoreCase);
    // Keyed by the SHA-256 of the bearer token, so the raw tokens are never held.
    static readonly Dictionary<string, (string AccountId, DateTime ExpiresAt)> Sessions = new(StringComparer.Ordinal);
    static readonly List<Character> Characters = new(); // insertion order is creation order
    static readonly HashSet<string> CharacterNames = new(StringComparer.OrdinalIgnoreCase);
    static readonly byte[] DummySalt = RandomNumberGenerator.GetBytes(16);

    public static readonly ClassInfo[] Classes =
    {
        new("warrior", "Warrior", "A steel-clad front-liner who shrugs off blows and keeps foes close.", "iron_sword", "Iron Sword",
            new Ability[] { new("cleave", "Cleave", 0), new("shield_bash", "Shield Bash", 5) }),
        new("mage", "Mage", "A scholar of the arcane who strikes from afar with fire and frost.", "apprentice_staff", "Apprentice Staff",
            new Ability[] { new("firebolt", "Firebolt", 8), new("frost_shard", "Frost Shard", 10) }),
        new("ranger", "Ranger", "A swift hunter of the wilds, deadly with a bow and hard to pin down.", "hunting_bow", "Hunting Bow",
            new Ability[] { new("aimed_shot", "Aimed Shot", 4), new("evade", "Evade", 6) }),
    };

    public static ClassInfo FindClass(string id) =>
        Classes.FirstOrDefault(c => string.Equals(c.Id, id, StringComparison.OrdinalIgnoreCase));

    public static void Reset()
    {
        lock (Gate) { AccountsByEmail.Clear(); Sessions.Clear(); Characters.Clear(); CharacterNames.Clear(); }
    }

    /// <summary>Mirrors the client's rule: 12–72 characters and at most 72 UTF-8 bytes, with a letter and a digit.</summary>
    public static bool ValidPassword(string value) =>
        value != null && value.Length >= 12 && value.Length <= 72 && Encoding.UTF8.GetByteCount(value) <= 72 &&
        value.Any(char.IsLetter) && value.Any(char.IsDigit);

    static byte[] Hash(string password, byte[] salt) =>
        Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(password), salt, HashIterations, HashAlgorithmName.SHA256, 32);

    static string TokenKey(string token) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(token)));

    public static string Iso(DateTime utc) => utc.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);

    // Caller holds Gate.
    static Issued IssueLocked(string accountId)
    {
        var token = RandomNumberGenerator.GetHexString(64, lowercase: true);
        var now = DateTime.UtcNow;
        var expires = new DateTime(now.Ticks - now.Ticks % TimeSpan.TicksPerSecond, DateTimeKind.Utc).AddDays(SessionDays);
        Sessions[TokenKey(token)] = (accountId, expires);
        return new Issued(token, expires);
    }

    /// <summary>Creates the account and a first session; null when the email is already registered.</summary>
    public static Issued Register(string name, string email, string password)
    {
        var salt = RandomNumberGenerator.GetBytes(16);
        var hash = Hash(password, salt); // slow part stays outside the lock
        lock (Gate)
        {
            if (AccountsByEmail.ContainsKey(email)) return null;
            var account = new Account { Id = "acc_" + RandomNumberGenerator.GetHexString(12, true), Name = name, Email = email, Salt = salt, Hash = hash };
            AccountsByEmail[email] = account;
            return IssueLocked(account.Id);
        }
    }

    /// <summary>A new session for matching credentials, else null. Unknown emails still pay for one hash.</summary>
    public static Issued Login(string email, string password)
    {
        Account account;
        lock (Gate) AccountsByEmail.TryGetValue(email, out account);
        var hash = Hash(password ?? "", account?.Salt ?? DummySalt);
        if (account == null || !CryptographicOperations.FixedTimeEquals(hash, account.Hash)) return null;
        lock (Gate) return IssueLocked(account.Id);
    }

    /// <summary>The account id of a live session, or null. Expired sessions are dropped on sight.</summary>
    public static string AccountFor(string token)
    {
        if (string.IsNullOrEmpty(token)) return null;
        var key = TokenKey(token);
        lock (Gate)
        {
            if (!Sessions.TryGetValue(key, out var session)) return null;
            if (session.ExpiresAt > DateTime.UtcNow) return session.AccountId;
            Sessions.Remove(key);
            return null;
        }
    }

    public static bool Revoke(string token)
    {
        if (AccountFor(token) == null) return false;
        lock (Gate) return Sessions.Remove(TokenKey(token));
    }

    public static object View(Character c) =>
        new { id = c.Id, name = c.Name, @class = FindClass(c.ClassId)?.Name ?? c.ClassId, level = c.Level, xp = c.Xp, gold = c.Gold };

    public static object[] ListCharacters(string accountId)
    {
        lock (Gate) return Characters.Where(c => c.AccountId == accountId).Select(View).ToArray();
    }

    /// <summary>Returns the new character's view, or an error code: "character_limit" or "name_taken".</summary>
    public static (object View, string Error) CreateCharacter(string accountId, string name, ClassInfo cls)
    {
        lock (Gate)
        {
            if (Characters.Count(c => c.AccountId == accountId) >= MaxCharacters) return (null, "character_limit");
            if (CharacterNames.Contains(name)) return (null, "name_taken");
            var character = new Character
            {
                Id = "chr_" + RandomNumberGenerator.GetHexString(12, true), AccountId = accountId, Name = name, ClassId = cls.Id,
                Inventory =
                {
                    new Item { Code = "health_potion", Name = "Health Potion", Kind = "consumable", Quantity = 2 },
                    new Item { Code = cls.WeaponCode, Name = cls.WeaponName, Kind = "weapon", Quantity = 1 },
                    new Item { Code = "bread", Name = "Bread", Kind = "food", Quantity = 3 },
                },
            };
            Characters.Add(character);
            CharacterNames.Add(name);
            return (View(character), null);
        }
    }

    /// <summary>Runs read under the lock on the account's own character; null when it is unknown or not theirs.</summary>
    public static T WithCharacter<T>(string accountId, string id, Func<Character, T> read) where T : class
    {
        lock (Gate)
        {
            var c = Characters.FirstOrDefault(x => x.Id == id && x.AccountId == accountId);
            return c == null ? null : read(c);
        }
    }

    /// <summary>Runs read under the lock on a character by id alone (the world server's calls); null when it is unknown.</summary>
    public static T WithCharacter<T>(string id, Func<Character, T> read) where T : class
    {
        lock (Gate)
        {
            var c = Characters.FirstOrDefault(x => x.Id == id);
            return c == null ? null : read(c);
        }
    }
}
