// Stand-in for the game's networking (global namespace): ZDOs and their store, net views, the
// scene's prefabs and instances, packages, and RPCs that are delivered on this machine.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public struct Vector2s : IEquatable<Vector2s>
{
	public short x, y;
	public Vector2s(int x, int y) { this.x = (short)x; this.y = (short)y; }
	public static Vector2s operator +(Vector2s a, Vector2s b) => new(a.x + b.x, a.y + b.y);
	public static Vector2s operator -(Vector2s a, Vector2s b) => new(a.x - b.x, a.y - b.y);
	public static bool operator ==(Vector2s a, Vector2s b) => a.x == b.x && a.y == b.y;
	public static bool operator !=(Vector2s a, Vector2s b) => !(a == b);
	public bool Equals(Vector2s other) => this == other;
	public override bool Equals(object obj) => obj is Vector2s v && this == v;
	public override int GetHashCode() => HashCode.Combine(x, y);
	public override string ToString() => $"({x}, {y})";
}

public struct ZDOID : IEquatable<ZDOID>
{
	public static readonly ZDOID None = new(0, 0);
	public ZDOID(long userID, uint id) { UserID = userID; ID = id; }
	public long UserID { get; }
	public uint ID { get; }
	public static bool operator ==(ZDOID a, ZDOID b) => a.UserID == b.UserID && a.ID == b.ID;
	public static bool operator !=(ZDOID a, ZDOID b) => !(a == b);
	public bool Equals(ZDOID other) => this == other;
	public override bool Equals(object obj) => obj is ZDOID z && this == z;
	public override int GetHashCode() => HashCode.Combine(UserID, ID);
	public override string ToString() => $"{UserID}:{ID}";
}

public static class StringExtensionMethods
{
	// A hash that is the same in every run, for prefab names.
	public static int GetStableHashCode(this string str)
	{
		unchecked
		{
			int hash = 5381;
			foreach (char c in str) hash = hash * 33 ^ c;
			return hash;
		}
	}
}

public class ZPackage
{
	private readonly MemoryStream stream;
	private readonly BinaryWriter writer;
	private readonly BinaryReader reader;

	public ZPackage() : this(Array.Empty<byte>()) { }

	public ZPackage(byte[] data)
	{
		stream = new MemoryStream();
		stream.Write(data, 0, data.Length);
		stream.Position = 0;
		writer = new BinaryWriter(stream);
		reader = new BinaryReader(stream);
	}

	public byte[] GetArray() => stream.ToArray();
	public void SetPos(int pos) => stream.Position = pos;
	public void Write(int value) => writer.Write(value);
	public void Write(long value) => writer.Write(value);
	public void Write(float value) => writer.Write(value);
	public void Write(string value) => writer.Write(value);
	public void Write(Vector3 v) { writer.Write(v.x); writer.Write(v.y); writer.Write(v.z); }
	public int ReadInt() => reader.ReadInt32();
	public long ReadLong() => reader.ReadInt64();
	public float ReadSingle() => reader.ReadSingle();
	public string ReadString() => reader.ReadString();
	public Vector3 ReadVector3() => new(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
}

public class ZDO
{
	private Dictionary<string, object> values = new();
	public ZDOID m_uid;
	private Vector3 position;
	private Quaternion rotation = Quaternion.identity;
	private int prefab;
	private long owner;

	public void Init()
	{
		values = new Dictionary<string, object>();
		owner = 0;
	}

	public void Set(string name, int value) => values[name] = value;
	public void Set(string name, float value) => values[name] = value;
	public void Set(string name, long value) => values[name] = value;
	public void Set(string name, bool value) => values[name] = value ? 1 : 0;
	public void Set(string name, ZDOID value) => values[name] = value;
	public int GetInt(string name, int defaultValue = 0) => values.TryGetValue(name, out object v) && v is int i ? i : defaultValue;
	public float GetFloat(string name, float defaultValue = 0f) => values.TryGetValue(name, out object v) && v is float f ? f : defaultValue;
	public long GetLong(string name, long defaultValue = 0L) => values.TryGetValue(name, out object v) && v is long l ? l : defaultValue;
	public bool GetBool(string name, bool defaultValue = false) => values.TryGetValue(name, out object v) && v is int i ? i != 0 : defaultValue;
	public ZDOID GetZDOID(string name) => values.TryGetValue(name, out object v) && v is ZDOID z ? z : ZDOID.None;

