// Stand-in for LabFusion, the game's multiplayer: a lobby inside this process. The host joins it,
// adds players and sets their metadata; spawned props become entities that the local player owns.
using Il2CppSLZ.Marrow.Data;
using Il2CppSLZ.Marrow.Pool;
using LabFusion.Entities;
using LabFusion.Marrow.Extenders;
using LabFusion.Player;
using LabFusion.Scene;
using LabFusion.SDK.Metadata;
using LabFusion.Utilities;
using UnityEngine;

namespace LabFusion.Network
{
    public static class NetworkInfo
    {
        public static bool HasServer { get; private set; }

        // Joins a lobby on a networked level as the local player with this username.
        public static PlayerID Join(string username)
        {
            HasServer = true;
            NetworkSceneManager.IsLevelNetworked = true;
            return PlayerIDManager.LocalID = PlayerIDManager.Add(username);
        }

        public static void Disconnect()
        {
            HasServer = false;
            foreach (var player in PlayerIDManager.PlayerIDs) player.Metadata.IsValid = false;
            PlayerIDManager.PlayerIDs.Clear();
            PlayerIDManager.LocalID = null;
            NetworkPlayerManager.Players.Clear();
            NetworkSceneManager.IsLevelNetworked = false;
            MultiplayerHooking.OnDisconnected?.Invoke();
        }
    }
}

namespace LabFusion.Player
{
    public sealed class PlayerID(byte smallId, string platformId)
    {
        public byte SmallID { get; } = smallId;
        public string PlatformID { get; } = platformId;
        public bool IsValid => Metadata.IsValid;
        public bool IsMe => ReferenceEquals(this, PlayerIDManager.LocalID);
        public PlayerMetadata Metadata { get; } = new();
    }

    // Reads the player's own keys out of the metadata store that every player sees.
    public sealed class PlayerMetadata
    {
        public bool IsValid { get; internal set; } = true;
        public NetworkMetadata Metadata { get; } = new();
        public MetadataBool Loading => new(Metadata, "Loading");
        public MetadataVariable Username => new(Metadata, "Username");
        public MetadataVariable Nickname => new(Metadata, "Nickname");
    }

    public readonly struct MetadataBool(NetworkMetadata metadata, string key)
    {
        public bool GetValue() => bool.TryParse(metadata.GetMetadata(key), out var value) && value;
    }

    public readonly struct MetadataVariable(NetworkMetadata metadata, string key)
    {
        public string GetValueOrEmpty() => metadata.GetMetadata(key) ?? "";
    }

    public static class LocalPlayer
    {
        public static PlayerMetadata Metadata => PlayerIDManager.LocalID?.Metadata;
    }

    public static class PlayerIDManager
    {
        public static PlayerID LocalID { get; internal set; }
        public static List<PlayerID> PlayerIDs { get; } = [];

        // Adds a player with a rig to the lobby; anyone but the first (the local player) is announced
        // as joining.
        public static PlayerID Add(string username, string platformId = null)
        {
            var smallId = (byte)PlayerIDs.Count;
            var player = new PlayerID(smallId, platformId ?? $"platform-{smallId}");
            player.Metadata.Metadata.TrySetMetadata("Username", username);
            PlayerIDs.Add(player);
            NetworkPlayerManager.Players[smallId] = new NetworkPlayer();
            if (LocalID != null) MultiplayerHooking.OnPlayerJoined?.Invoke(player);
            return player;
        }
    }
}

namespace LabFusion.SDK.Metadata
{
    public sealed class NetworkMetadata
    {
        readonly Dictionary<string, string> _values = new(StringComparer.Ordinal);
        public string GetMetadata(string key) => _values.GetValueOrDefault(key);

        public bool TrySetMetadata(string key, string value)
        {
            _values[key] = value;
            return true;
        }

        public bool TryRemoveMetadata(string key) => _values.Remove(key);
    }
}

namespace LabFusion.Entities
{
    public sealed class NetworkPlayer
    {
        public bool HasRig { get; set; } = true;
    }

    public static class NetworkPlayerManager
    {
        internal static readonly Dictionary<byte, NetworkPlayer> Players = [];
        public static bool TryGetPlayer(byte smallId, out NetworkPlayer player) => Players.TryGetValue(smallId, out player);
    }

    public sealed class NetworkEntity(ushort id, Poolee poolee)
    {
        public ushort ID { get; } = id;
        public bool IsRegistered { get; internal set; } = true;
        // Every entity here was spawned by the local player, who owns it unless the server refuses.
        public bool IsOwner { get; } = RPC.NetworkAssetSpawner.GrantsOwnership;
        internal Poolee Poolee { get; } = poolee;
    }
}

namespace LabFusion.Scene
{
    public static class NetworkSceneManager
    {
        public static bool IsLevelNetworked { get; set; }
    }

    public static class FusionSceneManager
    {
        public static bool Loading { get; set; }
        public static bool IsLoading() => Loading;
    }
}

namespace LabFusion.RPC
{
    public static class NetworkAssetSpawner
    {
        static readonly Dictionary<ushort, NetworkEntity> Entities = [];
        static ushort _lastId;
        public static bool GrantsOwnership { get; set; } = true;

        public struct SpawnRequestInfo
        {
            public Spawnable Spawnable;
            public Vector3 Position;
            public Quaternion Rotation;
            public bool SpawnEffect;
            public Action<SpawnCallbackInfo> SpawnCallback;
        }

        public struct SpawnCallbackInfo
        {
            public GameObject Spawned;
            public NetworkEntity Entity;
        }

        public struct DespawnRequestInfo
        {
            public ushort EntityID;
            public bool DespawnEffect;
        }

        // Spawns as AssetSpawner does, then registers the prop as an entity.
        public static void Spawn(SpawnRequestInfo info)
        {
            AssetSpawner.Register(info.Spawnable);
            var poolee = AssetSpawner.Spawn(info.Spawnable, info.Position, info.Rotation);
            if (!poolee) return;
            var entity = new NetworkEntity(++_lastId, poolee);
            Entities[entity.ID] = entity;
            PooleeExtender.Cache.Entities[poolee] = entity;
            info.SpawnCallback?.Invoke(new SpawnCallbackInfo { Spawned = poolee.gameObject, Entity = entity });
        }

        public static void Despawn(DespawnRequestInfo info)
        {
            if (!Entities.Remove(info.EntityID, out var entity)) return;
            entity.IsRegistered = false;
            PooleeExtender.Cache.Entities.Remove(entity.Poolee);
            entity.Poolee.Despawn();
        }
    }
}

namespace LabFusion.Marrow.Extenders
{
    public static class PooleeExtender
    {
        public static readonly PooleeCache Cache = new();
    }

    public sealed class PooleeCache
    {
        internal readonly Dictionary<Poolee, NetworkEntity> Entities = [];
        public NetworkEntity Get(Poolee poolee) => Entities.GetValueOrDefault(poolee);
    }
}

namespace LabFusion.Utilities
{
    public static class MultiplayerHooking
    {
        public static Action OnDisconnected;
        public static Action<PlayerID> OnPlayerJoined;
    }
}
