// The host's part, and no more: loads the built mod folder as the game does, builds a small world
// through the stand-in, opens the backpack and presses the stash hotkey (LeftAlt+X) for one frame.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml;
using UnityEngine;

string modFolder = Path.GetFullPath(args.Length > 0 ? args[0] : Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "..", "build", "ProxiStack"));

// Mod loading: ModInfo.xml, the folder's DLLs, the IModApi class, InitMod.
XmlDocument modInfo = new XmlDocument();
modInfo.Load(Path.Combine(modFolder, "ModInfo.xml"));
Console.WriteLine($"Loading mod {((XmlElement)modInfo.SelectSingleNode("/xml/Name")).GetAttribute("value")} {((XmlElement)modInfo.SelectSingleNode("/xml/Version")).GetAttribute("value")} from {modFolder}");
XUi.ModFolders.Add(modFolder);
foreach (string dll in Directory.GetFiles(modFolder, "*.dll"))
{
    foreach (Type type in Assembly.LoadFrom(dll).GetTypes().Where(t => typeof(IModApi).IsAssignableFrom(t) && !t.IsAbstract))
        ((IModApi)Activator.CreateInstance(type)).InitMod(new Mod { Path = modFolder });
}

// A world: the local player with wood in the backpack, a player-placed chest nearby holding wood.
ItemValue wood = ItemClass.Register(new ItemClass("resourceWood", 500));
World world = new World();
GameManager game = GameManager.Instance = new GameManager { World = world };
SingletonMonoBehaviour<ConnectionManager>.Instance = new ConnectionManager { IsSinglePlayer = true, IsServer = true };
EntityPlayerLocal player = new EntityPlayerLocal { entityId = 171, position = new Vector3(100.5f, 60f, 100.5f), bag = new Bag(45) };
player.bag.SetSlot(0, new ItemStack(wood.Clone(), 120));
world.AddEntity(player);
TileEntityComposite chest = new TileEntityComposite(new Vector3i(104, 60, 97)) { PlayerPlaced = true };
TEFeatureStorage storage = new TEFeatureStorage(20);
chest.features.Add(storage);
storage.ItemGrid.items[0] = new ItemStack(wood.Clone(), 50);
world.AddTileEntity(chest);

XUi xui = new XUi { PlayerInventory = new XUiM_PlayerInventory(player) };
LocalPlayerUI.primaryUI = new LocalPlayerUI { xui = xui };
XUiC_BackpackWindow backpack = new XUiC_BackpackWindow(xui, player.bag);
backpack.Init();
backpack.OnOpen();

void show(string when)
{
    string list(ItemStack[] slots) => string.Join(", ", slots.Where(s => !s.IsEmpty())) is var l && l.Length > 0 ? l : "empty";
    Console.WriteLine($"{when}: backpack [{list(player.bag.GetSlots())}], chest [{list(storage.ItemGrid.items)}]");
}

show("Before");
Time.Advance(60f);
Input.Hold(KeyCode.LeftAlt);
Input.Press(KeyCode.X);
game.UpdateTick();
Input.Release(KeyCode.LeftAlt);
show("After LeftAlt+X");