	public void SetPrefab(int hash) => prefab = hash;
	public int GetPrefab() => prefab;
	public void SetPosition(Vector3 pos) => position = pos;
	public Vector3 GetPosition() => position;
	public void SetRotation(Quaternion rot) => rotation = rot;
	public Quaternion GetRotation() => rotation;
	public Vector2s GetSector() => ZoneSystem.GetZone(position);
	public void SetOwnerInternal(long uid) => owner = uid;
	public void SetOwner(long uid) => owner = uid;
	public bool IsOwner() => owner == ZDOMan.GetSessionID();

	public void Serialize(ZPackage pkg)
	{
		pkg.Write(prefab);
		pkg.Write(position);
		pkg.Write(values.Count);
		foreach (KeyValuePair<string, object> kv in values)
		{
			pkg.Write(kv.Key);
			switch (kv.Value)
			{
				case int i: pkg.Write(0); pkg.Write(i); break;
				case float f: pkg.Write(1); pkg.Write(f); break;
				case long l: pkg.Write(2); pkg.Write(l); break;
				case ZDOID z: pkg.Write(4); pkg.Write(z.UserID); pkg.Write((long)z.ID); break;
			}
		}
	}

	public void Deserialize(ZPackage pkg)
	{
		prefab = pkg.ReadInt();
		position = pkg.ReadVector3();
		for (int n = pkg.ReadInt(); n > 0; --n)
		{
			string key = pkg.ReadString();
			values[key] = pkg.ReadInt() switch
			{
				0 => pkg.ReadInt(),
				1 => pkg.ReadSingle(),
				2 => pkg.ReadLong(),
				_ => new ZDOID(pkg.ReadLong(), (uint)pkg.ReadLong()),
			};
		}
	}
}

public class ZDOMan
{
	public static ZDOMan instance;
	public readonly Dictionary<ZDOID, ZDO> m_objectsByID = new();
	public long m_sessionID;
	public uint m_nextUid = 1;

	public ZDOMan(long sessionID)
	{
		m_sessionID = sessionID;
		instance = this;
	}

	public static long GetSessionID() => instance?.m_sessionID ?? 0;
	public ZDO GetZDO(ZDOID id) => id != ZDOID.None && m_objectsByID.TryGetValue(id, out ZDO zdo) ? zdo : null;

	public ZDO CreateNewZDO(Vector3 position, int prefabHash)
	{
		ZDO zdo = new() { m_uid = new ZDOID(m_sessionID, m_nextUid++) };
		zdo.Init();
		zdo.SetPosition(position);
		zdo.SetPrefab(prefabHash);
		zdo.SetOwner(m_sessionID);
		m_objectsByID[zdo.m_uid] = zdo;
		return zdo;
	}

	public void DestroyZDO(ZDO zdo) => m_objectsByID.Remove(zdo.m_uid);
}

public class ZNetView : MonoBehaviour
{
	internal static ZDO initZDO;
	public bool m_persistent;
	private ZDO m_zdo;

	// Takes the ZDO that the scene hands in, or registers a new one for this object.
	[MethodImpl(MethodImplOptions.NoInlining)]
	public void Awake()
	{
		if (initZDO != null)
		{
			m_zdo = initZDO;
			initZDO = null;
		}
		else if (ZDOMan.instance != null)
		{
			m_zdo = ZDOMan.instance.CreateNewZDO(transform.position, name.Replace("(Clone)", "").GetStableHashCode());
		}
		if (m_zdo != null && ZNetScene.instance) ZNetScene.instance.m_instances[m_zdo] = this;
	}

	public void OnDestroy()
	{
		if (m_zdo != null && ZNetScene.instance && ZNetScene.instance.m_instances.TryGetValue(m_zdo, out ZNetView view) && view == this)
			ZNetScene.instance.m_instances.Remove(m_zdo);
	}

	public ZDO GetZDO() => m_zdo;
	public void ClaimOwnership() => m_zdo?.SetOwner(ZDOMan.GetSessionID());
}

public class ZNetScene : MonoBehaviour
{
	public static ZNetScene s_instance;
	public static ZNetScene instance => s_instance;
	public List<GameObject> m_prefabs = new();
	public readonly Dictionary<ZDO, ZNetView> m_instances = new();
	private readonly Dictionary<int, GameObject> namedPrefabs = new();

