/*
 * Decides which blocks the image may use. Run loads a bad-block plugin from a fixed path with the
 * serialized settings. It reads the plugin's name from the first line of its info text and picks
 * the mapping method on the shared BaseAlgo. Unless that method is None, it reads the on-chip
 * bad-block markers three times, requires all three reads to match, and keeps the entries below
 * BlockCount as BadBlockList. The plugin then turns the block count and that list into
 * BadBlockMapping, which the write and verify operations index by image block.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text;
using AlgoFoundation;
using AlgoPluginManager;
using DataIO.Logger;
using DataIO.Viper.DriverInterface.Driver;
using DataIO.Viper.DriverInterface.Driver.Interfaces;

using ViperExceptions;

namespace AlgoBase.StdOperations
{
    [Serializable]
    public class CheckBadBlockMarker : IRun, IOperation, IBadBlock
    {

        #region constants & types

        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        private AlgoSpiNandPhy.IAlgoApi _api;
        private SpiParameters _parms;
        private const string SkipBlockPluginName = "Skip Bad Blocks";
        private const string NoBlocksPluginName = "No Bad Block Mapping";

        #endregion

        #region Properties

        public bool Optional => false;
        private bool _enabled = true;
        public bool Enabled { get { return _enabled; } set { _enabled = value; } }
        public string Name => "Bad Block Mapping";

        [DataIO.Viper.DriverInterface.Driver.Configurable("SelectedBadBlockManagement", DataIO.Viper.DriverInterface.Driver.ConfigurationAccess.ReadOnly,
            "Selected Bad Block", DataIO.Viper.DriverInterface.Driver.ConfigurationPresentation.Combo, FileTag = "FromJobBbmAlgoPlugin.dll")]
        public string SelectedBadBlockManagement { get; set; }

        [DataIO.Viper.DriverInterface.Driver.Configurable("SerializedBadBlockSettings", DataIO.Viper.DriverInterface.Driver.ConfigurationAccess.ReadOnly)]
        public string SerializedBadBlockSettings { get; set; }

        public bool ModifiesDevice => false;
        public bool RunSerial => false;
        /// <summary>
        /// The long BlockCount is cast to uint, so values above uint.MaxValue wrap.
        /// </summary>
        public uint DeviceBlockCount => (uint)_parms.BlockCount;

        #endregion

        #region Constructors


        public CheckBadBlockMarker(AlgoSpiNandPhy.IAlgoApi api, SpiParameters parameters)
        {
            _api = api;
            _parms = parameters;
            Enabled = true;
        }
        #endregion

        #region Functions
        public void Run()
        {
            _api.ResetCommandInterface();

            var bbmPluginPath = Path.Combine("/media/card/viper", "FromJobBbmAlgoPlugin.dll");

            PluginManager.Initialize();
            PluginManager.LoadPlugin(bbmPluginPath, SerializedBadBlockSettings);
            var pluginInfo = PluginManager.GetPluginInfo();
            // The name is the text before the first newline; info text with no newline is used
            // whole.
            var selectedBadBlockPluginName = pluginInfo.Split('\n')[0];

            Logger.Info($"Dut:{_parms.DutId} - Bad Block plugin loaded: {selectedBadBlockPluginName}");

            // Names must match the constants exactly; any other plugin name selects
            // SkipBadBlocksMp.
            _parms.Ref.BbMappingSelection = selectedBadBlockPluginName switch
            {
                SkipBlockPluginName => AlgoSpiNand.BaseAlgo.BadBlockMethodTypes.SkipBadBlocks,
                NoBlocksPluginName => AlgoSpiNand.BaseAlgo.BadBlockMethodTypes.None,
                _ => AlgoSpiNand.BaseAlgo.BadBlockMethodTypes.SkipBadBlocksMp
            };

            // With None, no markers are read and the BadBlockList already held (the constructor's
            // empty array unless set earlier) goes to the plugin unchanged.
            if (_parms.Ref.BbMappingSelection != AlgoSpiNand.BaseAlgo.BadBlockMethodTypes.None)
            {
                Logger.Info($"Dut:{_parms.DutId} - Checking Bad Block Marker: " + $"BlockCnt:{_parms.BlockCount} , Offset:{_parms.Ref.BadBlockMarkerOffset}");

                // Define parameters calculate TreadAddress
                var readBbmCmdParameters = new AlgoSpiNandPhy.SQspiCommandParameters(
                    "Check BB Marker",
                    0x0313u,
                    8u,
                    AlgoSpiNandPhy.Cmd0.OneByte1BitAddr3Bytes1Bit,
                    AlgoSpiNandPhy.Cmd1.OneByte1BitAddr2Bytes1Bit,
                    AlgoSpiNandPhy.DummyBytes.Dummy1ByteWidth1Bit,
                    AlgoSpiNandPhy.DataTransferWidth.OneBit,
                    0x09000100u,
                    0xC00Fu,
                    _parms.Ref.BadBlockMarkerOffset);

                // The three reads use the same command. Any failed read throws before the tables
                // are compared.
                var resp = _api.ReadBbMarker(readBbmCmdParameters, (uint)_parms.BlockCount, (uint)_parms.PageCount, out var BbmTable1);
                if (resp.Fail)
                    throw new ViperException(ErrorCodes.ALGO_FAIL_PRG, $"Failed to read BB Marker - {resp.ResponseString} !!! ");

                resp = _api.ReadBbMarker(readBbmCmdParameters, (uint)_parms.BlockCount, (uint)_parms.PageCount, out var BbmTable2);
                if (resp.Fail)
                    throw new ViperException(ErrorCodes.ALGO_FAIL_PRG, $"Failed to read BB Marker - {resp.ResponseString} !!! ");

                resp = _api.ReadBbMarker(readBbmCmdParameters, (uint)_parms.BlockCount, (uint)_parms.PageCount, out var BbmTable3);
                if (resp.Fail)
                    throw new ViperException(ErrorCodes.ALGO_FAIL_PRG, $"Failed to read BB Marker - {resp.ResponseString} !!! ");

                // Lengths are compared first so the element loop below cannot index past a shorter
                // table.
                if (BbmTable1.Length != BbmTable2.Length || BbmTable1.Length != BbmTable3.Length)
                    throw new ViperException(ErrorCodes.ALGO_FAIL_PRG, $"BB Marker reads are inconsistent in length !!! ");

                // A mismatch at any index rejects the whole result instead of choosing between the
                // reads.
                for (int i = 0; i < BbmTable1.Length; i++)
                {
                    if (BbmTable1[i] != BbmTable2[i] || BbmTable1[i] != BbmTable3[i])
                        throw new ViperException(ErrorCodes.ALGO_FAIL_PRG, $"BB Marker reads are inconsistent at Block {i} !!! ");
                }

                // That is when its all works
                var badBlocks = BbmTable1.Where(b => b < (uint)_parms.BlockCount).ToArray();
                // Only entries below BlockCount survive; for example, BlockCount 1024 and a table
                // {5, 0xFFFFFFFF, 1023} give {5, 1023}.
                _parms.BadBlockList = badBlocks;

                if (_parms.BadBlockList.Length == 0)
                    Logger.Info($"Dut:{_parms.DutId} - " + "No Bad Blocks Detected:");
                else
                    Logger.Info($"Dut:{_parms.DutId} - " +
                                $"{_api.CreateStringFromBuffer("Bad Blocks Detected: ", _parms.BadBlockList)}");
            } /* End handling Bad Block Marker */

            // Let's try to run the plugin
            var newList = PluginManager.RunPlugin((uint)_parms.BlockCount, _parms.BadBlockList);
            Logger.Info("Plugin has been run!");
            Logger.Info($"Dut:{_parms.DutId} - Mapping: {FormatRanges(newList)}");

            // The plugin's array replaces any earlier mapping. Write and verify look up image
            // block n at index n.
            _parms.BadBlockMapping = newList;

        }

        /// <summary>
        /// Compresses a mapping for the log. A run of equal values prints as "v xN", a run rising
        /// by one prints as "a-b", and anything else prints alone. Example: {0,1,2,7,7,7,9} gives
        /// "0-2, 7 x3, 9". A null or empty array gives "".
        /// </summary>
        static string FormatRanges(uint[] values)
        {
            if (values == null || values.Length == 0)
                return string.Empty;

            // uint.MaxValue is printed in hex so it stands out from block numbers.
            static string Fmt(uint v) => v == uint.MaxValue ? "0xFFFFFFFF" : v.ToString();

            var sb = new StringBuilder();
            int start = 0;
            int i = 1;

            // The loop runs to i == Length so that the last run is still written out.
            while (i <= values.Length)
            {
                bool sameAsPrev = i < values.Length && values[i] == values[i - 1] && values[i] == values[start];
                // The MaxValue guard keeps values[i - 1] + 1 from wrapping to 0. The last clause
                // stops a run of repeats from turning into a range: {4,4,5} gives "4 x2, 5".
                bool contiguousIncrement = i < values.Length &&
                                           values[i - 1] != uint.MaxValue &&
                                           values[i] == values[i - 1] + 1 &&
                                           (i - 1 == start || values[start] != values[i - 1]);
                if (sameAsPrev || contiguousIncrement)
                {
                    i++;
                    continue;
                }

                if (sb.Length > 0) sb.Append(", ");

                int count = i - start;
                if (count == 1)
                {
                    sb.Append(Fmt(values[start]));
                }
                else if (values[start] == values[i - 1])
                {
                    sb.Append($"{Fmt(values[start])} x{count}");
                }
                else
                {
                    sb.Append($"{Fmt(values[start])}-{Fmt(values[i - 1])}");
                }

                // The value that broke the run starts the next run, and comparison resumes one
                // past it.
                start = i;
                i++;
            }

            return sb.ToString();
        }

        /// <summary>
        /// These interface hooks do no work: validation and test report false, and the data and
        /// text calls return null.
        /// </summary>
        public bool Validate(Collection<DriverValidationError> errors) { return false; }
        public virtual bool Test(Collection<DriverValidationError> errors) { return false; }


        public byte[] GetData(byte[] dat) { return null; }
        public byte[] PutData(byte[] dat) { return null; }
        public string Get(string msg) { return null; }
        public string Put(string cmd) { return null; }
        #endregion
    }
}
