using System;
using System.Collections;
using System.Globalization;
using System.Linq;
using System.Text;
using UnityEngine;
using UnityEngine.Networking;

namespace ArMmo
{
    /// <summary>The signed-in online session: token, character, the inventory and spells it entered the world with, and the account requests made with them.</summary>
    public static class OnlineSession
    {
        [Serializable] public class Item { public string item_code, name, kind; public int quantity; }
        [Serializable] public class Inventory { public Item[] data; }
        [Serializable] public class Spell { public string code, name; public int mana_cost; }
        [Serializable] public class Abilities { public Spell[] data; }

        static Item[] items = new Item[0];
        public static string Token { get; private set; }
        public static QuaradorAccount.Character Character { get; private set; }
        public static Spell[] Spells { get; private set; } = new Spell[0];
        public static bool Active => !string.IsNullOrEmpty(Token) && Character != null;
        /// <summary>Seconds the last 429 reply asked to wait (its Retry-After); 0 after any other reply.</summary>
        public static int RetryAfterSeconds { get; private set; }

        public static void Begin(string token, QuaradorAccount.Character character, Item[] inventory, Spell[] abilities)
        {
            Token = token; Character = character; items = inventory ?? new Item[0]; Spells = abilities ?? new Spell[0]; RetryAfterSeconds = 0;
        }

        public static void Clear() { Token = null; Character = null; items = new Item[0]; Spells = new Spell[0]; RetryAfterSeconds = 0; }

        /// <summary>The character as the demo profile shows it: gold and XP, potions carried (at most 5) and whether Frost Shard is learned.</summary>
        public static DemoProfile DisplayProfile() => new DemoProfile
        {
            gold = Character.gold, xp = Character.xp,
            potions = Mathf.Clamp(items.Where(i => i.item_code != null && i.item_code.Contains("potion")).Sum(i => i.quantity), 0, 5),
            frostLearned = Spells.Any(s => s.code == "frost_shard")
        };

        public static IEnumerator Get(string path, Action<long, string> done) => Request("GET", path, null, null, done);

        /// <summary>
        /// Sends one request to the account service with the session's bearer token, as the account panel sends its own:
        /// JSON headers, 20 second timeout, no redirects, and the idempotency key when one is given. done gets the status
        /// code (0 when no reply came) and the body.
        /// </summary>
        public static IEnumerator Request(string method, string path, string body, string idempotencyKey, Action<long, string> done)
        {
            using (var request = new UnityWebRequest(QuaradorAccount.BaseUrl + path, method))
            {
                request.downloadHandler = new DownloadHandlerBuffer();
                request.timeout = 20; request.redirectLimit = 0;
                request.SetRequestHeader("Accept", "application/json");
                if (body != null) { request.uploadHandler = new UploadHandlerRaw(Encoding.UTF8.GetBytes(body)); request.SetRequestHeader("Content-Type", "application/json"); }
                if (!string.IsNullOrEmpty(Token)) request.SetRequestHeader("Authorization", "Bearer " + Token);
                if (!string.IsNullOrEmpty(idempotencyKey)) request.SetRequestHeader("Idempotency-Key", idempotencyKey);
                yield return request.SendWebRequest();
                RetryAfterSeconds = request.responseCode == 429 && int.TryParse(request.GetResponseHeader("Retry-After"), NumberStyles.Integer, CultureInfo.InvariantCulture, out var seconds) ? Mathf.Clamp(seconds, 0, 3600) : 0;
                done(request.responseCode, request.downloadHandler.text);
            }
        }
    }
}
