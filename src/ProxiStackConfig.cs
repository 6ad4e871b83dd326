/*
 * Holds the mod's settings and moves them between an XML file and typed properties. Load records
 * the path, writes a default file through Save when none exists, and otherwise reads each tag
 * through small Read helpers that fall back to a given default when the tag is absent or
 * unparsable. Save writes every property back in the text forms those readers parse. The property
 * initializers serve both as first-run values and, through a fresh instance, as the fallback after
 * a failed read. Save depends on the path that Load stores.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Xml;
using UnityEngine;

namespace ProxiStack
{
    /// <summary>
    /// Every property has a private setter, so values change only inside this class, mainly through
    /// Load; a new instance carries the initializer values, which Load's failure path copies back.
    /// </summary>
    public class ProxiStackConfig
    {
        /// <summary>
        /// Set by Load before anything else and used by Save as its target; it is a field, not a
        /// property, so the reflection reset in Load leaves it untouched.
        /// </summary>
        private string configFilePath;

        /// <summary>
        /// Default search order; ParseStoragePriority replaces it with a list that holds each of
        /// these five types once, with the file's order first.
        /// </summary>
        public List<StorageType> StoragePriority { get; private set; } = new List<StorageType> { StorageType.Drone, StorageType.DewCollector, StorageType.Workstation, StorageType.Container, StorageType.Vehicle };
        /// <summary>
        /// Per-axis values read from the CraftingDistance tag are clamped to 0..127; a value taken
        /// from the older Range tag is not clamped.
        /// </summary>
        public Vector3i CraftingDistance { get; private set; } = new Vector3i(25, 25, 25);
        public bool EnableForCrafting { get; private set; } = true;
        public bool EnableForRepair { get; private set; } = true;
        public bool EnableForUpgrade { get; private set; } = true;
        public bool EnableForPainting { get; private set; } = true;
        public bool EnableForReload { get; private set; } = true;
        public bool EnableForTrader { get; private set; } = true;
        public bool EnableForQuests { get; private set; } = true;
        public bool EnableForLockpicking { get; private set; } = true;
        public bool PullFromVehicles { get; private set; } = true;
        public bool PullFromDrones { get; private set; } = true;
        public bool PullFromDewCollectors { get; private set; } = true;
        public bool PullFromWorkstationOutputs { get; private set; } = true;
        public bool AllowLockedContainers { get; private set; } = true;
        public bool EnableForStash { get; private set; } = true;
        public bool EnableForRestock { get; private set; } = true;
        public bool EnableForLock { get; private set; } = true;
        /// <summary>
        /// Read with the same "X Y Z" format and 0..127 per-axis clamp as CraftingDistance.
        /// </summary>
        public Vector3i StashDistance { get; private set; } = new Vector3i(15, 15, 15);
        public bool LockModeIconVisible { get; private set; } = true;
        public Color32 LockIconColor { get; private set; } = new Color32(255, 0, 0, 255);
        public Color32 LockBorderColor { get; private set; } = new Color32(128, 0, 0, 0);
        /// <summary>
        /// Key arrays are stored in the file as space-separated integer KeyCode values and read
        /// back by ReadKeyCodes.
        /// </summary>
        public KeyCode[] StashHotkeys { get; private set; } = { KeyCode.LeftAlt, KeyCode.X };
        public KeyCode[] RestockHotkeys { get; private set; } = { KeyCode.LeftAlt, KeyCode.Z };
        public KeyCode[] LockHotkeys { get; private set; } = { KeyCode.LeftAlt };
        public bool MultiplayerImmediateLock { get; private set; } = true;
        /// <summary>
        /// Read with ReadInt, so any integer is accepted without a range check, and unparsable text
        /// leaves 10.
        /// </summary>
        public int MultiplayerHandshakeTimeoutSeconds { get; private set; } = 10;

        /// <summary>
        /// If the file is missing, Save writes the defaults that the properties start with and the
        /// method returns without reading any values. The path is stored first because Save writes
        /// to it.
        /// </summary>
        public void Load(string filePath)
        {
            configFilePath = filePath;
            if (!File.Exists(filePath))
            {
                Log.Out($"[ProxiStack] No config found, using defaults. Creating config at: {filePath}");
                Save();
                return;
            }

            // Any exception here, such as malformed XML or a non-numeric distance, ends the whole
            // read, and every property goes back to its default, also those assigned before the
            // throw.
            try
            {
                XmlDocument xml = new XmlDocument();
                // XmlDocument.Load throws on malformed XML, which goes to the catch below before
                // any property is read.
                xml.Load(filePath);

                // Crafting settings
                string craftDistStr = ReadString(xml, "CraftingDistance", "");
                // A missing or empty CraftingDistance tag falls back to the legacy Range tag; for
                // example <Range>40</Range> gives (40,40,40), and a value above 127 is kept as it
                // is.
                if (string.IsNullOrEmpty(craftDistStr))
                {
                    // backward compatibility: Range -> x, y, z
                    int range = ReadInt(xml, "Range", 25);
                    CraftingDistance = new Vector3i(range, range, range);
                }
                else
                {
                    // The split is on single spaces, so "10  10 10" yields four parts and is
                    // ignored, leaving the previous value; a part that is not an integer makes
                    // int.Parse throw and triggers the full reset.
                    string[] parts = craftDistStr.Split(' ');
                    if (parts.Length == 3)
                    {
                        // Each axis is clamped on its own: "30 200 -5" becomes (30,127,0).
                        int cx = Mathf.Clamp(int.Parse(parts[0]), 0, 127);
                        int cy = Mathf.Clamp(int.Parse(parts[1]), 0, 127);
                        int cz = Mathf.Clamp(int.Parse(parts[2]), 0, 127);
                        CraftingDistance = new Vector3i(cx, cy, cz);
                    }
                }
                // bool.TryParse accepts True or False in any letter case, after ReadBool trims
                // whitespace; text such as 1 or yes falls back to the default.
                EnableForCrafting = ReadBool(xml, "EnableForCrafting", true);
                // The combined tag only supplies the fallback for the two separate tags, so
                // <EnableForRepair>false</EnableForRepair> wins over
                // <EnableForRepairAndUpgrade>true</EnableForRepairAndUpgrade>.
                bool repairAndUpgradeDefault = ReadBool(xml, "EnableForRepairAndUpgrade", true);
                EnableForRepair = ReadBool(xml, "EnableForRepair", repairAndUpgradeDefault);
                EnableForUpgrade = ReadBool(xml, "EnableForUpgrade", repairAndUpgradeDefault);
                EnableForPainting = ReadBool(xml, "EnableForPainting", true);
                EnableForReload = ReadBool(xml, "EnableForReload", true);
                EnableForTrader = ReadBool(xml, "EnableForTrader", true);
                EnableForQuests = ReadBool(xml, "EnableForQuests", true);
                EnableForLockpicking = ReadBool(xml, "EnableForLockpicking", true);
                PullFromVehicles = ReadBool(xml, "PullFromVehicles", true);
                PullFromDrones = ReadBool(xml, "PullFromDrones", true);
                PullFromDewCollectors = ReadBool(xml, "PullFromDewCollectors", true);
                PullFromWorkstationOutputs = ReadBool(xml, "PullFromWorkstationOutputs", true);
                AllowLockedContainers = ReadBool(xml, "AllowLockedContainers", true);

                // Storage priority
                string priorityStr = ReadString(xml, "StoragePriority", "Drone, DewCollector, Workstation, Container, Vehicle");
                // A missing tag passes the default order; an empty tag leaves the current list
                // untouched because ParseStoragePriority returns early on empty input.
                ParseStoragePriority(priorityStr);

                // Stashing/Restock/Lock settings
                EnableForStash = ReadBool(xml, "EnableForStash", true);
                EnableForRestock = ReadBool(xml, "EnableForRestock", true);
                EnableForLock = ReadBool(xml, "EnableForLock", true);
                LockModeIconVisible = ReadBool(xml, "LockModeIconVisible", true);

                // Stashing distance
                string stashDistStr = ReadString(xml, "StashDistance", "15 15 15");
                // There is no legacy fallback here: a missing tag uses "15 15 15", while an empty
                // or malformed tag has the wrong part count and leaves StashDistance unchanged.
                string[] stashParts = stashDistStr.Split(' ');
                if (stashParts.Length == 3)
                {
                    int sx = Mathf.Clamp(int.Parse(stashParts[0]), 0, 127);
                    int sy = Mathf.Clamp(int.Parse(stashParts[1]), 0, 127);
                    int sz = Mathf.Clamp(int.Parse(stashParts[2]), 0, 127);
                    StashDistance = new Vector3i(sx, sy, sz);
                }

                // Lock colors
                LockIconColor = ReadColor(xml, "LockedSlotsIconColor", new Color32(255, 0, 0, 255));
                LockBorderColor = ReadColor(xml, "LockedSlotsBorderColor", new Color32(128, 0, 0, 0));

                // Hotkeys
                StashHotkeys = ReadKeyCodes(xml, "StashHotkeys", $"{(int)KeyCode.LeftAlt} {(int)KeyCode.X}");
                RestockHotkeys = ReadKeyCodes(xml, "RestockHotkeys", $"{(int)KeyCode.LeftAlt} {(int)KeyCode.Z}");
                LockHotkeys = ReadKeyCodes(xml, "LockHotkeys", ((int)KeyCode.LeftAlt).ToString());

                // Multiplayer settings
                MultiplayerImmediateLock = ReadBool(xml, "MultiplayerImmediateLock", true);
                MultiplayerHandshakeTimeoutSeconds = ReadInt(xml, "MultiplayerHandshakeTimeoutSeconds", 10);

                Log.Out($"[ProxiStack] Config loaded with craftingDistance=({CraftingDistance.x},{CraftingDistance.y},{CraftingDistance.z}), stashDistance=({StashDistance.x},{StashDistance.y},{StashDistance.z})");
            }
            catch (Exception ex)
            {
                Log.Warning($"[ProxiStack] Failed to load config: {ex.Message}. Using defaults.");
                ProxiStackConfig defaults = new ProxiStackConfig();
                // GetProperties returns only public properties, so configFilePath keeps its path
                // and a later Save still targets this file.
                foreach (PropertyInfo property in typeof(ProxiStackConfig).GetProperties())
                    property.SetValue(this, property.GetValue(defaults));
            }
        }

        /// <summary>
        /// Writes one tag per setting in the forms Load parses: bools as True/False, distances and
        /// colors as space-separated numbers, the priority joined with ", ", and hotkeys as integer
        /// KeyCode values. The combined repair/upgrade tag and the legacy Range tag are never
        /// written, so after a save only the separate tags count. configFilePath must have been set
        /// by Load; otherwise the directory step throws, and that or any other failure is only
        /// logged.
        /// </summary>
        public void Save()
        {
            try
            {
                // Creates the folder when needed so that StreamWriter does not fail on a missing
                // directory.
                string dir = Path.GetDirectoryName(configFilePath);
                if (!Directory.Exists(dir))
                    Directory.CreateDirectory(dir);

                // StreamWriter replaces any existing file, and the using block flushes and closes
                // it before the success log.
                using (StreamWriter writer = new StreamWriter(configFilePath))
                {
                    writer.WriteLine("<?xml version=\"1.0\" encoding=\"UTF-8\"?>");
                    writer.WriteLine("<xml>");
                    writer.WriteLine("\t<!-- ProxiStack Configuration -->");
                    writer.WriteLine();
                    writer.WriteLine("\t<!-- === PROXISTACK CRAFTING === -->");
                    writer.WriteLine();
                    writer.WriteLine("\t<!-- 3D distance from player to scan for containers during crafting (Format: X Y Z) -->");
                    writer.WriteLine($"\t<CraftingDistance>{CraftingDistance.x} {CraftingDistance.y} {CraftingDistance.z}</CraftingDistance>");
                    writer.WriteLine();
                    writer.WriteLine("\t<!-- Allow crafting using resources from nearby containers -->");
                    writer.WriteLine($"\t<EnableForCrafting>{EnableForCrafting}</EnableForCrafting>");
                    writer.WriteLine();
                    writer.WriteLine("\t<!-- Allow block repairing using resources from nearby containers -->");
                    writer.WriteLine($"\t<EnableForRepair>{EnableForRepair}</EnableForRepair>");
                    writer.WriteLine();
                    writer.WriteLine("\t<!-- Allow block upgrading using resources from nearby containers -->");
                    writer.WriteLine($"\t<EnableForUpgrade>{EnableForUpgrade}</EnableForUpgrade>");
                    writer.WriteLine();
                    writer.WriteLine("\t<!-- Allow block painting using paint from nearby containers -->");
                    writer.WriteLine($"\t<EnableForPainting>{EnableForPainting}</EnableForPainting>");
                    writer.WriteLine();
                    writer.WriteLine("\t<!-- Allow weapon/tool reloading from nearby containers -->");
                    writer.WriteLine($"\t<EnableForReload>{EnableForReload}</EnableForReload>");
                    writer.WriteLine();
                    writer.WriteLine("\t<!-- Reserved setting: trading from nearby containers is not currently supported -->");
                    writer.WriteLine($"\t<EnableForTrader>{EnableForTrader}</EnableForTrader>");
                    writer.WriteLine();
                    writer.WriteLine("\t<!-- Allow nearby container items to count toward supported tracked-item challenges -->");
                    writer.WriteLine($"\t<EnableForQuests>{EnableForQuests}</EnableForQuests>");
                    writer.WriteLine();
                    writer.WriteLine("\t<!-- Reserved setting: lockpicking from nearby containers is not currently supported -->");
                    writer.WriteLine($"\t<EnableForLockpicking>{EnableForLockpicking}</EnableForLockpicking>");
                    writer.WriteLine();
                    writer.WriteLine("\t<!-- Scan and pull crafting resources from vehicles -->");
                    writer.WriteLine($"\t<PullFromVehicles>{PullFromVehicles}</PullFromVehicles>");
                    writer.WriteLine();
                    writer.WriteLine("\t<!-- Scan and pull crafting resources from active drones -->");
                    writer.WriteLine($"\t<PullFromDrones>{PullFromDrones}</PullFromDrones>");
                    writer.WriteLine();
                    writer.WriteLine("\t<!-- Scan and pull crafting resources from dew collectors -->");
                    writer.WriteLine($"\t<PullFromDewCollectors>{PullFromDewCollectors}</PullFromDewCollectors>");
                    writer.WriteLine();
                    writer.WriteLine("\t<!-- Scan and pull crafting resources from workstation output slots (output only; the input/smelting slot is never used) -->");
                    writer.WriteLine($"\t<PullFromWorkstationOutputs>{PullFromWorkstationOutputs}</PullFromWorkstationOutputs>");
                    writer.WriteLine();
                    writer.WriteLine("\t<!-- Allow pulling resources from password-protected or locked containers you have access to -->");
                    writer.WriteLine($"\t<AllowLockedContainers>{AllowLockedContainers}</AllowLockedContainers>");
                    writer.WriteLine();
                    writer.WriteLine("\t<!-- === STORAGE PRIORITY === -->");
                    writer.WriteLine("\t<!-- Prioritätsreihenfolge für die Materialsuche und den Verbrauch (durch Komma getrennt). -->");
                    writer.WriteLine("\t<!-- Mögliche Werte: Drone, DewCollector, Workstation, Container, Vehicle -->");
                    // Enum names are written here, and ParseStoragePriority reads them back
                    // case-insensitively.
                    writer.WriteLine($"\t<StoragePriority>{string.Join(", ", StoragePriority)}</StoragePriority>");
                    writer.WriteLine();
                    writer.WriteLine("\t<!-- === PROXISTACK STASHING === -->");
                    writer.WriteLine();
                    writer.WriteLine("\t<!-- Enable the Stash feature (stashing matching items to nearby chests) -->");
                    writer.WriteLine($"\t<EnableForStash>{EnableForStash}</EnableForStash>");
                    writer.WriteLine();
                    writer.WriteLine("\t<!-- Enable the Restock feature (refilling ammo/food from nearby chests) -->");
                    writer.WriteLine($"\t<EnableForRestock>{EnableForRestock}</EnableForRestock>");
                    writer.WriteLine();
                    writer.WriteLine("\t<!-- Enable slot locking in player backpack to prevent stashing locked slots -->");
                    writer.WriteLine($"\t<EnableForLock>{EnableForLock}</EnableForLock>");
                    writer.WriteLine();
                    writer.WriteLine("\t<!-- 3D distance from player to stash items (Format: X Y Z) -->");
                    writer.WriteLine($"\t<StashDistance>{StashDistance.x} {StashDistance.y} {StashDistance.z}</StashDistance>");
                    writer.WriteLine();
                    writer.WriteLine("\t<!-- Show the padlock icon indicating lock mode state in the inventory header -->");
                    writer.WriteLine($"\t<LockModeIconVisible>{LockModeIconVisible}</LockModeIconVisible>");
                    writer.WriteLine();
                    writer.WriteLine("\t<!-- Locked slots padlock overlay icon color (Format: Red Green Blue Alpha) -->");
                    writer.WriteLine($"\t<LockedSlotsIconColor>{LockIconColor.r} {LockIconColor.g} {LockIconColor.b} {LockIconColor.a}</LockedSlotsIconColor>");
                    writer.WriteLine();
                    writer.WriteLine("\t<!-- Locked slots border highlight color (Format: Red Green Blue Alpha) -->");
                    writer.WriteLine($"\t<LockedSlotsBorderColor>{LockBorderColor.r} {LockBorderColor.g} {LockBorderColor.b} {LockBorderColor.a}</LockedSlotsBorderColor>");
                    writer.WriteLine();
                    writer.WriteLine("\t<!-- === HOTKEYS === -->");
                    writer.WriteLine("\t<!-- Hotkey combinations (stored as space-separated Unity KeyCode numbers) -->");
                    writer.WriteLine("\t<!-- KeyCode references: 308=LeftAlt, 120=X, 122=Z, 304=LeftShift, 306=LeftCtrl -->");
                    // Casting to int writes numbers rather than enum names, because ReadKeyCodes
                    // parses only integers.
                    writer.WriteLine($"\t<StashHotkeys>{string.Join(" ", Array.ConvertAll(StashHotkeys, k => ((int)k).ToString()))}</StashHotkeys>");
                    writer.WriteLine($"\t<RestockHotkeys>{string.Join(" ", Array.ConvertAll(RestockHotkeys, k => ((int)k).ToString()))}</RestockHotkeys>");
                    writer.WriteLine($"\t<LockHotkeys>{string.Join(" ", Array.ConvertAll(LockHotkeys, k => ((int)k).ToString()))}</LockHotkeys>");
                    writer.WriteLine();
                    writer.WriteLine("\t<!-- === MULTIPLAYER === -->");
                    writer.WriteLine();
                    writer.WriteLine("\t<!-- Lock slots immediately on client click without waiting for server response -->");
                    writer.WriteLine($"\t<MultiplayerImmediateLock>{MultiplayerImmediateLock}</MultiplayerImmediateLock>");
                    writer.WriteLine();
                    writer.WriteLine("\t<!-- Handshake timeout duration in seconds for server connection handshake -->");
                    writer.WriteLine($"\t<MultiplayerHandshakeTimeoutSeconds>{MultiplayerHandshakeTimeoutSeconds}</MultiplayerHandshakeTimeoutSeconds>");
                    writer.WriteLine("</xml>");
                }
                Log.Out($"[ProxiStack] Config saved to {configFilePath}");
            }
            catch (Exception ex)
            {
                Log.Warning($"[ProxiStack] Failed to save config: {ex.Message}");
            }
        }

        /// <summary>
        /// GetElementsByTagName searches the whole document at any depth and only the first match
        /// is used, so a repeated tag later in the file is ignored; the same holds for every Read
        /// helper.
        /// </summary>
        private int ReadInt(XmlDocument xml, string tag, int defaultValue)
        {
            XmlNodeList nodes = xml.GetElementsByTagName(tag);
            // Text that is not an integer, or that is outside int range, returns the default
            // instead of throwing.
            if (nodes.Count > 0 && int.TryParse(nodes[0].InnerText.Trim(), out int val))
                return val;
            return defaultValue;
        }

        private bool ReadBool(XmlDocument xml, string tag, bool defaultValue)
        {
            XmlNodeList nodes = xml.GetElementsByTagName(tag);
            if (nodes.Count > 0 && bool.TryParse(nodes[0].InnerText.Trim(), out bool val))
                return val;
            return defaultValue;
        }

        /// <summary>
        /// Unlike the other readers, a tag that is present but empty returns the empty string, not
        /// the default; each caller handles that case itself.
        /// </summary>
        private string ReadString(XmlDocument xml, string tag, string defaultValue)
        {
            XmlNodeList nodes = xml.GetElementsByTagName(tag);
            if (nodes.Count > 0)
                return nodes[0].InnerText.Trim();
            return defaultValue;
        }

        private Color32 ReadColor(XmlDocument xml, string tag, Color32 defaultValue)
        {
            XmlNodeList nodes = xml.GetElementsByTagName(tag);
            if (nodes.Count > 0)
            {
                string[] cols = nodes[0].InnerText.Trim().Split(' ');
                if (cols.Length == 4 &&
                    byte.TryParse(cols[0], out byte r) &&
                    byte.TryParse(cols[1], out byte g) &&
                    byte.TryParse(cols[2], out byte b) &&
                    byte.TryParse(cols[3], out byte a))
                {
                    return new Color32(r, g, b, a);
                }
            }
            return defaultValue;
        }

        /// <summary>
        /// Parts that are not integers are dropped silently, so "308 abc 120" gives LeftAlt and X;
        /// the cast does not check that a number names a defined KeyCode, and an empty result means
        /// no keys.
        /// </summary>
        private KeyCode[] ReadKeyCodes(XmlDocument xml, string tag, string defaultValue)
        {
            string parsed = ReadString(xml, tag, defaultValue);
            string[] parts = parsed.Split(' ');
            List<KeyCode> keys = new List<KeyCode>();
            foreach (string part in parts)
            {
                if (int.TryParse(part.Trim(), out int keyNum))
                {
                    keys.Add((KeyCode)keyNum);
                }
            }
            return keys.ToArray();
        }

        /// <summary>
        /// Builds the order from comma-separated names: matching ignores case, unknown names are
        /// skipped, a repeated type keeps its first position, and every type not named is appended
        /// in the default order. For example "vehicle, Drone, foo, drone" gives Vehicle, Drone,
        /// DewCollector, Workstation, Container.
        /// </summary>
        private void ParseStoragePriority(string input)
        {
            // Empty input keeps the current list instead of resetting it.
            if (string.IsNullOrEmpty(input))
                return;

            List<StorageType> priority = new List<StorageType>();
            string[] parts = input.Split(',');
            foreach (string part in parts)
            {
                string trimmed = part.Trim();
                if (Enum.TryParse(trimmed, true, out StorageType type))
                {
                    if (!priority.Contains(type))
                        priority.Add(type);
                }
            }

            // Append default missing storage types
            List<StorageType> allTypes = new List<StorageType>
            {
                StorageType.Drone,
                StorageType.DewCollector,
                StorageType.Workstation,
                StorageType.Container,
                StorageType.Vehicle
            };
            foreach (StorageType type in allTypes)
            {
                if (!priority.Contains(type))
                    priority.Add(type);
            }

            // The list is swapped in only after it is complete.
            StoragePriority = priority;
        }
    }
}
