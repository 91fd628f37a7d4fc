// Stand-in for the game's networking (ZNet, ZNetPeer, ZNetView, ZDO, ZDOID, ZDOVars, ZDOMan, ZRoutedRpc, ZPackage,
// ZNetScene): one peer that is also the server, whose characters are its players'. ZDOs are real key-value stores
// kept by ZDOMan; remote calls run the handlers registered here; ZNetScene is the prefab registry and the list of
// network objects.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public struct ZDOID : IEquatable<ZDOID>
{
    public static readonly ZDOID None = default;

    public ZDOID(long userID, uint id)
    {
        UserID = userID;
        ID = id;
    }

    public long UserID { get; }
    public uint ID { get; }
    public bool IsNone() => this == None;
    public bool Equals(ZDOID other) => UserID == other.UserID && ID == other.ID;
    public override bool Equals(object obj) => obj is ZDOID o && Equals(o);
    public override int GetHashCode() => UserID.GetHashCode() ^ ID.GetHashCode();
    public static bool operator ==(ZDOID a, ZDOID b) => a.Equals(b);
    public static bool operator !=(ZDOID a, ZDOID b) => !a.Equals(b);
    public override string ToString() => UserID + ":" + ID;
}

/// <summary>A network object's saved state: values by the stable hash of their name.</summary>
public class ZDO
{
    private readonly Dictionary<int, object> values = new Dictionary<int, object>();
    public ZDOID m_uid;
    private long owner;

    private Vector3 position;
    private int prefab;

    public long GetOwner() => owner;
    public Vector3 GetPosition() => position;
    public void SetPosition(Vector3 pos) => position = pos;
    public int GetPrefab() => prefab;
    public void SetPrefab(int hash) => prefab = hash;
    public void SetOwner(long uid) => owner = uid;
    public bool IsOwner() => owner == ZDOMan.GetSessionID();

    private T Get<T>(int hash, T defaultValue) => values.TryGetValue(hash, out var v) && v is T t ? t : defaultValue;
    public void Set(int hash, object value) => values[hash] = value;
    public void Set(string name, int value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, float value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, long value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, bool value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, string value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, Vector3 value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, byte[] value) => Set(name.GetStableHashCode(), value);
    public void Set(int hash, int value) => values[hash] = value;
    public void Set(int hash, bool value) => values[hash] = value;
    public int GetInt(string name, int defaultValue = 0) => GetInt(name.GetStableHashCode(), defaultValue);
    public int GetInt(int hash, int defaultValue = 0) => Get(hash, defaultValue);
    public float GetFloat(string name, float defaultValue = 0f) => GetFloat(name.GetStableHashCode(), defaultValue);
    public float GetFloat(int hash, float defaultValue = 0f) => Get(hash, defaultValue);
    public long GetLong(string name, long defaultValue = 0L) => Get(name.GetStableHashCode(), defaultValue);
    public bool GetBool(string name, bool defaultValue = false) => GetBool(name.GetStableHashCode(), defaultValue);
    public bool GetBool(int hash, bool defaultValue = false) => Get(hash, defaultValue);
    public string GetString(string name, string defaultValue = "") => GetString(name.GetStableHashCode(), defaultValue);
    public string GetString(int hash, string defaultValue = "") => Get(hash, defaultValue);
    public Vector3 GetVec3(string name, Vector3 defaultValue) => Get(name.GetStableHashCode(), defaultValue);
    public byte[] GetByteArray(string name, byte[] defaultValue = null) => Get(name.GetStableHashCode(), defaultValue);
}

/// <summary>The names of the game's own ZDO values, as hashes.</summary>
public static class ZDOVars
{
    public static readonly int s_health = "health".GetStableHashCode();
    public static readonly int s_state = "state".GetStableHashCode();
    public static readonly int s_text = "text".GetStableHashCode();
    public static readonly int s_item = "item".GetStableHashCode();
    public static readonly int s_items = "items".GetStableHashCode();
    public static readonly int s_fuel = "fuel".GetStableHashCode();
    public static readonly int s_inBed = "inBed".GetStableHashCode();
    public static readonly int s_tamedName = "TamedName".GetStableHashCode();
    public static readonly int s_haveSaddleHash = "HaveSaddle".GetStableHashCode();
    public static readonly int s_modelIndex = "ModelIndex".GetStableHashCode();
    public static readonly int s_skinColor = "SkinColor".GetStableHashCode();
    public static readonly int s_hairColor = "HairColor".GetStableHashCode();
    public static readonly int s_hairItem = "HairItem".GetStableHashCode();
    public static readonly int s_beardItem = "BeardItem".GetStableHashCode();
    public static readonly int s_noBeard = "NoBeard".GetStableHashCode();
}

