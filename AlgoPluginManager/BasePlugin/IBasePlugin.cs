using System.Collections.ObjectModel;
using DataIO.Viper.DriverInterface.Driver;

namespace BasePlugin
{
    /// <summary>
    /// Contract of a bad-block-mapping plug-in, as PluginManager calls it. Run returns, for each
    /// image block, the physical block it goes to; an entry at or past blockCount means none.
    /// </summary>
    public interface IBasePlugin
    {
        string Name { get; }
        int MajorVersion { get; }
        int MinorVersion { get; }
        int Flavor { get; }
        string Description { get; }
        void Deserialize(string serializedData);
        string Serialize();
        Collection<DriverValidationError> ValidateSettings();
        uint[] Run(uint blockCount, uint[] badBlockLookupTable);
        void SetBlockCount(uint blockCount);
    }
}
