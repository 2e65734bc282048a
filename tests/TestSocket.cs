using System;
using System.IO;

namespace SpiNand.Tests
{
    /// <summary>What the host does for a job before the driver runs: hands in the bad-block plug-in.</summary>
    public static class TestSocket
    {
        public const string BbmPluginPath = "/media/card/viper/FromJobBbmAlgoPlugin.dll";

        /// <summary>Copies the built BbmPlugin.dll where CheckBadBlockMarker loads it from.</summary>
        public static void InstallBbmPlugin()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(BbmPluginPath));
            File.Copy(Path.Combine(AppContext.BaseDirectory, "BbmPlugin.dll"), BbmPluginPath, true);
        }
    }
}
