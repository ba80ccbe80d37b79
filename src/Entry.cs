/*
 * Entry point of the mod: on load it sets the log folder, loads an embedded Harmony assembly, then
 * applies patches, and on unload it shuts the patches down. Harmony has to be loaded before
 * Patches.Apply runs, so both happen in that order inside one try. Exceptions from these steps are
 * written to the log rather than rethrown to the host.
 */
using SiteDirector.ModSDK;
using System;
using System.IO;
using System.Runtime.Loader;

namespace Logistics2D
{
    [ModInfo(Name = "2D 物流补丁 Logistics in 2D", Version = "1.1.1",
             Author = "Tessel Works",
             Description = "2D 图纸下物流照常发车/卸货；切视图、切楼层都不丢货；2D 图纸上画出运输车标志。适配 17.28.0。",
             ApiVersion = 1, GameVersionMin = "17.28.0",
             LoadPriority = 90, Tags = new[] { "物流", "修复" })]
    public sealed class Entry : IMod
    {
        public string ModId => "logistics-2d";

        public void OnLoad(ModContext ctx)
        {
            // Root is set before anything else so every later line goes to the mod folder. A null
            // context leaves it null, and logging then falls back to the temp folder.
            Log.Root = ctx?.ModRootPath;
            Log.Write("OnLoad: game=" + (ctx?.GameVersion ?? "?") + " api=" + (ctx?.ApiVersion ?? 0).ToString() + " root=" + (ctx?.ModRootPath ?? "?"));
            try
            {
                Hook.EnsureHarmonyLoaded();         // 0Harmony 是我们的依赖，先铺好才能用
                Log.Write("0Harmony loaded from embedded resource");
                Patches.Apply();
            }
            catch (Exception ex) { Log.Write("FAILED: " + ex); }
        }

        public void OnUnload() { try { Patches.Shutdown(); } catch (Exception ex) { Log.Write("FAILED: " + ex); } Log.Write("OnUnload"); }
    }

    internal static class Hook
    {
        const string ResourceName = "Logistics2D.0Harmony.dll";
        public static void EnsureHarmonyLoaded()
        {
            var asm = typeof(Entry).Assembly;
            // Harmony is loaded into the same context as this assembly so the patch code can
            // resolve it. Default is used when no context is reported.
            var alc = AssemblyLoadContext.GetLoadContext(asm) ?? AssemblyLoadContext.Default;
            using var s = asm.GetManifestResourceStream(ResourceName)
                          ?? throw new InvalidOperationException("embedded 0Harmony.dll not found");
            alc.LoadFromStream(s);
        }
    }

    internal static class Log
    {
        public static string Root;
        private static readonly object Gate = new object();
        private static readonly System.Collections.Generic.HashSet<string> OnceKeys =
            new System.Collections.Generic.HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// The path is rebuilt on every write, so a later change to Root takes effect at once.
        /// </summary>
        private static string LogFile => Path.Combine(string.IsNullOrEmpty(Root) ? Path.GetTempPath() : Root, "logistics2d.txt");
        public static void Write(string line)
        {
            // Gate keeps appends from different threads apart. I/O errors are swallowed so logging
            // never throws to its caller.
            try { lock (Gate) File.AppendAllText(LogFile, DateTime.Now.ToString("HH:mm:ss.fff") + " " + line + Environment.NewLine, System.Text.Encoding.UTF8); } catch { }
        }

        public static void Once(string key, Exception ex)
        {
            // HashSet.Add returns false for a key it already holds, so each key is logged once per
            // process, with only the exception type and message.
            bool first; lock (Gate) first = OnceKeys.Add(key);
            if (first) Write("EXC[" + key + "] " + ex.GetType().Name + ": " + ex.Message);
        }
    }
}
