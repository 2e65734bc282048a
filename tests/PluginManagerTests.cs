/*
 * Drives the static PluginManager through loading, settings, running and unloading of the BBM
 * plug-in that HostRun installs. PluginManager keeps one loaded plug-in across tests, so the
 * constructor unloads before installing and Dispose unloads again. This way no test sees another
 * test's plug-in.
 */
using System;
using AlgoPluginManager;
using Xunit;

namespace SpiNand.Tests
{
    public class PluginManagerTests : IDisposable
    {
        private const string BbmPluginPath = "/media/card/viper/FromJobBbmAlgoPlugin.dll";

        public PluginManagerTests()
        {
            PluginManager.UnloadPlugin();
            HostRun.Host.InstallBbmPlugin();
        }

        public void Dispose() => PluginManager.UnloadPlugin();

        [Fact]
        public void LoadedPluginTakesItsSettingsUntilUnloaded()
        {
            PluginManager.LoadPlugin(BbmPluginPath, "No Bad Block Mapping");
            Assert.Equal("No Bad Block Mapping", PluginManager.SerializePlugin());
            Assert.StartsWith("No Bad Block Mapping\n1.0.0\n", PluginManager.GetPluginInfo());
            Assert.Empty(PluginManager.ValidatePluginSettings());
            // With no mapping, running over three blocks gives the identity 0, 1, 2, even though
            // block 1 is passed in as bad.
            Assert.Equal(new uint[] { 0, 1, 2 }, PluginManager.RunPlugin(3, new uint[] { 1 }));

            // A second load is ignored while a plug-in is loaded, settings included.
            PluginManager.LoadPlugin(BbmPluginPath, "Skip Bad Blocks");
            Assert.Equal("No Bad Block Mapping", PluginManager.SerializePlugin());

            // The update is taken without an exception. The bad scheme name shows up only as one
            // validation error.
            PluginManager.UpdatePluginData("Skip Everything");
            Assert.Single(PluginManager.ValidatePluginSettings());

            // Once the plug-in is unloaded, every query answers empty instead of throwing.
            PluginManager.UnloadPlugin();
            Assert.Equal(string.Empty, PluginManager.GetPluginInfo());
            Assert.Equal(string.Empty, PluginManager.SerializePlugin());
            Assert.Empty(PluginManager.RunPlugin(3, new uint[] { 1 }));
            Assert.Empty(PluginManager.ValidatePluginSettings());
        }

        [Theory]
        [InlineData("/media/card/viper/NoSuchPlugin.dll")]
        [InlineData("AlgoSpiNandPhy.dll")]     // loads, but holds no BbmAlgoPlugin type
        public void FailedLoadLeavesNothingLoaded(string file)
        {
            var path = System.IO.Path.Combine(AppContext.BaseDirectory, file);
            // A missing file and an assembly without the plug-in type both throw a plain Exception
            // and leave PluginInstance null.
            var e = Assert.Throws<Exception>(() => PluginManager.LoadPlugin(path));
            Assert.StartsWith("BBM PLUGIN MANAGER ERROR - Loading", e.Message);
            Assert.Null(PluginManager.PluginInstance);

            // A load without settings still works afterwards and picks Skip Bad Blocks as the
            // default scheme.
            PluginManager.LoadPlugin(BbmPluginPath);
            Assert.Equal("Skip Bad Blocks", PluginManager.SerializePlugin());
        }
    }
}
