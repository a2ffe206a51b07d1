// Stand-in for the game's network layer: ZDO, ZDOID, ZDOMan, ZDOVars, ZNetView, ZNetScene, ZNet, ZRoutedRpc.
// Every peer's objects live in this one process. A peer other than this game's runs the plain game:
// it answers only the game's own RPCs (through their unpatched bodies), and what reaches it is printed.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

/// <summary>
/// A one-process imitation of the game's network layer. Every peer's objects live in one place, and
/// ZDO values are kept under the names that GetStableHashCode records for each hash. ZNetView and
/// ZRoutedRpc route calls through ZNet.Send. A call within one game runs at once. A call between
/// two peers' games is queued and runs on the next Update, wrapped in RunAs so that GetUID reports
/// the receiving peer while its handler runs. A call to another peer only reaches the unpatched
/// game bodies, and is printed on its way.
/// </summary>
public static class StringExtensionMethods
{
    // Names behind the hashes handed out, so a ZDO keeps readable keys.
    internal static readonly Dictionary<int, string> s_names = new Dictionary<int, string>();

    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            int a = 5381;
            int b = a;
            for (int i = 0; i < str.Length; i += 2)
            {
                a = ((a << 5) + a) ^ str[i];
                if (i == str.Length - 1) break;
                b = ((b << 5) + b) ^ str[i + 1];
            }
            int hash = a + b * 1566083941;
            s_names[hash] = str;
            return hash;
        }
    }

    internal static string NameOf(int hash) => s_names.TryGetValue(hash, out string n) ? n : "#" + hash;
}

public static class ZDOVars
{
    public static readonly int s_fuel = "fuel".GetStableHashCode();
    public static readonly int s_inUse = "InUse".GetStableHashCode();
    public static readonly int s_creator = "creator".GetStableHashCode();
    public static readonly int s_items = "items".GetStableHashCode();
    public static readonly int s_playerID = "playerID".GetStableHashCode();
    public static readonly int s_playerName = "playerName".GetStableHashCode();
    public static readonly int s_stack = "stack".GetStableHashCode();
    public static readonly int s_quality = "quality".GetStableHashCode();
    public static readonly int s_spawnTime = "spawntime".GetStableHashCode();
    public static readonly int s_enabled = "enabled".GetStableHashCode();
    public static readonly int s_permitted = "permitted".GetStableHashCode();
}

public struct ZDOID : IEquatable<ZDOID>
{
    public static readonly ZDOID None = new ZDOID(0L, 0u);

    public long UserID { get; }
    public uint ID { get; }

    public ZDOID(long userID, uint id)
    {
        UserID = userID;
        ID = id;
    }

    public bool Equals(ZDOID other) => UserID == other.UserID && ID == other.ID;
    public override bool Equals(object obj) => obj is ZDOID o && Equals(o);
    public override int GetHashCode() => UserID.GetHashCode() ^ ID.GetHashCode();
    public static bool operator ==(ZDOID a, ZDOID b) => a.Equals(b);
    public static bool operator !=(ZDOID a, ZDOID b) => !a.Equals(b);
    public override string ToString() => UserID + ":" + ID;
}

// One networked object's data: named values, its owner peer and a data revision.
public class ZDO
{
    public ZDOID m_uid;
    public Vector3 m_position;
    public int m_prefab;
    internal bool m_destroyed;
    private long m_owner;
    private readonly Dictionary<string, object> m_values = new Dictionary<string, object>();

    public uint DataRevision { get; private set; }
    public uint OwnerRevision { get; private set; }

    public bool IsValid() => !m_destroyed;
    public long GetOwner() => m_owner;
    public bool HasOwner() => m_owner != 0L;
    public bool IsOwner() => m_owner == ZNet.GetUID();

    public void SetOwner(long uid)
    {
        if (m_owner == uid) return;
        m_owner = uid;
        OwnerRevision++;
    }

    public Vector3 GetPosition() => m_position;
    public void SetPosition(Vector3 pos) => m_position = pos;

    // What the object keeps, in the order it was first written (for the host's `show`).
    public IEnumerable<KeyValuePair<string, object>> GetValues() => m_values;

    private void Put(string name, object value)
    {
        if (m_values.TryGetValue(name, out object old) && Equals(old, value)) return;
        m_values[name] = value;
        DataRevision++;
    }

    private object Get(string name) => m_values.TryGetValue(name, out object v) ? v : null;

