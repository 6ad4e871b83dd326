// The host's part for the tests: loads the mod once (Harmony's patches are process-wide) and builds
// a fresh world through the stand-in for each test.
using System;
using System.IO;
using System.Linq;
using ProxiStack;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ProxiStack.Tests
{
    public static class Host
    {
        /// <summary>The mod is loaded once, when the tests load, before any test runs.</summary>
        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void Load() => System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(Host).TypeHandle);

        public static readonly string ModFolder = Path.Combine(Path.GetTempPath(), "ProxiStackMod-" + Guid.NewGuid().ToString("N"));
        public static readonly ItemValue Wood = ItemClass.Register(new ItemClass("resourceWood", 500));
        public static readonly ItemValue Water = ItemClass.Register(new ItemClass("drinkJarBoiledWater", 50));
        public static readonly ProxiStackMod Mod;
        /// <summary>What InitMod logged.</summary>
        public static readonly string[] InitLog;

        /// <summary>A mod folder with the mod's Config/ and no settings file, as on a first start.</summary>
        static Host()
        {
            foreach (string file in Directory.GetFiles(Path.Combine(AppContext.BaseDirectory, "Config"), "*", SearchOption.AllDirectories))
            {
                string target = Path.Combine(ModFolder, Path.GetRelativePath(AppContext.BaseDirectory, file));
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(file, target);
            }
            XUi.ModFolders.Add(ModFolder);
            int before = Log.Lines.Count;
            Mod = new ProxiStackMod();
            Mod.InitMod(new Mod { Path = ModFolder });
            InitLog = Log.Lines.Skip(before).ToArray();
        }

        /// <summary>Loads settings written from the given tags; no tags gives the defaults.</summary>
        public static ProxiStackConfig Settings(string tags = "")
        {
            string path = Path.Combine(ModFolder, "test-settings.xml");
            File.WriteAllText(path, "<xml>" + tags + "</xml>");
            Mod.Config.Load(path);
            return Mod.Config;
        }
    }

    /// <summary>A world with the local player at (100, 60, 100), the backpack window open.</summary>
    public class Game
    {
        public readonly World World = new World();
        public readonly GameManager Manager;
        public readonly ConnectionManager Connection = new ConnectionManager { IsSinglePlayer = true, IsServer = true };
        public readonly EntityPlayerLocal Player = new EntityPlayerLocal { entityId = 171, position = new Vector3(100.5f, 60f, 100.5f), bag = new Bag(10) };
        public readonly XUi Xui;
        public readonly XUiC_BackpackWindow Backpack;

        public Game(string settings = "")
        {
            Host.Settings(settings);
            Manager = GameManager.Instance = new GameManager { World = World };
            SingletonMonoBehaviour<ConnectionManager>.Instance = Connection;
            World.AddEntity(Player);
            Xui = new XUi { PlayerInventory = new XUiM_PlayerInventory(Player) };
            LocalPlayerUI.primaryUI = new LocalPlayerUI { xui = Xui };
            Backpack = new XUiC_BackpackWindow(Xui, Player.bag);
            Backpack.Init();
            Backpack.OnOpen();
            Input.ReleaseAll();
            Time.Advance(10f);
        }

        public ItemStack[] Bag => Player.bag.GetSlots();

        public TileEntityComposite Chest(int dx, int dy, int dz, params ItemStack[] items)
        {
            TileEntityComposite chest = new TileEntityComposite(new Vector3i(100 + dx, 60 + dy, 100 + dz)) { PlayerPlaced = true };
            TEFeatureStorage storage = new TEFeatureStorage(8);
            chest.features.Add(storage);
            items.CopyTo(storage.ItemGrid.items, 0);
            World.AddTileEntity(chest);
            return chest;
        }

        public static ItemStack[] Items(TileEntityComposite chest) => chest.GetFeature<TEFeatureStorage>().ItemGrid.items;

        /// <summary>Holds the modifier and presses the key for one frame.</summary>
        public void Hotkey(KeyCode key, KeyCode modifier = KeyCode.LeftAlt)
        {
            Input.Hold(modifier);
            Input.Press(key);
            Manager.UpdateTick();
            Input.Release(modifier);
        }

        public static ItemStack Wood(int count) => new ItemStack(Host.Wood.Clone(), count);
    }
}
