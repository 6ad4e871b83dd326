// Stand-in for the host game's API: logging, mod loading types, the world with its chunks, tile
// entities and entities, and the game manager's tick. Written from the mod's calls; not the game.
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Stands in for the host game's core API: a log that keeps every line, integer block vectors,
/// chunks keyed by their chunk column, a world that lists tile entities, entities and players, and
/// a game manager whose tick here only moves the frame clock on.
/// </summary>
public static class Log
{
    /// <summary>Every line logged, for the host's part to read back.</summary>
    public static readonly List<string> Lines = new List<string>();

    public static void Out(string _s) => write("INF " + _s);

    public static void Warning(string _s) => write("WRN " + _s);

    private static void write(string line)
    {
        lock (Lines)
            Lines.Add(line);
        Console.WriteLine(line);
    }
}

public class Mod
{
    public string Path;
}

public interface IModApi
{
    void InitMod(Mod _modInstance);
}

public struct Vector3i : IEquatable<Vector3i>
{
    public int x, y, z;

    public Vector3i(int _x, int _y, int _z)
    {
        x = _x;
        y = _y;
        z = _z;
    }

    /// <summary>The block that holds the point: each axis is floored.</summary>
    public Vector3i(Vector3 _v) : this(Mathf.FloorToInt(_v.x), Mathf.FloorToInt(_v.y), Mathf.FloorToInt(_v.z))
    {
    }

    public static Vector3i operator +(Vector3i a, Vector3i b) => new Vector3i(a.x + b.x, a.y + b.y, a.z + b.z);
    public static Vector3i operator -(Vector3i a, Vector3i b) => new Vector3i(a.x - b.x, a.y - b.y, a.z - b.z);
    public static bool operator ==(Vector3i a, Vector3i b) => a.Equals(b);
    public static bool operator !=(Vector3i a, Vector3i b) => !a.Equals(b);

    public bool Equals(Vector3i other) => x == other.x && y == other.y && z == other.z;
    public override bool Equals(object obj) => obj is Vector3i other && Equals(other);
    public override int GetHashCode() => (x * 397 ^ y) * 397 ^ z;
    public override string ToString() => $"({x}, {y}, {z})";
}

public class DictionaryList<TKey, TValue>
{
    public readonly Dictionary<TKey, TValue> dict = new Dictionary<TKey, TValue>();
    public readonly List<TValue> list = new List<TValue>();

    public void Add(TKey _key, TValue _value)
    {
        dict.Add(_key, _value);
        list.Add(_value);
    }
}

public class SingletonMonoBehaviour<T> where T : class
{
    public static T Instance;
}

public enum EnumGameStats
{
    GameModeId,
}

public static class GameStats
{
    private static readonly Dictionary<EnumGameStats, int> ints = new Dictionary<EnumGameStats, int>();

    public static int GetInt(EnumGameStats _eProperty) => ints.TryGetValue(_eProperty, out int v) ? v : 0;

    public static void SetInt(EnumGameStats _eProperty, int _value) => ints[_eProperty] = _value;
}

public class GameManager
{
    public static GameManager Instance;
    public World World;

    /// <summary>One frame of the game: the keys pressed for this frame go down now.</summary>
    public void UpdateTick()
    {
        // The real game manager's tick runs the whole game update; in this stub it only advances
        // Time to the next frame.
        Time.NextFrame();
    }
}

public class Chunk
{
    public readonly DictionaryList<Vector3i, TileEntity> tileEntities = new DictionaryList<Vector3i, TileEntity>();
}

public class ChunkCluster
{
    private readonly Dictionary<long, Chunk> chunks = new Dictionary<long, Chunk>();

    private static long key(int _x, int _z) => ((long)_x << 32) ^ (uint)_z;

    public Chunk GetChunkSync(int _x, int _z) => chunks.TryGetValue(key(_x, _z), out Chunk c) ? c : null;

    public Chunk GetOrCreateChunk(int _x, int _z)
    {
        Chunk c = GetChunkSync(_x, _z);
        if (c == null)
            chunks[key(_x, _z)] = c = new Chunk();
        return c;
    }
}

/// <summary>Chunks of 16 x 16 columns hold tile entities; entities and players are listed apart.</summary>
public class World
{
    public readonly ChunkCluster ChunkCache = new ChunkCluster();
    public readonly DictionaryList<int, Entity> Entities = new DictionaryList<int, Entity>();
    public readonly DictionaryList<int, EntityPlayer> Players = new DictionaryList<int, EntityPlayer>();
    private EntityPlayerLocal primaryPlayer;

    public void AddTileEntity(TileEntity _te)
    {
        Vector3i pos = _te.ToWorldPos();
        ChunkCache.GetOrCreateChunk(pos.x >> 4, pos.z >> 4).tileEntities.Add(pos, _te);
    }

    public TileEntity GetTileEntity(Vector3i _pos)
    {
        Chunk c = ChunkCache.GetChunkSync(_pos.x >> 4, _pos.z >> 4);
        return c != null && c.tileEntities.dict.TryGetValue(_pos, out TileEntity te) ? te : null;
    }

    /// <summary>The first local player added is this process's primary player.</summary>
    public void AddEntity(Entity _entity)
    {
        Entities.Add(_entity.entityId, _entity);
        if (_entity is EntityPlayer player)
            Players.Add(player.entityId, player);
        if (_entity is EntityPlayerLocal local && primaryPlayer == null)
            primaryPlayer = local;
    }

    public Entity GetEntity(int _id) => Entities.dict.TryGetValue(_id, out Entity e) ? e : null;

    public EntityPlayerLocal GetPrimaryPlayer() => primaryPlayer;

    public int GetPrimaryPlayerId() => primaryPlayer != null ? primaryPlayer.entityId : -1;
}

namespace Audio
{
    public static class Manager
    {
        public static int ButtonClicks;

        /// <summary>
        /// In this stub the click is only counted and no sound is played.
        /// </summary>
        public static void PlayButtonClick() => ButtonClicks++;
    }
}
