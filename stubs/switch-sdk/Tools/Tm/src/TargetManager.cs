// Stand-in for the console SDK's Target Manager client: HTCS port mappings read from the stand-in dev kit's state (~/.devkit/htcs/<serial>/<entry>).
using System;
using System.IO;
using System.Linq;
using System.Threading;

namespace Nintendo.Tm
{
    /// <summary>
    /// Watches the HTCS entries that the dev kit's programs publish; each new entry is mapped
    /// (OnHtcsPortMappingUpdate, then a "&lt;entry&gt;.mapped" file the dev kit waits for).
    /// </summary>
    public static class TargetManager
    {
        public static event Action OnHtcsPortMappingUpdate;

        private static Thread s_watcher;

        private static string HtcsFolder => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".devkit", "htcs");

        /// <summary>
        /// Connects to the Target Manager (starts watching the port mappings); returns the
        /// serials of the targets that publish HTCS entries.
        /// </summary>
        public static string[] GetTargets()
        {
            if (s_watcher == null)
            {
                s_watcher = new Thread(Watch) { IsBackground = true };
                s_watcher.Start();
            }
            return Directory.Exists(HtcsFolder) ? Directory.GetDirectories(HtcsFolder).Select(Path.GetFileName).ToArray() : new string[0];
        }

        /// <summary>
        /// The "host:port" end points of the peer's entries (any peer when null). The stand-in dev
        /// kit publishes one entry, the game's debug server, so the entry name is not compared.
        /// </summary>
        public static string[] GetHtcsEntryEndPoints(string peer, string name)
        {
            string folder = peer == null ? HtcsFolder : Path.Combine(HtcsFolder, peer);
            if (!Directory.Exists(folder)) return new string[0];
            return Directory.GetFiles(folder, "*", SearchOption.AllDirectories)
                .Where(f => !f.EndsWith(".mapped")).Select(f => File.ReadAllText(f).Trim()).ToArray();
        }

        private static void Watch()
        {
            while (true)
            {
                if (Directory.Exists(HtcsFolder))
                {
                    foreach (string entry in Directory.GetFiles(HtcsFolder, "*", SearchOption.AllDirectories).Where(f => !f.EndsWith(".mapped") && !File.Exists(f + ".mapped")))
                    {
                        OnHtcsPortMappingUpdate?.Invoke();
                        File.WriteAllText(entry + ".mapped", "");
                    }
                }
                Thread.Sleep(100);
            }
        }
    }
}