    public void Set(string name, string value) => Put(name, value ?? "");
    public void Set(string name, int value) => Put(name, value);
    public void Set(string name, float value) => Put(name, value);
    public void Set(string name, bool value) => Put(name, value ? 1 : 0);
    public void Set(string name, long value) => Put(name, value);
    public void Set(string name, Vector3 value) => Put(name, value);
    public void Set(int hash, string value) => Set(StringExtensionMethods.NameOf(hash), value);
    public void Set(int hash, int value) => Set(StringExtensionMethods.NameOf(hash), value);
    public void Set(int hash, float value) => Set(StringExtensionMethods.NameOf(hash), value);
    public void Set(int hash, bool value) => Set(StringExtensionMethods.NameOf(hash), value);
    public void Set(int hash, long value) => Set(StringExtensionMethods.NameOf(hash), value);
    public void Set(int hash, Vector3 value) => Set(StringExtensionMethods.NameOf(hash), value);

    public string GetString(string name, string defaultValue = "") => Get(name) is string s ? s : defaultValue;

    public int GetInt(string name, int defaultValue = 0)
    {
        object v = Get(name);
        if (v is int i) return i;
        if (v is long l) return (int)l;
        return defaultValue;
    }

    public float GetFloat(string name, float defaultValue = 0f)
    {
        object v = Get(name);
        if (v is float f) return f;
        if (v is int i) return i;
        return defaultValue;
    }

    public bool GetBool(string name, bool defaultValue = false)
    {
        object v = Get(name);
        return v is int i ? i != 0 : defaultValue;
    }

    public long GetLong(string name, long defaultValue = 0L)
    {
        object v = Get(name);
        if (v is long l) return l;
        if (v is int i) return i;
        return defaultValue;
    }

    public Vector3 GetVec3(string name, Vector3 defaultValue) => Get(name) is Vector3 v ? v : defaultValue;

    public string GetString(int hash, string defaultValue = "") => GetString(StringExtensionMethods.NameOf(hash), defaultValue);
    public int GetInt(int hash, int defaultValue = 0) => GetInt(StringExtensionMethods.NameOf(hash), defaultValue);
    public float GetFloat(int hash, float defaultValue = 0f) => GetFloat(StringExtensionMethods.NameOf(hash), defaultValue);
    public bool GetBool(int hash, bool defaultValue = false) => GetBool(StringExtensionMethods.NameOf(hash), defaultValue);
    public long GetLong(int hash, long defaultValue = 0L) => GetLong(StringExtensionMethods.NameOf(hash), defaultValue);
    public Vector3 GetVec3(int hash, Vector3 defaultValue) => GetVec3(StringExtensionMethods.NameOf(hash), defaultValue);
}

public class ZDOMan
{
    public static ZDOMan instance;

    private readonly Dictionary<ZDOID, ZDO> m_objects = new Dictionary<ZDOID, ZDO>();
    private uint m_nextId = 1;

    public ZDOMan()
    {
        instance = this;
    }


    public ZDO CreateNewZDO(Vector3 position, int prefabHash = 0)
    {
        ZDO zdo = new ZDO { m_uid = new ZDOID(ZNet.GetUID(), m_nextId++), m_position = position, m_prefab = prefabHash };
        zdo.SetOwner(ZNet.GetUID());
        m_objects[zdo.m_uid] = zdo;
        return zdo;
    }

    public ZDO GetZDO(ZDOID id)
    {
        return m_objects.TryGetValue(id, out ZDO zdo) ? zdo : null;
    }

    public void DestroyZDO(ZDO zdo)
    {
        if (zdo == null) return;
        zdo.m_destroyed = true;
        m_objects.Remove(zdo.m_uid);
    }

    // The objects a peer that left owned pass to the peer that takes them over.
    public int ReleaseZDOs(long fromUid, long toUid)
    {
        int n = 0;
        foreach (ZDO zdo in m_objects.Values)
        {
            if (zdo.GetOwner() != fromUid) continue;
            zdo.SetOwner(toUid);
            n++;
        }
        return n;
    }

    // In one process every peer already sees every ZDO; kept for the game's call sites.
    public void ForceSendZDO(long peerID, ZDOID id)
    {
    }
}

// One registered RPC: the handler this game runs, and for the game's own RPCs the unpatched body that
// another peer's plain game runs.
internal sealed class RoutedMethod
{
    public Delegate Handler;
    public Delegate Plain;
}

