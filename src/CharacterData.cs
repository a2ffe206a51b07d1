using System.Collections.Generic;
using HarmonyLib;

namespace CraftFromContainerGroups
{
    /// <summary>
    /// A text value that belongs to the character being played. It is kept in the character's
    /// custom data under its key, so the game saves it with that character and another character
    /// has its own.
    /// </summary>
    internal sealed class CharacterValue
    {
        private readonly string _key;

        public CharacterValue(string key)
        {
            _key = CharacterData.Prefix + key;
        }

        /// <summary>"" when the character has none.</summary>
        public string Value
        {
            get => CharacterData.Get(_key);
            set => CharacterData.Set(_key, value);
        }
    }

    /// <summary>
    /// Which character's data the values read and write. The game loads a character's custom
    /// data in PlayerProfile.LoadPlayerData; until then, values live in memory and fill the keys
    /// the character turns out not to have.
    /// </summary>
    internal static class CharacterData
    {
        // Keeps our keys apart from other mods' in the same dictionary.
        internal const string Prefix = Plugin.Guid + ".";

        private static Player _loaded;
        // The loaded character's own dictionary, or null; a read is one lookup.
        private static Dictionary<string, string> _data;
        private static readonly Dictionary<string, string> Unsaved = new Dictionary<string, string>();

        public static void Patch(Harmony h)
        {
            Util.Patch(h, "PlayerProfile.LoadPlayerData", AccessTools.Method(typeof(PlayerProfile), "LoadPlayerData"),
                typeof(CharacterData), postfix: nameof(Loaded));
        }

        private static void Loaded(Player player)
        {
            if (player == null) return;
            _loaded = player;
            _data = player.m_customData;
            // The character's saved value wins over one written before it loaded.
            foreach (KeyValuePair<string, string> kv in Unsaved)
                if (!_data.ContainsKey(kv.Key)) _data[kv.Key] = kv.Value;
            Unsaved.Clear();
        }

        /// <summary>
        /// Once the character's object is gone (logged out), its data went with it.
        /// </summary>
        public static void Update()
        {
            if (_data != null && _loaded == null) _data = null;
        }

        internal static string Get(string key)
        {
            var from = _data ?? Unsaved;
            return from.TryGetValue(key, out string value) ? value : "";
        }

        internal static void Set(string key, string value)
        {
            (_data ?? Unsaved)[key] = value ?? "";
        }
    }
}
