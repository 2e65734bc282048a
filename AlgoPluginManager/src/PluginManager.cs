using System.Collections.ObjectModel;

using DataIO.Viper.DriverInterface;
using DataIO.Viper.DriverInterface.Driver;

using System.Reflection;
using BasePlugin;


namespace AlgoPluginManager
{
    /// <summary>
    /// Core plugin manager responsible for:
    ///   - Embedding and resolving the BasePlugin interface assembly.
    ///   - Loading algorithm plugin DLLs in an isolated AssemblyLoadContext.
    ///   - Proxying plugin calls (Deserialize, Serialize, Validate, Run) to the loaded plugin.
    ///
    /// Usage pattern:
    ///   1. Call PluginManager.LoadPlugin(path) (or the 2-arg overload with serialized data).
    ///   2. Call SetPluginBlockCount if needed.
    ///   3. Call PluginManager.RunPlugin(blockCount, badBlockLookupTable) to execute.
    ///   4. Call PluginManager.UnloadPlugin() when done to release the assembly context.
    /// </summary>
    public static class PluginManager
    {
        /// <summary>
        /// Class name identifier used to locate the concrete plugin type inside a loaded DLL.
        /// Every algo plugin type must contain this string in its FullName.
        /// </summary>
        private const string BbmPluginIdentifier = "BbmAlgoPlugin";

        /// <summary>
        /// Cached copy of the BasePlugin assembly embedded as a resource.
        /// Loaded in the static constructor to satisfy IBasePlugin interface casts.
        /// </summary>
        private static Assembly?            _basePluginInterfaceAssembly;

        /// <summary>The isolated load context for the currently active plugin DLL.</summary>
        private static AlgoPluginLoadContext? _loadContext;

        /// <summary>Strongly-typed interface reference for the loaded plugin.</summary>
        private static IBasePlugin?         _pluginInstance;

        /// <summary>The raw boxed plugin object (before interface cast).</summary>
        private static object?              _pluginObject;

        // ---------------------------------------------------------------------------
        // Static constructor — embed and wire up the BasePlugin assembly resolver
        // ---------------------------------------------------------------------------
        static PluginManager()
        {
            // Load now from the embedded resource so it is available before any plugin DLL
            // is loaded.
            _basePluginInterfaceAssembly = Assembly.Load(AlgoPluginManager.Properties.Resources.BasePlugin);

            // Register a fallback resolver — if something later asks for "BasePlugin",
            // this returns the cached reference.
            AppDomain.CurrentDomain.AssemblyResolve += ResolveEmbeddedBasePluginInterface;
        }

        // ---------------------------------------------------------------------------
        // Public accessors
        // ---------------------------------------------------------------------------

        /// <summary>The strongly-typed plugin interface, or null if no plugin is loaded.</summary>
        public static IBasePlugin? PluginInstance => _pluginInstance;

        /// <summary>The raw boxed plugin object, or null if no plugin is loaded.</summary>
        public static object? PluginObject => _pluginObject;

        /// <summary>
        /// No-op kept for API symmetry; calling it triggers the static initialization.
        /// </summary>
        public static void Initialize() { }

        // ---------------------------------------------------------------------------
        // UnloadPlugin
        // ---------------------------------------------------------------------------

        /// <summary>
        /// Unloads the currently loaded plugin assembly context and clears all plugin references.
        /// Safe to call even when no plugin is loaded.
        /// </summary>
        public static void UnloadPlugin()
        {
            // References are dropped before Unload because a collectible context cannot be
            // collected while the host still holds plugin objects.
            _pluginInstance = null;
            _pluginObject   = null;

            _loadContext?.Unload();
            _loadContext    = null;

            // Do NOT clear _basePluginInterfaceAssembly — it is the shared host copy and must
            // remain available for the next plugin load without re-reading the embedded resource.
        }

        // ---------------------------------------------------------------------------
        // LoadPlugin overloads
        // ---------------------------------------------------------------------------