public class ZNetView : MonoBehaviour
{
    public static bool m_forceDisableInit;

    public bool m_persistent = true;
    public bool m_distant;

    private ZDO m_zdo;
    private Dictionary<string, RoutedMethod> m_functions = new Dictionary<string, RoutedMethod>();

    private void Awake()
    {
        if (m_forceDisableInit || ZDOMan.instance == null) return;
        m_zdo = ZDOMan.instance.CreateNewZDO(transform.position, gameObject.name.Replace("(Clone)", "").GetStableHashCode());
        ZNetScene.instance?.AddInstance(m_zdo, this);
    }

    private void OnDestroy()
    {
        if (m_zdo != null) ZNetScene.instance?.RemoveInstance(m_zdo);
    }

    public bool IsValid() => m_zdo != null && m_zdo.IsValid();
    public ZDO GetZDO() => m_zdo;
    public void ResetZDO() => m_zdo = null;
    public bool IsOwner() => IsValid() && m_zdo.IsOwner();
    public bool HasOwner() => IsValid() && m_zdo.HasOwner();

    public void ClaimOwnership()
    {
        if (IsOwner()) return;
        m_zdo.SetOwner(ZNet.GetUID());
    }

    private void Add(string name, Delegate handler, Delegate plain)
    {
        if (m_functions.ContainsKey(name)) throw new ArgumentException("RPC already registered: " + name);
        m_functions.Add(name, new RoutedMethod { Handler = handler, Plain = plain });
    }

    public void Register(string name, Action<long> f) => Add(name, f, null);
    public void Register<T>(string name, Action<long, T> f) => Add(name, f, null);
    public void Register<T, U>(string name, Action<long, T, U> f) => Add(name, f, null);
    public void Register<T, U, V>(string name, Action<long, T, U, V> f) => Add(name, f, null);
    public void Register<T, U, V, B>(string name, Action<long, T, U, V, B> f) => Add(name, f, null);

    // The game's own RPCs: `handler` is what this game runs (the plug-in may patch it), `plain` its
    // unpatched body that another peer's plain game runs.
    internal void RegisterGame(string name, Action<long> handler, Action<long> plain) => Add(name, handler, plain);
    internal void RegisterGame<T>(string name, Action<long, T> handler, Action<long, T> plain) => Add(name, handler, plain);
    internal void RegisterGame<T, U>(string name, Action<long, T, U> handler, Action<long, T, U> plain) => Add(name, handler, plain);
    internal void RegisterGame<T, U, V>(string name, Action<long, T, U, V> handler, Action<long, T, U, V> plain) => Add(name, handler, plain);


    // To the object's owner.
    public void InvokeRPC(string method, params object[] parameters)
    {
        if (!IsValid()) return;
        Deliver(m_zdo.GetOwner(), method, parameters);
    }

    // To one peer, or to everybody with ZRoutedRpc.Everybody.
    public void InvokeRPC(long targetID, string method, params object[] parameters)
    {
        if (!IsValid()) return;
        if (targetID == ZRoutedRpc.Everybody)
        {
            foreach (long peer in ZNet.instance.GetPeerUIDs()) Deliver(peer, method, parameters);
            return;
        }
        Deliver(targetID, method, parameters);
    }

    // Between two peers' games a call travels: it arrives on the next frame.
    private void Deliver(long target, string method, object[] parameters)
    {
        long sender = ZNet.GetUID();
        if (target == 0L || !ZNet.instance.HasPeer(target)) return;
        if (target != ZNet.GetLocalUID() && target != sender)
        {
            bool plain = m_functions.TryGetValue(method, out RoutedMethod rm) && rm.Plain != null;
            ZNet.Print($"-> {ZNet.instance.PeerName(target)}'s game: {method}({ZRoutedRpc.Args(parameters)}) on {name}"
                       + (plain ? "" : " (the plain game has no such call)"));
        }
        ZNet.instance.Send(sender, target, () => Receive(target, sender, method, parameters));
    }

    // This game runs what is registered (the plug-in's handlers and the game's, patched or not);
    // another peer's plain game runs only the game's own unpatched bodies.
    private void Receive(long target, long sender, string method, object[] parameters)
    {
        if (this == null || !IsValid() || !ZNet.instance.HasPeer(target) || !m_functions.TryGetValue(method, out RoutedMethod rm)) return;
        Delegate d = target == ZNet.GetLocalUID() ? rm.Handler : rm.Plain;
        if (d != null) ZNet.RunAs(target, () => Call(d, sender, parameters, method));
    }

