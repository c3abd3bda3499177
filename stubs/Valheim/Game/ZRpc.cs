// Stand-in for Valheim's ZRpc: named RPCs over one connection. A call is a package of the
// method's stable hash followed by the serialised parameters; the receiver looks the hash up
// and calls the registered handler with typed arguments (extra trailing parameters are ignored,
// as in the game).
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine;

public interface ISerializableParameter
{
    void Serialize(ref ZPackage pkg);

    void Deserialize(ref ZPackage pkg);
}

public static class StringExtensionMethods
{
    // Valheim's string hash (stable across processes, unlike string.GetHashCode).
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            int num = 5381;
            int num2 = num;
            for (int i = 0; i < str.Length && str[i] != '\0'; i += 2)
            {
                num = ((num << 5) + num) ^ str[i];
                if (i == str.Length - 1 || str[i + 1] == '\0')
                {
                    break;
                }
                num2 = ((num2 << 5) + num2) ^ str[i + 1];
            }
            return num + num2 * 1566083941;
        }
    }
}

public class ZRpc : IDisposable
{
    // A registered handler: its delegate, the types of the parameters read from the package,
    // and the name (for log lines).
    internal class RpcMethod
    {
        public string m_name;
        public Delegate m_action;
        public Type[] m_types;

        public void Invoke(object first, ZPackage pkg)
        {
            object[] args = new object[m_types.Length + 1];
            args[0] = first;
            for (int i = 0; i < m_types.Length; i++)
            {
                args[i + 1] = Deserialize(m_types[i], pkg);
            }
            try
            {
                m_action.DynamicInvoke(args);
            }
            catch (TargetInvocationException ex)
            {
                Debug.LogError("RPC " + m_name + " handler failed: " + ex.InnerException);
            }
        }
    }

    private ISocket m_socket;
    private readonly Dictionary<int, RpcMethod> m_functions = new Dictionary<int, RpcMethod>();

    public ZRpc(ISocket socket)
    {
        m_socket = socket;
    }

    public ISocket GetSocket() => m_socket;

    public bool IsConnected() => m_socket != null && m_socket.IsConnected();

    public void Register(string name, Action<ZRpc> f) => Add(name, f);

    public void Register<T>(string name, Action<ZRpc, T> f) => Add(name, f, typeof(T));

    public void Register<T, U>(string name, Action<ZRpc, T, U> f) => Add(name, f, typeof(T), typeof(U));

    public void Register<T, U, V>(string name, Action<ZRpc, T, U, V> f) => Add(name, f, typeof(T), typeof(U), typeof(V));

    public void Register<T, U, V, B>(string name, Action<ZRpc, T, U, V, B> f) => Add(name, f, typeof(T), typeof(U), typeof(V), typeof(B));

    public void Unregister(string name) => m_functions.Remove(name.GetStableHashCode());

    private void Add(string name, Delegate f, params Type[] types)
    {
        m_functions[name.GetStableHashCode()] = new RpcMethod { m_name = name, m_action = f, m_types = types };
    }

    public void Invoke(string method, params object[] parameters)
    {
        if (!IsConnected())
        {
            return;
        }
        ZPackage pkg = new ZPackage();
        pkg.Write(method.GetStableHashCode());
        Serialize(parameters, ref pkg);
        m_socket.Send(pkg);
    }

    // Handles every package received so far (main thread). False once the connection is closed.
    public bool Update()
    {
        // Takes no frame time and exchanges no pings, so an idle peer never times out here; the
        // game's version also pings the peer and closes the socket when replies stop arriving in
        // time.
        bool connected = m_socket.IsConnected();
        ZPackage pkg;
        while (m_socket != null && (pkg = m_socket.Recv()) != null)
        {
            HandlePackage(pkg);
        }
        return connected;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void HandlePackage(ZPackage package)
    {
        int hash = package.ReadInt();
        if (m_functions.TryGetValue(hash, out RpcMethod method))
        {
            method.Invoke(this, package);
        }
    }

    public void Dispose()
    {
        m_socket?.Dispose();
    }

    public static void Serialize(object[] parameters, ref ZPackage pkg)
    {
        foreach (object p in parameters)
        {
            switch (p)
            {
                case int v: pkg.Write(v); break;
                case uint v: pkg.Write(v); break;
                case long v: pkg.Write(v); break;
                case ulong v: pkg.Write(v); break;
                case float v: pkg.Write(v); break;
                case double v: pkg.Write(v); break;
                case bool v: pkg.Write(v); break;
                case byte v: pkg.Write(v); break;
                case string v: pkg.Write(v); break;
                case byte[] v: pkg.Write(v); break;
                case ZPackage v: pkg.Write(v); break;
                case Vector3 v: pkg.Write(v); break;
                case ZDOID v: pkg.Write(v); break;
                case List<string> v:
                    pkg.Write(v.Count);
                    foreach (string s in v)
                    {
                        pkg.Write(s);
                    }
                    break;
                case ISerializableParameter v: v.Serialize(ref pkg); break;
                default:
                    throw new ArgumentException("ZRpc: unsupported parameter type " + (p?.GetType().Name ?? "null"));
            }
        }
    }

    public static object Deserialize(Type t, ZPackage pkg)
    {
        if (t == typeof(int)) return pkg.ReadInt();
        if (t == typeof(uint)) return pkg.ReadUInt();
        if (t == typeof(long)) return pkg.ReadLong();
        if (t == typeof(ulong)) return pkg.ReadULong();
        if (t == typeof(float)) return pkg.ReadSingle();
        if (t == typeof(double)) return pkg.ReadDouble();
        if (t == typeof(bool)) return pkg.ReadBool();
        if (t == typeof(byte)) return pkg.ReadByte();
        if (t == typeof(string)) return pkg.ReadString();
        if (t == typeof(byte[])) return pkg.ReadByteArray();
        if (t == typeof(ZPackage)) return pkg.ReadPackage();
        if (t == typeof(Vector3)) return pkg.ReadVector3();
        if (t == typeof(ZDOID)) return pkg.ReadZDOID();
        if (t == typeof(List<string>))
        {
            int count = pkg.ReadInt();
            var list = new List<string>(count);
            for (int i = 0; i < count; i++)
            {
                list.Add(pkg.ReadString());
            }
            return list;
        }
        if (typeof(ISerializableParameter).IsAssignableFrom(t))
        {
            var value = (ISerializableParameter)Activator.CreateInstance(t);
            value.Deserialize(ref pkg);
            return value;
        }
        throw new ArgumentException("ZRpc: unsupported parameter type " + t.Name);
    }
}
