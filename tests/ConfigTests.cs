/*
 * Checks how ProxiStackConfig loads settings: what it falls back to with no file, that the file it
 * then writes reads back the same, and how it clamps, reorders and rejects values.
 */
using System;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

namespace ProxiStack.Tests
{
    public class ConfigTests
    {
        /// <summary>
        /// Each call uses a fresh temp folder, so no test sees another's file. With null xml
        /// nothing is written, which exercises the missing-file path.
        /// </summary>
        private static ProxiStackConfig Load(string xml, string file = "settings.xml")
        {
            string path = Path.Combine(Path.GetTempPath(), "ProxiStackConfig-" + Guid.NewGuid().ToString("N"), file);
            if (xml != null)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllText(path, xml);
            }
            ProxiStackConfig config = new ProxiStackConfig();
            config.Load(path);
            return config;
        }

        /// <summary>
        /// Joins every public property into one string, with collections joined by commas, so that
        /// two configs can be compared with a single assert.
        /// </summary>
        private static string Values(ProxiStackConfig c) => string.Join("|", typeof(ProxiStackConfig).GetProperties()
            .Select(p => p.GetValue(c)).Select(v => v is System.Collections.IEnumerable e && !(v is string) ? string.Join(",", e.Cast<object>()) : v.ToString()));

        [Fact]
        public void MissingFileGivesDefaultsAndWritesAFileThatReadsBackEqual()
        {
            ProxiStackConfig c = Load(null);
            Assert.Equal(new Vector3i(25, 25, 25), c.CraftingDistance);
            Assert.Equal(new Vector3i(15, 15, 15), c.StashDistance);
            // Every bool setting defaults to true.
            Assert.True(typeof(ProxiStackConfig).GetProperties().Where(p => p.PropertyType == typeof(bool)).All(p => (bool)p.GetValue(c)));
            Assert.Equal("Drone, DewCollector, Workstation, Container, Vehicle", string.Join(", ", c.StoragePriority));
            Assert.Equal(new Color32(255, 0, 0, 255), c.LockIconColor);
            Assert.Equal(new Color32(128, 0, 0, 0), c.LockBorderColor);
            Assert.Equal(new[] { KeyCode.LeftAlt, KeyCode.X }, c.StashHotkeys);
            Assert.Equal(new[] { KeyCode.LeftAlt, KeyCode.Z }, c.RestockHotkeys);
            Assert.Equal(new[] { KeyCode.LeftAlt }, c.LockHotkeys);
            Assert.Equal(10, c.MultiplayerHandshakeTimeoutSeconds);

            // Reads the private path that Load used, which points at the file written for the
            // missing settings, and loads that file into a second config.
            string path = (string)typeof(ProxiStackConfig).GetField("configFilePath", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(c);
            ProxiStackConfig reread = new ProxiStackConfig();
            reread.Load(path);
            Assert.Equal(Values(c), Values(reread));
        }

        [Fact]
        public void ParseRules()
        {
            // Each axis is clamped, so 200 becomes 127 and -5 becomes 0, while 30 stays 30.
            Assert.Equal(new Vector3i(127, 0, 30), Load("<xml><CraftingDistance>200 -5 30</CraftingDistance></xml>").CraftingDistance);
            // An empty CraftingDistance falls back to Range, which sets all three axes to 40.
            Assert.Equal(new Vector3i(40, 40, 40), Load("<xml><CraftingDistance></CraftingDistance><Range>40</Range></xml>").CraftingDistance);

            // The combined flag sets both repair and upgrade to false. The later EnableForRepair
            // then turns repair back on, and upgrade stays false.
            ProxiStackConfig split = Load("<xml><EnableForRepairAndUpgrade>false</EnableForRepairAndUpgrade><EnableForRepair>true</EnableForRepair></xml>");
            Assert.True(split.EnableForRepair);
            Assert.False(split.EnableForUpgrade);

            // Names are matched without regard to case, and the repeated "vehicle" and the unknown
            // "Foo" are dropped. Types left unnamed follow in default order: Drone, DewCollector,
            // Workstation.
            Assert.Equal(new[] { StorageType.Vehicle, StorageType.Container, StorageType.Drone, StorageType.DewCollector, StorageType.Workstation },
                Load("<xml><StoragePriority>vehicle, Container, vehicle, Foo</StoragePriority></xml>").StoragePriority);
            // A colour channel of 256 is clamped to 255.
            Assert.Equal(new Color32(255, 0, 0, 255), Load("<xml><LockedSlotsIconColor>256 0 0 255</LockedSlotsIconColor></xml>").LockIconColor);
            // Keys may be given as Unity KeyCode numbers or names: 308 is LeftAlt, and both "x"
            // and 120 give X, which is kept only once.
            Assert.Equal(new[] { KeyCode.LeftAlt, KeyCode.X }, Load("<xml><StashHotkeys>308 x 120</StashHotkeys></xml>").StashHotkeys);

            // All four settings are expected at their defaults, even the stash flag and the
            // colour, which would be readable alone. This file's values are therefore not taken at
            // all.
            ProxiStackConfig broken = Load("<xml><EnableForStash>false</EnableForStash><StashDistance>a b c</StashDistance>"
                + "<LockedSlotsIconColor>1 2 3 4</LockedSlotsIconColor><MultiplayerHandshakeTimeoutSeconds>30</MultiplayerHandshakeTimeoutSeconds></xml>");
            Assert.True(broken.EnableForStash);
            Assert.Equal(new Vector3i(15, 15, 15), broken.StashDistance);
            Assert.Equal(new Color32(255, 0, 0, 255), broken.LockIconColor);
            Assert.Equal(10, broken.MultiplayerHandshakeTimeoutSeconds);
        }
    }
}
