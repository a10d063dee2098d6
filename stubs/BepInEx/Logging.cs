// Stand-in for BepInEx's logging: a named source whose messages become single log lines on the
// engine stand-in's log sink.
namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public string SourceName { get; }

        public void LogInfo(object data) { Write("Info", data); }
        public void LogWarning(object data) { Write("Warning", data); }
        public void LogError(object data) { Write("Error", data); }

        private void Write(string level, object data)
        {
            // The level is padded to the longest name so the messages line up in the log.
            UnityEngine.Debug.Sink?.Invoke("[" + level.PadRight(7) + ":" + SourceName + "] " + data);
        }
    }
}