    internal static void Call(Delegate d, long sender, object[] parameters, string method)
    {
        object[] args = new object[parameters.Length + 1];
        args[0] = sender;
        Array.Copy(parameters, 0, args, 1, parameters.Length);
        int takes = d.Method.GetParameters().Length;
        if (takes != args.Length)
        {
            Debug.LogError($"RPC {method}: got {parameters.Length} arguments, the handler takes {takes - 1}");
            return;
        }
        try
        {
            d.DynamicInvoke(args);
        }
        catch (System.Reflection.TargetInvocationException e)
        {
            Debug.LogError($"RPC {method}: {e.InnerException}");
        }
        catch (ArgumentException e)
        {
            Debug.LogError($"RPC {method}: {e.Message}");
        }
    }
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;

    public List<GameObject> m_prefabs = new List<GameObject>();

    private readonly Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();

    private void Awake()
    {
        instance = this;
    }

    internal void AddInstance(ZDO zdo, ZNetView view) => m_instances[zdo] = view;
    internal void RemoveInstance(ZDO zdo) => m_instances.Remove(zdo);

    public ZNetView FindInstance(ZDO zdo)
    {
        if (zdo == null) return null;
        return m_instances.TryGetValue(zdo, out ZNetView v) && v != null ? v : null;
    }

    public GameObject FindInstance(ZDOID id)
    {
        ZDO zdo = ZDOMan.instance.GetZDO(id);
        ZNetView v = FindInstance(zdo);
        return v != null ? v.gameObject : null;
    }

    public IEnumerable<ZNetView> GetInstances() => m_instances.Values.Where(v => v != null);

    public GameObject GetPrefab(string name)
    {
        foreach (GameObject p in m_prefabs)
            if (p != null && p.name == name) return p;
        return ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(name) : null;
    }

    public GameObject GetPrefab(int hash)
    {
        foreach (GameObject p in m_prefabs)
            if (p != null && p.name.GetStableHashCode() == hash) return p;
        return ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(hash) : null;
    }

    // Destroys a networked object for every peer: its ZDO goes with it.
    public void Destroy(GameObject go)
    {
        if (go == null) return;
        ZNetView view = go.GetComponent<ZNetView>();
        if (view != null && view.GetZDO() != null)
        {
            ZDO zdo = view.GetZDO();
            view.ResetZDO();
            m_instances.Remove(zdo);
            ZDOMan.instance.DestroyZDO(zdo);
        }
        UnityEngine.Object.Destroy(go);
    }
}

public class ZNet : MonoBehaviour
{
    public static ZNet instance;

    public class PlayerInfo
    {
        public string m_name;
        public string m_host;
        public ZDOID m_characterID;
        public bool m_publicPosition = true;
        public Vector3 m_position;
    }

    private static long s_localUid;
    private static long s_acting;
    private static long s_nextUid = 1;

    private readonly Dictionary<long, string> m_peers = new Dictionary<long, string>();
    private readonly Queue<Action> m_inFlight = new Queue<Action>();
    private readonly List<PlayerInfo> m_players = new List<PlayerInfo>();


    private void Awake()
    {
        instance = this;
        s_localUid = s_nextUid++;
        s_acting = 0L;
        if (ZDOMan.instance == null) new ZDOMan();
        new ZRoutedRpc();
        m_peers[s_localUid] = "";
    }

    // What was sent last frame between two peers' games arrives now.
    private void Update()
    {
        int n = m_inFlight.Count;
        for (int i = 0; i < n; i++) m_inFlight.Dequeue()();
    }

    // A call within one game runs at once; one to another peer's game is in flight until the next frame.
    internal void Send(long from, long to, Action deliver)
    {
        if (from == to) deliver();
        else m_inFlight.Enqueue(deliver);
    }

    // This game's uid; while another peer's game acts (RunAs), that peer's.
    public static long GetUID() => s_acting != 0L ? s_acting : s_localUid;

    // Stand-in's own: the uid of this game, whatever peer is acting.
    public static long GetLocalUID() => s_localUid;


    // The world's clock, shared by every peer: it runs with game time.
    public DateTime GetTime() => new DateTime(2000, 1, 1).AddSeconds(Time.time);

