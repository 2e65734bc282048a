using System.IO;

namespace AlgoPluginManager.Properties
{
    /// <summary>
    /// The embedded resources of this assembly.
    /// </summary>
    internal static class Resources
    {
        /// <summary>
        /// The bytes of BasePlugin.dll, embedded at build time.
        /// </summary>
        internal static byte[] BasePlugin
        {
            get
            {
                using var stream = typeof(Resources).Assembly.GetManifestResourceStream("AlgoPluginManager.BasePlugin.dll");
                using var memoryStream = new MemoryStream();
                stream!.CopyTo(memoryStream);
                return memoryStream.ToArray();
            }
        }
    }
}