	[MethodImpl(MethodImplOptions.NoInlining)]
	public void Awake()
	{
		s_instance = this;
		m_prefabs.AddRange(GameContent.Prefabs.Where(p => !m_prefabs.Contains(p)));
		foreach (GameObject prefab in m_prefabs) namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
	}

	public GameObject GetPrefab(string name) => GetPrefab(name.GetStableHashCode());
	public GameObject GetPrefab(int hash) => namedPrefabs.TryGetValue(hash, out GameObject prefab) ? prefab : null;

	// Instantiates the object that a ZDO describes, which takes that ZDO.
	public GameObject CreateObject(ZDO zdo)
	{
		GameObject prefab = GetPrefab(zdo.GetPrefab());
		if (prefab == null) return null;
		ZNetView.initZDO = zdo;
		GameObject go = Instantiate(prefab, zdo.GetPosition(), zdo.GetRotation());
		ZNetView.initZDO = null;
		return go;
	}

	public void Destroy(GameObject go)
	{
		if (go.GetComponent<ZNetView>()?.GetZDO() is { } zdo)
		{
			m_instances.Remove(zdo);
			ZDOMan.instance?.DestroyZDO(zdo);
		}
		UnityEngine.Object.Destroy(go);
	}
}

public class ZRpc
{
	private readonly Dictionary<string, Delegate> handlers = new();
	private ZRpc other;

	// Two ends of one connection on this machine.
	public static (ZRpc, ZRpc) CreatePair()
	{
		ZRpc a = new(), b = new();
		a.other = b;
		b.other = a;
		return (a, b);
	}

	public void Register(string name, Action<ZRpc> f) => handlers[name] = f;
	public void Register<T>(string name, Action<ZRpc, T> f) => handlers[name] = f;

	public void Invoke(string method, params object[] parameters)
	{
		// Runs the other end's handler at once on this thread, with that end as the first
		// argument, unlike the game, which sends the call over the connection; a method with no
		// handler on the other end is dropped without notice.
		if (other != null && other.handlers.TryGetValue(method, out Delegate handler))
			handler.DynamicInvoke(new object[] { other }.Concat(parameters).ToArray());
	}
}

public class ZNetPeer
{
	public ZRpc m_rpc;
	public ZNetPeer(ZRpc rpc) => m_rpc = rpc;
}

public class ZRoutedRpc
{
	public static ZRoutedRpc instance;
	private readonly Dictionary<string, Delegate> handlers = new();
	public ZRoutedRpc() => instance = this;

	public void Register<T>(string name, Action<long, T> f) => handlers[name] = f;

	// Delivered to this machine's handler; a package is read from its start.
	public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
	{
		// The target peer ID is ignored, and the sender handed to the handler is this session's
		// own ID, unlike the game, which routes the call over the network to the target.
		if (handlers.TryGetValue(methodName, out Delegate handler))
			handler.DynamicInvoke(new object[] { ZDOMan.GetSessionID() }.Concat(parameters.Select(p => p is ZPackage pkg ? new ZPackage(pkg.GetArray()) : p)).ToArray());
	}
}

public class ZNet : MonoBehaviour
{
	public static ZNet instance;
	public bool m_isServer = true;
	public bool m_isDedicated;
	public double m_netTime = 900;
	public readonly List<ZNetPeer> m_peers = new();

	[MethodImpl(MethodImplOptions.NoInlining)]
	public void Awake()
	{
		instance = this;
		ZDOMan.instance ??= new ZDOMan(DateTime.Now.Ticks);
		ZRoutedRpc.instance ??= new ZRoutedRpc();
	}

	private void Update() => m_netTime += Time.deltaTime;
	public bool IsServer() => m_isServer;
	public bool IsDedicated() => m_isDedicated;
	public double GetTimeSeconds() => m_netTime;
	public ZNetPeer GetServerPeer() => m_isServer ? null : m_peers.FirstOrDefault();

	[MethodImpl(MethodImplOptions.NoInlining)]
	public void OnNewConnection(ZNetPeer peer) => m_peers.Add(peer);
}
