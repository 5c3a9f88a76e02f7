/*
 * Logging helpers. Write emits only while Enabled is set through SetEnabled, whereas Error always
 * writes to the error log and also speaks its code through the screen reader, without the details.
 */
namespace AlvaVel
{
    // Debug logging is off by default; errors are always logged and spoken.
    internal static class DebugLogger
    {
        internal static bool Enabled { get; private set; }

        internal static void SetEnabled(bool enabled)
        {
            Enabled = enabled;
            Main.Log.LogInfo("Debug logging " + (Enabled ? "enabled." : "disabled."));
        }

        internal static void Write(string message)
        {
            if (Enabled) Main.Log.LogInfo("[DEBUG] " + message);
        }

        internal static void Error(string code, string details)
        {
            Main.Log.LogError("[ERROR] " + code + ": " + details);
            ScreenReader.Say(Loc.Get("error", code));
        }
    }
}