        /// <summary>
        /// Loads a plugin assembly from disk and instantiates it.
        /// No-ops if a plugin is already loaded.
        /// </summary>
        /// <param name="pathToPlugin">Absolute path to the plugin DLL.</param>
        public static void LoadPlugin(string pathToPlugin)
        {
            // A second load is ignored rather than replacing the plugin; call UnloadPlugin first
            // to switch to another DLL.
            if (_pluginInstance != null) { return; }

            try
            {
                _pluginObject   = InstantiateObjectPlugin(LoadPluginAssembly(pathToPlugin));
                // The cast only succeeds because the load context hands the plugin the host's
                // BasePlugin assembly, so both sides share one IBasePlugin type.
                _pluginInstance  = (IBasePlugin) _pluginObject;
            }
            catch (Exception ex)
            {
                // Clears the half-built state so a failed load leaves no context behind and the
                // next LoadPlugin call is not skipped.
                UnloadPlugin();
                throw new Exception(
                    $"BBM PLUGIN MANAGER ERROR - Loading Bad Block Plugin in Plugin Manager has failed! - " +
                    $"Message:\n{ex.Message}\n\nStackTrace:{ex.StackTrace}", ex);
            }
        }

        /// <summary>
        /// Loads a plugin assembly from disk and immediately deserializes <paramref name="serializedPluginData"/> into it.
        /// No-ops if a plugin is already loaded.
        /// </summary>
        /// <param name="pathToPlugin">Absolute path to the plugin DLL.</param>
        /// <param name="serializedPluginData">Serialized data from a previous Serialize() call.</param>
        public static void LoadPlugin(string pathToPlugin, string serializedPluginData)
        {
            // Checked here as well so an already loaded plugin does not have its settings
            // overwritten by this overload.
            if (_pluginInstance != null) { return; }

            LoadPlugin(pathToPlugin);
            // Runs only after a successful load, since LoadPlugin rethrows on failure.
            UpdatePluginData(serializedPluginData);
        }

        // ---------------------------------------------------------------------------
        // Plugin proxy methods
        // ---------------------------------------------------------------------------

        /// <summary>Passes serialized data to the loaded plugin's Deserialize method.</summary>
        public static void UpdatePluginData(string serializedPluginData)
        {
            // With no plugin loaded the data is silently discarded.
            if (_pluginInstance == null) { return; }

            try
            {
                _pluginInstance.Deserialize(serializedPluginData);
            }
            catch (Exception ex)
            {
                throw new Exception(
                    $"BBM PLUGIN MANAGER ERROR - Deserializing data to loaded Bad Block Plugin has failed! - " +
                    $"Message:\n{ex.Message}\n\nStackTrace:{ex.StackTrace}", ex);
            }
        }

        /// <summary>
        /// Asks the loaded plugin to serialize its settings to a string.
        /// Returns an empty string if no plugin is loaded.
        /// </summary>
        public static string SerializePlugin()
        {
            // An empty string means no plugin is loaded, so it cannot be told apart from a plugin
            // whose serialized settings are empty.
            if (_pluginInstance == null) { return string.Empty; }

            try
            {
                return _pluginInstance.Serialize();
            }
            catch (Exception ex)
            {
                throw new Exception(
                    $"BBM PLUGIN MANAGER ERROR - Serializing data from loaded Bad Block Plugin has failed! - " +
                    $"Message:\n{ex.Message}\n\nStackTrace:{ex.StackTrace}", ex);
            }
        }

        /// <summary>
        /// Returns a summary string (name, version, description) for the loaded plugin,
        /// or an empty string if no plugin is loaded.
        /// </summary>
        public static string GetPluginInfo()
        {
            // Example output is "Name\n1.2.3\nDescription" for major 1, minor 2, flavor 3.
            return _pluginInstance == null
                ? string.Empty
                : _pluginInstance.Name  + "\n" +
                  _pluginInstance.MajorVersion + "." + _pluginInstance.MinorVersion + "." + _pluginInstance.Flavor + "\n" +
                  _pluginInstance.Description;
        }

        /// <summary>
        /// Asks the loaded plugin to validate its own settings and returns any errors.
        /// Returns an empty collection if no plugin is loaded.
        /// </summary>
        public static Collection<DriverValidationError> ValidatePluginSettings()
        {
            // Returns a fresh empty collection each time, so callers may modify it.
            if (_pluginInstance == null) { return new Collection<DriverValidationError>(); }

            try
            {
                return _pluginInstance.ValidateSettings();
            }
            catch (Exception ex)
            {
                throw new Exception(
                    $"BBM PLUGIN MANAGER ERROR - Validating loaded Bad Block Plugin has failed! - " +
                    $"Message:\n{ex.Message}\n\nStackTrace:{ex.StackTrace}", ex);
            }
        }

