/*
 * InitMod stores the instance for static access through Instance, loads settings from
 * ProxiStackConfig.xml in the mod folder, applies this assembly's Harmony patches, and then
 * registers NetPackageProxiStack in the game's network package table through reflection. Instance
 * and Config are both set before patching begins, and a missing config file is created with
 * defaults. A failed package registration is only logged, so initialization still completes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using HarmonyLib;

namespace ProxiStack
{
    public class ProxiStackMod : IModApi
    {
        public const string HarmonyId = "com.renbeza.proxistack";
        /// <summary>
        /// Null until InitMod runs; each call to InitMod overwrites it.
        /// </summary>
        private static ProxiStackMod _instance;

        public static ProxiStackMod Instance => _instance;
        public ProxiStackConfig Config { get; private set; }
        public string ModPath { get; private set; }

        public void InitMod(Mod _modInstance)
        {
            _instance = this;
            ModPath = _modInstance.Path;

            Log.Out("[ProxiStack] Initializing ProxiStack v1.1.9");

            Config = new ProxiStackConfig();
            Config.Load(Path.Combine(ModPath, "ProxiStackConfig.xml"));

            Harmony harmony = new Harmony(HarmonyId);
            // Applies every Harmony patch class declared in this assembly under HarmonyId.
            harmony.PatchAll(Assembly.GetExecutingAssembly());
            Log.Out("[ProxiStack] Harmony patches registered");

            // Register NetPackageProxiStack in the known package types
            try
            {
                // The table is found by its non-public name; both public and non-public static
                // flags are given, and GetValue(null) reads it as a static field.
                FieldInfo knownTypesField = typeof(NetPackageManager).GetField("knownPackageTypes",
                    BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public);
                if (knownTypesField != null)
                {
                    System.Collections.IDictionary knownTypes = knownTypesField.GetValue(null) as System.Collections.IDictionary;
                    if (knownTypes != null)
                    {
                        // The Contains check keeps a repeated registration from adding the name
                        // twice.
                        if (!knownTypes.Contains("NetPackageProxiStack"))
                        {
                            knownTypes.Add("NetPackageProxiStack", typeof(NetPackageProxiStack));
                            Log.Out("[ProxiStack] NetPackageProxiStack registered in knownPackageTypes successfully.");
                        }
                        else
                        {
                            Log.Out("[ProxiStack] NetPackageProxiStack was already present in knownPackageTypes.");
                        }
                    }
                    else
                    {
                        Log.Warning("[ProxiStack] NetPackageManager.knownPackageTypes value is null!");
                    }
                }
                else
                {
                    Log.Warning("[ProxiStack] NetPackageManager.knownPackageTypes field not found!");
                }
            }
            catch (Exception ex)
            {
                Log.Warning($"[ProxiStack] NetPackage registration failed with exception: {ex.Message}");
            }

            Log.Out("[ProxiStack] ProxiStack initialization complete");
        }
    }
}