/// <summary>How far around a point objects are simulated.</summary>
public struct SimulationDistance
{
    /// <summary>
    /// Only the active area is kept, and distantArea and includeDistant are dropped in this stub.
    /// </summary>
    public SimulationDistance(int activeArea, int distantArea, bool includeDistant) => ActiveArea = activeArea;

    public int ActiveArea { get; }
}

public class ZDOMan
{
    public static ZDOMan instance = new ZDOMan();
    private readonly Dictionary<ZDOID, ZDO> zdos = new Dictionary<ZDOID, ZDO>();
    private uint nextId;

    public static long GetSessionID() => ZNet.SessionID;

    internal ZDO CreateNewZDO(Vector3 position)
    {
        var zdo = new ZDO { m_uid = new ZDOID(GetSessionID(), ++nextId) };
        zdo.SetOwner(GetSessionID());
        zdo.SetPosition(position);
        zdos[zdo.m_uid] = zdo;
        return zdo;
    }

    public ZDO GetZDO(ZDOID id) => zdos.TryGetValue(id, out var z) ? z : null;

    public void DestroyZDO(ZDO zdo)
    {
        zdos.Remove(zdo.m_uid);
    }

    /// <summary>The ZDOs in the zone (and, with a distant list, none further here).</summary>
    public void FindSectorObjects(Vector2s sector, SimulationDistance distance, List<ZDO> sectorObjects, List<ZDO> distantSectorObjects)
    {
        // The distantSectorObjects list is never filled in this stub, whereas the game adds the
        // objects of the distant area to it.
        foreach (var zdo in zdos.Values)
        {
            var z = ZoneSystem.GetZone(zdo.GetPosition());
            if (Math.Abs(z.x - sector.x) <= distance.ActiveArea && Math.Abs(z.y - sector.y) <= distance.ActiveArea)
            {
                sectorObjects.Add(zdo);
            }
        }
    }
}

public class ZNetPeer
{
    public long m_uid;
    public Vector3 m_refPos;
    public ZDOID m_characterID;
}

/// <summary>This game's one peer, which is also the server; a dedicated one (no local player) when the host says so.</summary>
public class ZNet : MonoBehaviour
{
    internal const long SessionID = 1;
    public static ZNet instance;
    public static bool m_isDedicated;
    private readonly ZNetPeer self = new ZNetPeer { m_uid = SessionID };
    private double netTime;
    private long worldUid;

    private void Awake() => instance = this;

    private void Update() => netTime += Time.deltaTime;

    /// <summary>
    /// Always true in this stub, whereas the game answers false on a client.
    /// </summary>
    public bool IsServer() => true;
    public bool IsDedicated() => m_isDedicated;
    public double GetTimeSeconds() => netTime;
    public void SetNetTime(double time) => netTime = time;
    public long GetWorldUID() => worldUid;
    public ZNetPeer GetServerPeer() => self;
    public List<ZNetPeer> GetPeers() => new List<ZNetPeer> { self };
    public void SetReferencePosition(Vector3 pos) => self.m_refPos = pos;
    public Vector3 GetReferencePosition() => self.m_refPos;

    /// <summary>The players' characters.</summary>
    public List<ZDO> GetAllCharacterZDOS() =>
        Player.GetAllPlayers().Select(c => c.GetComponent<ZNetView>()?.GetZDO()).Where(z => z != null).ToList();
}

/// <summary>Calls to a named handler on a peer: handlers take the sender's id, then the call's values.</summary>
public class ZRoutedRpc
{
    public const long Everybody = 0L;
    public static ZRoutedRpc instance = new ZRoutedRpc();
    private readonly Dictionary<string, Delegate> handlers = new Dictionary<string, Delegate>();

    public void Register(string name, Action<long> f) => handlers[name] = f;
    public void Register<T>(string name, Action<long, T> f) => handlers[name] = f;
    public void Register<T, U>(string name, Action<long, T, U> f) => handlers[name] = f;
    public void Register<T, U, V>(string name, Action<long, T, U, V> f) => handlers[name] = f;

    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        // A call aimed at any other peer id is dropped here, whereas the game routes it to that
        // peer.
        if ((targetPeerID == Everybody || targetPeerID == ZNet.SessionID) && handlers.TryGetValue(methodName, out var h))
        {
            h.DynamicInvoke(new object[] { ZNet.SessionID }.Concat(parameters).ToArray());
        }
    }

    public void InvokeRoutedRPC(string methodName, params object[] parameters) => InvokeRoutedRPC(Everybody, methodName, parameters);
}

