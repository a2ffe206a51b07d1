// Host command: the player changes a setting while the game runs, as BepInEx's configuration
// manager does (the entry's value is set; its SettingChanged handlers run and the .cfg is saved).
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;

namespace Host
{
    internal static class Settings
    {
        /// <summary>`set SECTION/KEY VALUE`, e.g. `set 7 - Logs/KeepLogBetweenSessions false`.</summary>
        [Command("set")]
        static void Set(string[] a)
        {
            string path = string.Join(" ", a.Take(a.Length - 1));
            int slash = path.LastIndexOf('/');
            if (a.Length < 2 || slash < 0) throw new HostError("expected: set SECTION/KEY VALUE");
            var def = new ConfigDefinition(path.Substring(0, slash).Trim(), path.Substring(slash + 1).Trim());
            ConfigFile config = Chainloader.ManagerObject.GetComponent<BaseUnityPlugin>().Config;
            if (!config.ContainsKey(def)) throw new HostError("no setting " + def);
            config[def].SetSerializedValue(a[a.Length - 1]);
            Host.Say("  " + def + " = " + config[def].GetSerializedValue());
            Host.Frames(Host.FrameTime);
        }
    }
}
