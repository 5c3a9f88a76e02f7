/*
 * Logs the identity of a few key assemblies, both at attach and whenever one of them loads. It
 * also checks once that Harmony patching takes effect in this runtime: it patches a private method
 * of this class with a prefix that sets a static flag, calls the method, and reports whether the
 * flag was set. The finally block always tries to remove the patch afterward.
 */
using System;
using System.Reflection;
using System.Runtime.CompilerServices;
using HarmonyLib;

namespace AlvaVel {
    internal sealed class RuntimeDiagnosticsHandler {
        /// <summary>
        /// Set by ProbePrefix and reset just before patching, so only the call made in this run
        /// counts.
        /// </summary>
        private static bool _probeObserved;
        private readonly Harmony _harmony = new Harmony("com.dormevio.accessibility.runtimeprobe");
        private bool _attached;
        /// <summary>
        /// True from just before patching until an unpatch succeeds, so RemoveProbe does nothing
        /// when no patch is pending.
        /// </summary>
        private bool _probeCleanupRequired;

        internal void Attach() {
            AppDomain.CurrentDomain.AssemblyLoad += HandleAssemblyLoaded;
            _attached = true;
            Main.Log.LogInfo("[RUNTIME] domain='" + AppDomain.CurrentDomain.FriendlyName + "' id=" + AppDomain.CurrentDomain.Id);
            // Assemblies already loaded are logged as INITIAL; later ones arrive through
            // AssemblyLoad as LOADED.
            foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies()) RecordAssembly("INITIAL", assembly);
            try {
                var probe = AccessTools.DeclaredMethod(typeof(RuntimeDiagnosticsHandler), nameof(Probe));
                if (probe == null) { DebugLogger.Error("runtime_probe_target_missing", "Mod-owned native patch probe method is unavailable."); return; }
                _probeObserved = false;
                // Set before Patch so that a patch that throws partway is still undone in finally.
                _probeCleanupRequired = true;
                _harmony.Patch(probe, prefix: new HarmonyMethod(typeof(RuntimeDiagnosticsHandler), nameof(ProbePrefix)));
                // If the patch is in place, the prefix runs first and sets _probeObserved; the log
                // line inside Probe shows that the original body also ran.
                Probe();
                if (_probeObserved) Main.Log.LogInfo("[RUNTIME] native patch probe callback executed successfully.");
                else DebugLogger.Error("runtime_probe_not_called", "Native patch installation returned but the mod-owned prefix did not execute.");
            } catch (Exception error) { DebugLogger.Error("runtime_probe_failed", "Native patch probe failed: " + error); }
            finally { RemoveProbe(); }
        }

        internal void Detach() {
            if (!_attached) return;
            AppDomain.CurrentDomain.AssemblyLoad -= HandleAssemblyLoaded;
            _attached = false;
            // Tries the unpatch again in case the cleanup during Attach failed.
            RemoveProbe();
        }

        private void RemoveProbe() {
            if (!_probeCleanupRequired) return;
            try { _harmony.UnpatchSelf(); _probeCleanupRequired = false; }
            catch (Exception error) { DebugLogger.Error("runtime_probe_cleanup_failed", "Native probe patch cleanup failed: " + error); }
        }

        /// <summary>
        /// NoInlining keeps the call from being inlined into Attach, so it passes through the
        /// patched method.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void Probe() { Main.Log.LogInfo("[RUNTIME] mod-owned probe original executed."); }

        private static void ProbePrefix() { _probeObserved = true; }

        private static void HandleAssemblyLoaded(object sender, AssemblyLoadEventArgs args) { RecordAssembly("LOADED", args.LoadedAssembly); }

        private static void RecordAssembly(string reason, Assembly assembly) {
            try {
                var name = new AssemblyName(assembly.FullName);
                // Only four named assemblies are logged; the hash code and module version id tell
                // apart instances that share a full name.
                if (name.Name != "Assembly-CSharp" && name.Name != "Elringus.Naninovel.Runtime" && name.Name != "UnityEngine.CoreModule" && name.Name != "AlvaVel") return;
                Main.Log.LogInfo("[ASSEMBLY] event=" + reason + " identity='" + assembly.FullName + "' instance=" + assembly.GetHashCode() + " mvid=" + assembly.ManifestModule.ModuleVersionId);
            } catch (Exception error) { DebugLogger.Error("assembly_diagnostic_failed", "Assembly identity diagnostic failed: " + error); }
        }
    }
}
