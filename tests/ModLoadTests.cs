/*
 * Checks that loading the mod writes its default config file, that every HarmonyPatch class in the
 * assembly finds its target method and that the mod's Harmony id owns a patch on it, that the
 * network package type is registered, and that init logs no warnings and exactly two transpiler
 * successes.
 */
using System.IO;
using System.Linq;
using HarmonyLib;
using Xunit;

namespace ProxiStack.Tests
{
    public class ModLoadTests
    {
        [Fact]
        public void InitModPatchesEveryNamedMethodAndRegistersThePackage()
        {
            ProxiStackMod mod = Host.Mod;
            Assert.True(File.Exists(Path.Combine(Host.ModFolder, "ProxiStackConfig.xml")));
            var patchClasses = typeof(ProxiStackMod).Assembly.GetTypes().Where(t => t.GetCustomAttributes(typeof(HarmonyPatch), false).Any()).ToList();
            // The exact count of patch classes, so a patch class that is added or removed must be
            // matched here.
            Assert.Equal(32, patchClasses.Count);
            foreach (var patchClass in patchClasses)
            {
                HarmonyMethod target = HarmonyMethod.Merge(HarmonyMethodExtensions.GetFromType(patchClass));
                var original = AccessTools.Method(target.declaringType, target.methodName, target.argumentTypes);
                Assert.True(original != null, patchClass.Name);
                Assert.Contains(ProxiStackMod.HarmonyId, Harmony.GetPatchInfo(original).Owners);
            }
            Assert.Equal(typeof(NetPackageProxiStack), NetPackageManager.knownPackageTypes["NetPackageProxiStack"]);
            Assert.DoesNotContain(Host.InitLog, l => l.StartsWith("WRN"));
            Assert.Equal(2, Host.InitLog.Count(l => l.Contains("Transpiler successfully patched")));
        }
    }
}