    internal static void Print(string text) => GameOutput.Write?.Invoke(text);

    // Stand-in's own, for the host: another peer joins with a game of its own (the plain game).
    public long AddPeer(string playerName)
    {
        long uid = s_nextUid++;
        m_peers[uid] = playerName;
        return uid;
    }

    // Stand-in's own, for the host: names the local peer once its character is known.
    public void SetPeerName(long uid, string playerName)
    {
        if (m_peers.ContainsKey(uid)) m_peers[uid] = playerName;
    }

    public bool HasPeer(long uid) => m_peers.ContainsKey(uid);
    public string PeerName(long uid) => m_peers.TryGetValue(uid, out string n) && n.Length > 0 ? n : "peer " + uid;
    public IEnumerable<long> GetPeerUIDs() => m_peers.Keys.ToList();

    // Stand-in's own, for the host: runs `action` as the given peer's game.
    public static void RunAs(long uid, Action action)
    {
        long saved = s_acting;
        s_acting = uid == s_localUid ? 0L : uid;
        try { action(); }
        finally { s_acting = saved; }
    }

    // Stand-in's own, for the host: a peer leaves. Its character goes, and what its game owned passes to
    // this game, as the server hands it to a peer still there.
    public int Disconnect(long uid)
    {
        if (uid == s_localUid || !m_peers.ContainsKey(uid)) return 0;
        foreach (Player p in Player.GetAllPlayers().ToList())
        {
            ZNetView v = p.GetComponent<ZNetView>();
            if (v != null && v.IsValid() && v.GetZDO().GetOwner() == uid) ZNetScene.instance.Destroy(p.gameObject);
        }
        m_peers.Remove(uid);
        return ZDOMan.instance.ReleaseZDOs(uid, s_localUid);
    }

    public List<PlayerInfo> GetPlayerList()
    {
        m_players.Clear();
        foreach (Player p in Player.GetAllPlayers())
        {
            ZNetView v = p.GetComponent<ZNetView>();
            if (v == null || !v.IsValid()) continue;
            m_players.Add(new PlayerInfo
            {
                m_name = p.GetPlayerName(),
                m_host = v.GetZDO().GetOwner().ToString(),
                m_characterID = v.GetZDO().m_uid,
                m_position = p.transform.position,
            });
        }
        return m_players;
    }

}

public class ZRoutedRpc
{
    public const long Everybody = 0L;

    public static ZRoutedRpc instance;

    private readonly Dictionary<string, Delegate> m_functions = new Dictionary<string, Delegate>();

    public ZRoutedRpc()
    {
        instance = this;
    }

    private void Add(string name, Delegate f)
    {
        if (m_functions.ContainsKey(name)) throw new ArgumentException("Routed RPC already registered: " + name);
        m_functions.Add(name, f);
    }

    public void Register(string name, Action<long> f) => Add(name, f);
    public void Register<T>(string name, Action<long, T> f) => Add(name, f);
    public void Register<T, U>(string name, Action<long, T, U> f) => Add(name, f);
    public void Register<T, U, V>(string name, Action<long, T, U, V> f) => Add(name, f);

    public void InvokeRoutedRPC(string methodName, params object[] parameters)
    {
        InvokeRoutedRPC(Everybody, methodName, parameters);
    }

    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        long sender = ZNet.GetUID();
        IEnumerable<long> targets = targetPeerID == Everybody ? ZNet.instance.GetPeerUIDs() : new[] { targetPeerID };
        foreach (long target in targets)
        {
            if (target == ZNet.GetLocalUID())
            {
                // This game registers what it (and the plug-in) listens to.
                ZNet.instance.Send(sender, target, () =>
                {
                    if (m_functions.TryGetValue(methodName, out Delegate f))
                        ZNet.RunAs(target, () => ZNetView.Call(f, sender, parameters, methodName));
                });
            }
            else if (target != sender && ZNet.instance.HasPeer(target))
            {
                ZNet.Print($"-> {ZNet.instance.PeerName(target)}'s game: routed {methodName}({Args(parameters)})");
            }
        }
    }

    internal static string Args(object[] parameters)
    {
        return string.Join(", ", parameters.Select(p => p is string s ? "\"" + s + "\"" : Convert.ToString(p, System.Globalization.CultureInfo.InvariantCulture)));
    }
}
