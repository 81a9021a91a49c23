/*
 * Holds the logger, Harmony instance and version that a loaded feature is given, with helpers to
 * detect a headless server, read files shipped beside the assembly and drop routed-call handlers.
 * It also declares the attribute the runtime reads to let this assembly skip access checks into a
 * named assembly.
 */
using BepInEx.Logging;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Rendering;

namespace Belvodex.Hot
{
    public sealed class HotHost
    {
        internal HotHost(ManualLogSource log, Harmony harmony, string version)
        {
            Log = log;
            Harmony = harmony;
            Version = version;
        }

        public ManualLogSource Log { get; }
        public Harmony Harmony { get; }
        public string Version { get; }
        /// <summary>
        /// A null graphics device means nothing is rendered, so boards would have no use there.
        /// </summary>
        public bool IsDedicatedServer => SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null;

        /// <summary>
        /// Paths are taken relative to the folder of the assembly holding HotHost.
        /// </summary>
        public byte[] ReadAsset(string relative) => File.ReadAllBytes(Path.Combine(Path.GetDirectoryName(typeof(HotHost).Assembly.Location), relative));

        /// <summary>Takes the named messages out of the table of routed calls.</summary>
        public void UnregisterRpc(IEnumerable<string> names)
        {
            // The table is keyed by each name's stable hash, the same key registration uses.
            if (ZRoutedRpc.instance == null) return;
            foreach (var name in names)
                ZRoutedRpc.instance.m_functions.Remove(name.GetStableHashCode());
        }
    }
}


namespace System.Runtime.CompilerServices
{
    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    internal sealed class IgnoresAccessChecksToAttribute : Attribute
    {
        public IgnoresAccessChecksToAttribute(string assemblyName)
        {
        }
    }
}
