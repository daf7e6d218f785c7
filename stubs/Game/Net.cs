// Stand-in for the game's network view, replicated-object and sound classes (host program, not rebuilt).
using System;
using System.Collections.Generic;
using UnityEngine;

public struct ZDOID : IEquatable<ZDOID>
{
    public static readonly ZDOID None = default;
    public long UserID;
    public uint ID;
    public ZDOID(long user, uint id) { UserID = user; ID = id; }
    public bool IsNone() => UserID == 0 && ID == 0;
    public bool Equals(ZDOID o) => UserID == o.UserID && ID == o.ID;
    public override bool Equals(object o) => o is ZDOID z && Equals(z);
    public override int GetHashCode() => HashCode.Combine(UserID, ID);
    public static bool operator ==(ZDOID a, ZDOID b) => a.Equals(b);
    public static bool operator !=(ZDOID a, ZDOID b) => !a.Equals(b);
}

/// Replicated key-value store of one networked object; kept in memory here.
public class ZDO
{
    public ZDOID m_uid;
    private long m_owner;
    private readonly Dictionary<string, object> m_values = new Dictionary<string, object>();
    public long GetOwner() => m_owner;
    public void SetOwner(long uid) => m_owner = uid;
    public bool IsOwner() => m_owner == ZNetView.s_localUid;
    private T Get<T>(string key, T fallback) => m_values.TryGetValue(key, out var v) && v is T t ? t : fallback;
    private T Get<T>(int key, T fallback) => m_values.TryGetValue("#" + key, out var v) && v is T t ? t : fallback;
    public void Set(string name, int value) => m_values[name] = value;
    public void Set(string name, float value) => m_values[name] = value;
    /// <summary>
    /// A bool is kept as a bool here, so GetInt on its key gives the default; the game's ZDO stores
    /// it as the int 0 or 1.
    /// </summary>
    public void Set(string name, bool value) => m_values[name] = value;
    public void Set(string name, string value) => m_values[name] = value;
    public void Set(string name, Vector3 value) => m_values[name] = value;
    /// <summary>
    /// Hashed keys are kept apart from named ones, so a value set by name is not found under the
    /// name's GetStableHashCode; the game's ZDO hashes each name, so both reach the same value.
    /// </summary>
    public void Set(int hash, int value) => m_values["#" + hash] = value;
    public void Set(int hash, float value) => m_values["#" + hash] = value;
    public void Set(int hash, string value) => m_values["#" + hash] = value;
    public void Set(int hash, Vector3 value) => m_values["#" + hash] = value;
    public int GetInt(string name, int defaultValue = 0) => Get(name, defaultValue);
    public float GetFloat(string name, float defaultValue = 0f) => Get(name, defaultValue);
    public bool GetBool(string name, bool defaultValue = false) => Get(name, defaultValue);
    public string GetString(string name, string defaultValue = "") => Get(name, defaultValue);
    public Vector3 GetVec3(string name, Vector3 defaultValue) => Get(name, defaultValue);
    public int GetInt(int hash, int defaultValue = 0) => Get(hash, defaultValue);
    public float GetFloat(int hash, float defaultValue = 0f) => Get(hash, defaultValue);
    public string GetString(int hash, string defaultValue = "") => Get(hash, defaultValue);
    public Vector3 GetVec3(int hash, Vector3 defaultValue) => Get(hash, defaultValue);
}

public class ZNetView : MonoBehaviour
{
    public const long Everybody = 0L;
    /// Id of this peer; ZDOs owned by it report IsOwner.
    public static long s_localUid = 1L;
    private ZDO m_zdo = new ZDO { m_uid = new ZDOID(1L, 1u) };
    private readonly Dictionary<string, Delegate> m_functions = new Dictionary<string, Delegate>();
    public ZDOID m_uid => m_zdo?.m_uid ?? ZDOID.None;
    public ZNetView() { m_zdo.SetOwner(s_localUid); }
    public bool IsValid() => m_zdo != null;
    public bool IsOwner() => m_zdo != null && m_zdo.IsOwner();
    public ZDO GetZDO() => m_zdo;
    /// Host hook: replaces (or clears, with null) the replicated object behind this view.
    public void SetZDO(ZDO zdo) => m_zdo = zdo;
    public void Destroy() { m_zdo = null; UnityEngine.Object.Destroy(gameObject); }
    public void Register(string name, Action<long> f) => m_functions[name] = f;
    public void Register<T>(string name, Action<long, T> f) => m_functions[name] = f;
    public void Register<T, U>(string name, Action<long, T, U> f) => m_functions[name] = f;
    public void Register<T, U, V>(string name, Action<long, T, U, V> f) => m_functions[name] = f;
    public void Unregister(string name) => m_functions.Remove(name);
    /// Delivers the call locally, as the local peer receiving its own broadcast.
    public void InvokeRPC(long targetID, string method, params object[] parameters)
    {
        if (!m_functions.TryGetValue(method, out var f)) return;
        var args = new object[parameters.Length + 1];
        args[0] = s_localUid;
        Array.Copy(parameters, 0, args, 1, parameters.Length);
        f.DynamicInvoke(args);
    }
    public void InvokeRPC(string method, params object[] parameters) => InvokeRPC(Everybody, method, parameters);
}

public class ZSFX : MonoBehaviour
{
    public AudioClip[] m_audioClips = new AudioClip[0];
    public float m_minPitch = 1f, m_maxPitch = 1f;
    public float m_minVol = 1f, m_maxVol = 1f;
    public bool m_playOnAwake = true;
}

public static class StringExtensionMethods
{
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            int h1 = 5381, h2 = h1;
            for (int i = 0; i < str.Length && str[i] != '\0'; i += 2)
            {
                h1 = ((h1 << 5) + h1) ^ str[i];
                if (i == str.Length - 1 || str[i + 1] == '\0') break;
                h2 = ((h2 << 5) + h2) ^ str[i + 1];
            }
            return h1 + h2 * 1566083941;
        }
    }
}