public class ZPackage
{
    private readonly MemoryStream stream = new MemoryStream();
    private readonly BinaryWriter writer;

    public ZPackage() => writer = new BinaryWriter(stream);

    public void Write(int data) => writer.Write(data);
    public void SetPos(int pos) => stream.Position = pos;
    public void Write(string data) => writer.Write(data);
    public byte[] GetArray() => stream.ToArray();
}

/// <summary>Moves a network object's position and rotation to the other peers.</summary>
public class ZSyncTransform : MonoBehaviour
{
    public bool m_syncPosition = true;
    public bool m_syncRotation = true;
}

/// <summary>A network object: its ZDO (made on Awake unless creation is held back), its remote calls.</summary>
public class ZNetView : MonoBehaviour
{
    public const long Everybody = 0L;
    public static bool m_forceDisableInit;
    private static bool ghostInit;
    public bool m_persistent;
    private ZDO zdo;
    private readonly Dictionary<string, Delegate> rpcs = new Dictionary<string, Delegate>();

    public static void StartGhostInit() => ghostInit = true;
    public static void FinishGhostInit() => ghostInit = false;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        if (!m_forceDisableInit && !ghostInit && ZDOMan.instance != null)
        {
            zdo = ZDOMan.instance.CreateNewZDO(transform.position);
            zdo.SetPrefab(Utils.GetPrefabName(gameObject).GetStableHashCode());
            ZNetScene.instance?.AddInstance(zdo, this);
        }
    }

    internal void ResetZDO() => zdo = null;

    public ZDO GetZDO() => zdo;
    public bool IsValid() => zdo != null;
    public bool IsOwner() => zdo != null && zdo.IsOwner();
    public void ClaimOwnership() => zdo?.SetOwner(ZDOMan.GetSessionID());
    public void Destroy() => ZNetScene.instance?.Destroy(gameObject);

    public void Register(string name, Action<long> f) => rpcs[name] = f;
    public void Register<T>(string name, Action<long, T> f) => rpcs[name] = f;
    public void Register<T, U>(string name, Action<long, T, U> f) => rpcs[name] = f;

    /// <summary>
    /// targetID is ignored in this stub, so the local handler runs whatever peer is named, whereas
    /// the game sends the call to the given peer or to the object's owner.
    /// </summary>
    public void InvokeRPC(long targetID, string method, params object[] parameters)
    {
        if (rpcs.TryGetValue(method, out var h))
        {
            h.DynamicInvoke(new object[] { ZNet.SessionID }.Concat(parameters).ToArray());
        }
    }

    public void InvokeRPC(string method, params object[] parameters) => InvokeRPC(Everybody, method, parameters);
}

/// <summary>The prefabs by name, and the network objects of the scene by their ZDO.</summary>
public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();
    private readonly Dictionary<string, GameObject> named = new Dictionary<string, GameObject>();
    private readonly Dictionary<ZDO, ZNetView> instances = new Dictionary<ZDO, ZNetView>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        instance = this;
        foreach (var p in m_prefabs)
        {
            named[p.name] = p;
        }

        Jotunn.Managers.PrefabManager.VanillaPrefabsAvailable(this);
    }

    internal void AddPrefab(GameObject prefab)
    {
        if (!m_prefabs.Contains(prefab))
        {
            m_prefabs.Add(prefab);
        }

        named[prefab.name] = prefab;
    }

    internal void AddInstance(ZDO zdo, ZNetView view) => instances[zdo] = view;

    public GameObject GetPrefab(string name) => named.TryGetValue(name, out var p) ? p : null;
    public GameObject GetPrefab(int hash) => m_prefabs.Find(p => p.name.GetStableHashCode() == hash);
    public ZNetView FindInstance(ZDO zdo) => zdo != null && instances.TryGetValue(zdo, out var v) && v != null ? v : null;
    public GameObject FindInstance(ZDOID id) => FindInstance(ZDOMan.instance.GetZDO(id))?.gameObject;
    public bool IsAreaReady(Vector3 point) => ZoneSystem.instance == null || ZoneSystem.instance.IsZoneLoaded(point);

    /// <summary>Destroys a network object and its ZDO.</summary>
    public void Destroy(GameObject go)
    {
        var view = go.GetComponent<ZNetView>();
        if (view != null && view.GetZDO() is ZDO zdo)
        {
            instances.Remove(zdo);
            ZDOMan.instance.DestroyZDO(zdo);
            view.ResetZDO();
        }

        UnityEngine.Object.Destroy(go);
    }
}
