using System;
using System.Reflection;
using System.Runtime.Loader;


namespace AlgoPluginManager
{
    /// <summary>
    /// Isolated assembly-load context for a single algorithm plugin DLL.
    ///
    /// Resolution order:
    ///   1. BasePlugin assembly  → always served from the host's already-loaded copy
    ///      so there is only one definition of IBasePlugin across all plugins.
    ///   2. DataIO.Viper.DriverInterface → shared from the default context.
    ///   3. Everything else (plugin private deps) → resolved from the plugin's own directory.
    /// </summary>
    internal class AlgoPluginLoadContext : AssemblyLoadContext
    {
        /// <summary>
        /// Resolves plugin-private managed and native dependencies using the deps.json and folder
        /// of the plugin file passed to the constructor.
        /// </summary>
        private readonly AssemblyDependencyResolver  _resolver;
        private readonly Assembly                    _basePluginAssembly;

        /// <summary>
        /// Collectible so Unload can release the plugin once no references to its types remain.
        /// </summary>
        public AlgoPluginLoadContext(string pluginPath, Assembly basePluginAssembly)
            : base(isCollectible: true)
        {
            _resolver              = new AssemblyDependencyResolver(pluginPath);
            _basePluginAssembly    = basePluginAssembly;
        }

        /// <summary>
        /// Returning null sends resolution to the Default context; any name containing
        /// "BasePlugin", including BasePlugin.resources, gets the host copy.
        /// </summary>
        protected override Assembly? Load(AssemblyName assemblyName)
        {
            // Always share BasePlugin with the host so every plugin shares
            // the same type identity for IBasePlugin — critical for the cast.
            if (assemblyName.FullName.Contains("BasePlugin"))
            {
                return _basePluginAssembly;
            }

            // Share DataIO.Viper.DriverInterface from the default context so that
            // Collection<DriverValidationError> is the same type in the host and in every
            // plugin context.
            if (assemblyName.FullName.Contains("DataIO.Viper.DriverInterface"))
            {
                // A second copy loaded here would make the validation collection returned by
                // plugins a different type from the host's.
                return null; // falls through to the Default context
            }

            // Resolve plugin-private dependencies from the plugin's own folder.
            string? dependencyPath = _resolver.ResolveAssemblyToPath(assemblyName);
            return dependencyPath != null ? LoadFromAssemblyPath(dependencyPath) : null;
        }

        /// <summary>
        /// Returning zero lets the runtime fall back to its normal native library probing.
        /// </summary>
        protected override nint LoadUnmanagedDll(string unmanagedDllName)
        {
            string? dllPath = _resolver.ResolveUnmanagedDllToPath(unmanagedDllName);
            return dllPath != null
                ? LoadUnmanagedDllFromPath(dllPath)
                : nint.Zero;
        }
    }
}
