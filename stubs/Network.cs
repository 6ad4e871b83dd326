// Stand-in for the host game's API: network packages, their registry and the connection manager.
// No real network: a package is written into bytes and queued for the other side, and the host's
// part delivers a queue in this process.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

public enum NetPackageDirection
{
    Both,
    ToServer,
    ToClient,
}

public class PooledBinaryWriter : BinaryWriter
{
    public PooledBinaryWriter(Stream _stream) : base(_stream)
    {
    }
}

public class PooledBinaryReader : BinaryReader
{
    public PooledBinaryReader(Stream _stream) : base(_stream)
    {
    }
}

public abstract class NetPackage
{
    public virtual NetPackageDirection PackageDirection => NetPackageDirection.Both;

    public virtual bool AllowedBeforeAuth => false;

    public abstract void read(PooledBinaryReader _reader);

    /// <summary>The base part is the package's id.</summary>
    public virtual void write(PooledBinaryWriter _writer)
    {
        _writer.Write((ushort)NetPackageManager.GetPackageId(GetType()));
    }

    public abstract void ProcessPackage(World _world, GameManager _callbacks);
}

public static class NetPackageManager
{
    public static readonly Dictionary<string, Type> knownPackageTypes = new Dictionary<string, Type>();
    /// <summary>Ids by index, built from knownPackageTypes in name order.</summary>
    public static Type[] packageIdToClass;
    private static Dictionary<Type, int> packageClassToPackageId;

    private static void ensureMappings()
    {
        if (packageIdToClass != null && packageIdToClass.Length == knownPackageTypes.Count)
            return;
        packageIdToClass = knownPackageTypes.OrderBy(kv => kv.Key, StringComparer.Ordinal).Select(kv => kv.Value).ToArray();
        packageClassToPackageId = new Dictionary<Type, int>();
        for (int i = 0; i < packageIdToClass.Length; i++)
            packageClassToPackageId[packageIdToClass[i]] = i;
    }

    public static T GetPackage<T>() where T : NetPackage, new()
    {
        ensureMappings();
        return new T();
    }

    public static int GetPackageId(Type _type)
    {
        ensureMappings();
        return packageClassToPackageId[_type];
    }

    public static byte[] ToBytes(NetPackage _package)
    {
        MemoryStream ms = new MemoryStream();
        using (PooledBinaryWriter w = new PooledBinaryWriter(ms))
            _package.write(w);
        return ms.ToArray();
    }

    /// <summary>Reads the id, makes the package's class and lets it read the rest.</summary>
    public static NetPackage FromBytes(byte[] _bytes)
    {
        ensureMappings();
        using (PooledBinaryReader r = new PooledBinaryReader(new MemoryStream(_bytes)))
        {
            NetPackage package = (NetPackage)Activator.CreateInstance(packageIdToClass[r.ReadUInt16()]);
            package.read(r);
            return package;
        }
    }
}

public class ClientInfo
{
    public int entityId;
    /// <summary>Bytes sent to this client, not yet delivered.</summary>
    public readonly List<byte[]> queue = new List<byte[]>();

    public void SendPackage(NetPackage _package) => queue.Add(NetPackageManager.ToBytes(_package));
}

public class ClientList
{
    public readonly List<ClientInfo> list = new List<ClientInfo>();

    public ClientInfo ForEntityId(int _entityId) => list.FirstOrDefault(c => c.entityId == _entityId);
}

public class ConnectionManager : SingletonMonoBehaviour<ConnectionManager>
{
    public bool IsServer;
    public bool IsSinglePlayer = true;
    public readonly ClientList Clients = new ClientList();
    /// <summary>Bytes sent to the server, not yet delivered.</summary>
    public readonly List<byte[]> toServer = new List<byte[]>();

    public void SendToServer(NetPackage _package, bool _flush = false) => toServer.Add(NetPackageManager.ToBytes(_package));

    /// <summary>Processes the queued bytes as the receiving side (server or client) would.</summary>
    public void Deliver(List<byte[]> _queue, bool _asServer)
    {
        byte[][] pending = _queue.ToArray();
        _queue.Clear();
        bool wasServer = IsServer;
        IsServer = _asServer;
        try
        {
            foreach (byte[] bytes in pending)
                NetPackageManager.FromBytes(bytes).ProcessPackage(GameManager.Instance.World, GameManager.Instance);
        }
        finally
        {
            IsServer = wasServer;
        }
    }
}
