// A stand-in for the bad-block-mapping plug-in a job hands in.
using System.Collections.ObjectModel;
using System.Linq;
using BasePlugin;
using DataIO.Viper.DriverInterface.Driver;

namespace BbmPlugin
{
    /// <summary>
    /// Maps image blocks to physical blocks by the scheme its settings name: "Skip Bad Blocks"
    /// (image block i goes to the i-th good block, none left gives uint.MaxValue) or
    /// "No Bad Block Mapping" (i goes to i).
    /// </summary>
    public class BbmAlgoPlugin : IBasePlugin
    {
        public const string SkipBadBlocks = "Skip Bad Blocks";
        public const string NoMapping = "No Bad Block Mapping";

        private string _scheme = SkipBadBlocks;

        public string Name => _scheme;
        public int MajorVersion => 1;
        public int MinorVersion => 0;
        public int Flavor => 0;
        public string Description => "Bad-block mapping stand-in";

        public void Deserialize(string serializedData) => _scheme = string.IsNullOrEmpty(serializedData) ? SkipBadBlocks : serializedData;
        public string Serialize() => _scheme;
        // Run is handed the block count itself, so nothing is kept here.
        public void SetBlockCount(uint blockCount) { }

        public Collection<DriverValidationError> ValidateSettings()
        {
            var errors = new Collection<DriverValidationError>();
            if (_scheme != SkipBadBlocks && _scheme != NoMapping)
                errors.Add(new DriverValidationError(1, $"Unknown bad-block scheme '{_scheme}'"));
            return errors;
        }

        public uint[] Run(uint blockCount, uint[] badBlockLookupTable)
        {
            if (_scheme == NoMapping)
                return Enumerable.Range(0, (int)blockCount).Select(i => (uint)i).ToArray();
            var good = Enumerable.Range(0, (int)blockCount).Select(i => (uint)i).Except(badBlockLookupTable ?? new uint[0]).ToArray();
            return Enumerable.Range(0, (int)blockCount).Select(i => i < good.Length ? good[i] : uint.MaxValue).ToArray();
        }
    }
}
