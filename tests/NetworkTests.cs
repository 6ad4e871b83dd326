/*
 * Checks the client–server flow of stash and restock: a client's hotkey sends one package to the
 * server, the server acts and queues one reply, and the reply is applied on the client. It also
 * checks the package's byte layout and the cases where nothing is sent or answered.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;
using Xunit;

namespace ProxiStack.Tests
{
    public class NetworkTests
    {
        /// <summary>
        /// The game becomes a plain client, neither single-player nor server, and a client entry
        /// with the player's entity id is registered so the server can find who to answer.
        /// </summary>
        private static Game ClientGame(out ClientInfo client)
        {
            Game game = new Game();
            game.Connection.IsSinglePlayer = false;
            game.Connection.IsServer = false;
            client = new ClientInfo { entityId = game.Player.entityId };
            game.Connection.Clients.list.Add(client);
            return game;
        }

        /// <summary>The player walks the given number of blocks along x before the reply arrives.</summary>
        private static void RoundTrip(Game game, ClientInfo client, float walked = 0f)
        {
            // Exactly one package must be waiting, and delivering it must queue exactly one reply.
            // The player moves before that reply is applied.
            Assert.Single(game.Connection.toServer);
            game.Connection.Deliver(game.Connection.toServer, true);
            Assert.Single(client.queue);
            game.Player.position = new Vector3(game.Player.position.x + walked, game.Player.position.y, game.Player.position.z);
            game.Connection.Deliver(client.queue, false);
        }

        [Fact]
        public void ClientStashGoesThroughTheServerToTheChestsItFound()
        {
            Game game = ClientGame(out ClientInfo client);
            game.Player.bag.SetSlot(0, Game.Wood(30));
            TileEntityComposite chest = game.Chest(-3, -1, 2, Game.Wood(490));

            game.Hotkey(KeyCode.X);
            // The backpack stays unchanged until the server's reply has been handled.
            Assert.Equal(30, game.Bag[0].count);
            RoundTrip(game, client, 1f);

            // Only 10 fit on top of the chest's 490 (500 total), and the 20 left stay in the
            // backpack. Slot 1 stays empty, so no new stack is started, even though the player
            // moved one block before the reply.
            Assert.Equal(500, Game.Items(chest)[0].count);
            Assert.Equal(20, game.Bag[0].count);
            Assert.True(Game.Items(chest)[1].IsEmpty());
        }

        [Fact]
        public void ClientRestockGoesThroughTheServer()
        {
            Game game = ClientGame(out ClientInfo client);
            game.Player.bag.SetSlot(0, Game.Wood(30));
            TileEntityComposite chest = game.Chest(5, 0, -5, Game.Wood(100));

            game.Hotkey(KeyCode.Z);
            RoundTrip(game, client);

            // Restock pulls all 100 wood from the chest into the backpack stack of 30.
            Assert.Equal(130, game.Bag[0].count);
            Assert.True(Game.Items(chest)[0].IsEmpty());
        }

        [Fact]
        public void PackageBytesCarryPlayerActionAndOffsets()
        {
            NetPackageProxiStack package = NetPackageManager.GetPackage<NetPackageProxiStack>()
                .Setup(171, ProxiStackType.Restock, new List<Vector3i> { new Vector3i(5, -1, -2) });
            BinaryReader bytes = new BinaryReader(new MemoryStream(NetPackageManager.ToBytes(package)));
            // Layout: ushort package id (its index in packageIdToClass), int32 entity id, byte
            // action, ushort offset count, then three int16 values for each offset.
            Assert.Equal(Array.IndexOf(NetPackageManager.packageIdToClass, typeof(NetPackageProxiStack)), bytes.ReadUInt16());
            Assert.Equal(171, bytes.ReadInt32());
            Assert.Equal((byte)ProxiStackType.Restock, bytes.ReadByte());
            Assert.Equal(1, bytes.ReadUInt16());
            Assert.Equal(new short[] { 5, -1, -2 }, new[] { bytes.ReadInt16(), bytes.ReadInt16(), bytes.ReadInt16() });

            FieldInfo offsets = typeof(NetPackageProxiStack).GetField("containerOffsets", BindingFlags.NonPublic | BindingFlags.Instance);
            // A package set up with no offsets reads back an empty list, not null.
            NetPackage read = NetPackageManager.FromBytes(NetPackageManager.ToBytes(new NetPackageProxiStack().Setup(171, ProxiStackType.Stash)));
            Assert.Empty((List<Vector3i>)offsets.GetValue(read));
        }

        [Fact]
        public void NothingIsSentForANonPlayerOrAMissingClientOrOnTheHost()
        {
            // Entity 900 is a vehicle, not a player, so the server sends no reply to its package.
            Game game = ClientGame(out ClientInfo client);
            game.World.AddEntity(new EntityVehicle { entityId = 900, bag = new Bag(4) });
            game.Connection.toServer.Add(NetPackageManager.ToBytes(new NetPackageProxiStack().Setup(900, ProxiStackType.Stash)));
            game.Connection.Deliver(game.Connection.toServer, true);
            Assert.Empty(client.queue);

            // With no registered client to answer, the hotkey's package gets no reply.
            game.Connection.Clients.list.Clear();
            game.Hotkey(KeyCode.X);
            game.Connection.Deliver(game.Connection.toServer, true);
            Assert.Empty(client.queue);

            // As server the stash runs locally and nothing goes out: the chest's 1 wood becomes
            // 31.
            game.Connection.IsServer = true;
            game.Player.bag.SetSlot(0, Game.Wood(30));
            TileEntityComposite chest = game.Chest(1, 0, 1, Game.Wood(1));
            game.Hotkey(KeyCode.X);
            Assert.Empty(game.Connection.toServer);
            Assert.Equal(31, Game.Items(chest)[0].count);
        }
    }
}