        /// <summary>
        /// Executes the bad block algorithm and returns the resulting lookup table.
        /// Returns an empty array if no plugin is loaded.
        /// </summary>
        public static uint[] RunPlugin(uint blockCount, uint[] badBlockLookupTable)
        {
            try
            {
                // The table is passed to the plugin as is; whether the plugin changes it in place
                // depends on the plugin.
                return _pluginInstance == null
                    ? Array.Empty<uint>() :
                      _pluginInstance.Run(blockCount, badBlockLookupTable);
            }
            catch (Exception ex)
            {
                throw new Exception(
                    $"BBM PLUGIN MANAGER ERROR - Running loaded Bad Block Plugin has failed! - " +
                    $"Message:\n{ex.Message}\n\nStackTrace:{ex.StackTrace}", ex);
            }
        }

        // ---------------------------------------------------------------------------
        // Private helpers
        // ---------------------------------------------------------------------------

        /// <summary>
        /// AssemblyResolve handler that supplies BasePlugin from the embedded resource cache.
        /// </summary>
        private static Assembly? ResolveEmbeddedBasePluginInterface(object sender, ResolveEventArgs args)
        {
            // Excludes BasePlugin.resources, which is a satellite resource assembly
            // and must not be answered with the BasePlugin assembly.
            if (!args.Name.Contains("BasePlugin") || args.Name.Contains("BasePlugin.resources"))
                return null;

            // Normally the static constructor has already loaded it from the embedded resource.
            if (_basePluginInterfaceAssembly == null)
                _basePluginInterfaceAssembly = Assembly.Load(AlgoPluginManager.Properties.Resources.BasePlugin);

            // Can be reached by requests from any context, so every plugin and the host get this
            // same instance.
            return _basePluginInterfaceAssembly;
        }

        /// <summary>
        /// Any earlier context is unloaded first and the field is then overwritten, so at most one
        /// plugin context is tracked at a time.
        /// </summary>
        private static Assembly LoadPluginAssembly(string absolutePath)
        {
            // Tear down any previous context before loading the new one.
            _loadContext?.Unload();

            // Backslashes are converted so Windows-style paths also work on platforms that use
            // '/'.
            string pluginFilePath = absolutePath.Replace('\\', Path.DirectorySeparatorChar);

            // typeof(IBasePlugin).Assembly is the host's already-loaded copy.
            // Passing it to the load context lets Load() return that exact instance
            // for any assembly name containing "BasePlugin", guaranteeing the
            // plugin's IBasePlugin implementation satisfies the cast here.
            _loadContext = new AlgoPluginLoadContext(pluginFilePath, typeof(IBasePlugin).Assembly);

            using FileStream fileStream = new FileStream(pluginFilePath, FileMode.Open, FileAccess.Read);
            using MemoryStream memoryStream = new MemoryStream();

            // Copying the file into memory and loading from the stream leaves the DLL file
            // unlocked once this method returns.
            fileStream.CopyTo(memoryStream);
            // The position is reset to zero because CopyTo leaves it at the end of the stream, and
            // LoadFromStream reads from the current position.
            memoryStream.Position = 0;

            // Loading from a stream gives the assembly no Location, but dependency resolution
            // still uses the path given to the resolver.
            return _loadContext.LoadFromStream(memoryStream);
        }

        /// <summary>
        /// GetTypes throws ReflectionTypeLoadException if any type's dependencies cannot be
        /// resolved; LoadPlugin wraps that error.
        /// </summary>
        private static object InstantiateObjectPlugin(Assembly assembly)
        {
            // Take the first type whose full name contains the BBM identifier token.
            Type pluginType = assembly.GetTypes()
                .FirstOrDefault(t => t.FullName != null && t.FullName.Contains(BbmPluginIdentifier))
                ?? throw new InvalidOperationException(
                    $"No type containing '{BbmPluginIdentifier}' was found in the loaded assembly '{assembly.FullName}'.");

            // Needs a public parameterless constructor; if more than one type matches, the first
            // in metadata order is used.
            return Activator.CreateInstance(pluginType)!;
        }

        /// <summary>
        /// Forwards the current block count to the loaded plugin.
        /// No-ops if no plugin is currently loaded.
        /// </summary>
        /// <param name="blockCount">The total number of blocks on the target device.</param>
        public static void SetPluginBlockCount(uint blockCount)
        {
            // Only the block count is forwarded here; RunPlugin takes its own blockCount argument
            // separately.
            if (_pluginInstance == null) { return; }

            try
            {
                _pluginInstance.SetBlockCount(blockCount);
            }
            catch (Exception ex)
            {
                throw new Exception(
                    $"BBM PLUGIN MANAGER ERROR - Setting block count on loaded Bad Block Plugin has failed! " +
                    $"- Message:\n{ex.Message}\n\nStackTrace:{ex.StackTrace}", ex);
            }
        }
    }
}
