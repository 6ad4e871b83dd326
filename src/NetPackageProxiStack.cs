/*
 * Carries a container stash or restock request from a client to the server and the server's answer
 * back, in the same package type. The client sends a player entity id and an action with no
 * offsets. The server finds containers near that player, turns each container's world position
 * into an offset from the player's block position, and replies with those offsets and that
 * position. The client then hands both to the stash or restock routine that matches the action.
 * read and write define the binary layout and must stay in step.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ProxiStack
{
    /// <summary>
    /// Stored as a byte so write sends it in one byte; read casts it back without checking, so an
    /// unknown value reaches ProcessPackage and matches neither case of its switch.
    /// </summary>
    public enum ProxiStackType : byte
    {
        Stash = 0,
        Restock = 1
    }

    public class NetPackageProxiStack : NetPackage
    {
        private int playerEntityId;
        private ProxiStackType actionType;
        /// <summary>
        /// Null on a request built with the two-argument Setup; write sends that as a count of
        /// zero, so after read it is an empty list rather than null.
        /// </summary>
        private List<Vector3i> containerOffsets;
        /// <summary>
        /// The server branch never reads this from a request; on the reply it holds the position
        /// the offsets were measured from.
        /// </summary>
        private Vector3i basePosition;

        public NetPackageProxiStack()
        {
        }

        /// <summary>
        /// Request form: with no offsets, write emits a count of zero.
        /// </summary>
        public NetPackageProxiStack Setup(int _playerEntityId, ProxiStackType _actionType)
        {
            this.playerEntityId = _playerEntityId;
            this.actionType = _actionType;
            this.containerOffsets = null;
            return this;
        }

        public NetPackageProxiStack Setup(int _playerEntityId, ProxiStackType _actionType, List<Vector3i> _offsets)
        {
            this.playerEntityId = _playerEntityId;
            this.actionType = _actionType;
            this.containerOffsets = _offsets;
            return this;
        }

        /// <summary>
        /// Both, because one type carries the client's request and the server's reply.
        /// </summary>
        public override NetPackageDirection PackageDirection
        {
            get { return NetPackageDirection.Both; }
        }

        public override bool AllowedBeforeAuth
        {
            get { return false; }
        }

        public override void read(PooledBinaryReader _reader)
        {
            try
            {
                // Wire order is int32 entity id, byte action, uint16 count, count triples of int16
                // offsets, then the int32 triple they are relative to; write must match this field
                // for field.
                this.playerEntityId = _reader.ReadInt32();
                this.actionType = (ProxiStackType)_reader.ReadByte();
                // The count is unsigned 16-bit, so a package holds at most 65535 offsets.
                int count = _reader.ReadUInt16();
                this.containerOffsets = new List<Vector3i>(count);
                for (int i = 0; i < count; i++)
                {
                    int x = _reader.ReadInt16();
                    int y = _reader.ReadInt16();
                    int z = _reader.ReadInt16();
                    this.containerOffsets.Add(new Vector3i(x, y, z));
                }
                this.basePosition = new Vector3i(_reader.ReadInt32(), _reader.ReadInt32(), _reader.ReadInt32());
            }
            catch (Exception e)
            {
                // A read failure is only logged; fields read before it keep their new values and
                // later ones keep their previous values.
                Log.Warning(string.Format("[ProxiStack] NetPackageProxiStack read error: {0}", e.Message));
            }
        }

        public override void write(PooledBinaryWriter _writer)
        {
            try
            {
                base.write(_writer);
                _writer.Write(this.playerEntityId);
                _writer.Write((byte)this.actionType);
                int count = this.containerOffsets != null ? this.containerOffsets.Count : 0;
                _writer.Write((ushort)count);
                if (this.containerOffsets != null)
                {
                    for (int i = 0; i < count; i++)
                    {
                        // Each component is narrowed to 16 bits, so it must lie within
                        // -32768..32767 to arrive unchanged.
                        _writer.Write((short)this.containerOffsets[i].x);
                        _writer.Write((short)this.containerOffsets[i].y);
                        _writer.Write((short)this.containerOffsets[i].z);
                    }
                }
                // The base position is absolute, so it goes as full 32-bit ints rather than the
                // short offset form.
                _writer.Write(this.basePosition.x);
                _writer.Write(this.basePosition.y);
                _writer.Write(this.basePosition.z);
            }
            catch (Exception e)
            {
                Log.Warning(string.Format("[ProxiStack] NetPackageProxiStack write error: {0}", e.Message));
            }
        }

        public override void ProcessPackage(World _world, GameManager _callbacks)
        {
            try
            {
                // The same method runs on both sides: the server treats the package as a request
                // and the else branch treats it as the reply.
                if (SingletonMonoBehaviour<ConnectionManager>.Instance.IsServer)
                {
                    // Server: Find containers and respond with offsets
                    EntityPlayer serverPlayer = _world.GetEntity(this.playerEntityId) as EntityPlayer;
                    if (serverPlayer == null)
                    {
                        return;
                    }

                    ProxiStackConfig config = ProxiStackMod.Instance.Config;
                    Vector3i playerPos = new Vector3i(serverPlayer.position);
                    List<Vector3i> offsets = new List<Vector3i>();

                    // Find all nearby containers within the stash distance
                    List<ContainerResult> containers = ContainerHelper.FindNearbyContainersStash(playerPos, config.StashDistance);

                    // Results without a tile entity are skipped, so the reply can hold fewer
                    // offsets than the search returned.
                    foreach (ContainerResult container in containers)
                    {
                        if (container.TileEntity != null)
                        {
                            Vector3i worldPos = container.TileEntity.ToWorldPos();
                            // Example: a container at (105, 64, 200) with the player at (100, 63,
                            // 198) gives offset (5, 1, 2), and the client adds it back to
                            // basePosition.
                            Vector3i offset = worldPos - playerPos;
                            offsets.Add(offset);
                        }
                    }

                    // The reply keeps the request's action type, and the client does the stash or
                    // restock. The server picks containers by StashDistance for both actions.
                    NetPackageProxiStack response = NetPackageManager
                        .GetPackage<NetPackageProxiStack>()
                        .Setup(this.playerEntityId, this.actionType, offsets);
                    response.basePosition = playerPos;

                    // If no client is registered for this entity id, no reply is sent and the
                    // request ends without a log entry.
                    ClientInfo clientInfo = SingletonMonoBehaviour<ConnectionManager>.Instance.Clients.ForEntityId(this.playerEntityId);
                    if (clientInfo != null)
                    {
                        clientInfo.SendPackage(response);
                    }
                }
                else
                {
                    // Client: Execute the requested action with received offsets
                    EntityPlayer clientPlayer = _world.GetEntity(this.playerEntityId) as EntityPlayer;
                    if (clientPlayer == null)
                    {
                        return;
                    }

                    // World positions are rebuilt from the position the server took the offsets
                    // from, since the player may have moved since.
                    if (this.containerOffsets != null)
                    {
                        // An action value outside the two cases does nothing.
                        switch (this.actionType)
                        {
                            case ProxiStackType.Stash:
                                ProxiStackManager.PerformStashClient(this.basePosition, this.containerOffsets);
                                break;
                            case ProxiStackType.Restock:
                                ProxiStackManager.PerformRestockClient(this.basePosition, this.containerOffsets);
                                break;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Log.Warning(string.Format("[ProxiStack] NetPackageProxiStack process error: {0}", e.Message));
            }
        }
    }
}
