/*
 * Reads the bad block markers of both dies of a two-die SPI NAND part and turns them into block
 * mappings through a loadable plugin. Run resets the command interface, loads the plugin with the
 * serialized user settings, and picks the mapping method from the name the plugin reports. Unless
 * that method is None, each die is selected by a die-select write and its marker scan runs three
 * times. The three results must match before they are stored as BadBlockList and BadBlockList2 in
 * the shared settings. Both lists are then passed to the plugin, and its results become
 * BadBlockMapping and BadBlockMapping2.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using AlgoSpiNandPhy;
using DataIO.Logger;
using DataIO.Viper.DriverInterface.Driver;
using DataIO.Viper.DriverInterface.Driver.Interfaces;
using ViperExceptions;
using AlgoPluginManager;
using static AlgoSpiNand.BaseAlgo;
using AlgoFoundation;

namespace ObroRel.W25M
{
    [Serializable]
    public class AlgoW25M_CheckBadBlockMarker : IRun, IOperation, IBadBlock
    {
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        private IAlgoApi _api;
        /// <summary>
        /// Shared settings object: it supplies the block, page and marker-offset values, and Run
        /// writes the chosen method, both bad block lists and both mappings back into it.
        /// </summary>
        private VeldeZo_AlgorithmSettings _parms;

        public bool Optional => false;

        private bool _enabled = true;

        private const string SkipBlockPluginName = "Skip Bad Blocks";
        private const string NoBlocksPluginName = "No Bad Block Mapping";
        public bool Enabled
        {
            get => _enabled;
            set => _enabled = value;
        }

        public string Name => "Bad Block Mapping";

        public bool ModifiesDevice => false;
        public bool RunSerial => false;

        /// <summary>Controls the execution of the bad blocks</summary>
        [Configurable("SelectedBadBlockManagement", ConfigurationAccess.UserAlgorithmSetting, "Selected Bad Block", ConfigurationPresentation.BadBlockManagement, FileTag = "FromJobBbmAlgoPlugin.dll")]
        public string SelectedBadBlockManagement { get; set; }

        /// <summary>
        /// Passed unchanged to the plugin when Run loads it.
        /// </summary>
        [Configurable("SerializedBadBlockSettings", ConfigurationAccess.UserAlgorithmSetting)]
        public string SerializedBadBlockSettings { get; set; }

        /// <summary>
        /// Block count of one die, which is also the count Run scans and maps on each of the two
        /// dies.
        /// </summary>
        public uint DeviceBlockCount => (uint)_parms.BlockCount;

        public AlgoW25M_CheckBadBlockMarker(IAlgoApi api, VeldeZo_AlgorithmSettings parameters)
        {
            _api = api;
            _parms = parameters;
            Enabled = true;
        }

        public void Run()
        {
            _api.ResetCommandInterface();

            //
            // Get plugin settings.
            // Pass them to the bbm plugin at run time.
            //
            string directory = "/media/card/viper";
            var pluginFileName = Path.Combine(directory, "FromJobBbmAlgoPlugin.dll");

            // Initialize comes before LoadPlugin, and the plugin must be loaded before
            // GetPluginInfo and RunPlugin are called further down.
            PluginManager.Initialize();
            PluginManager.LoadPlugin(pluginFileName, SerializedBadBlockSettings);
            string pluginInfo = PluginManager.GetPluginInfo();
            // The name is only the text before the first '\n', and it must match a constant
            // exactly; for example, info starting "Skip Bad Blocks\n" gives SkipBadBlocks, and any
            // name that matches neither constant falls to SkipBadBlocksMp.
            string pluginName = pluginInfo.Split('\n')[0];
            Logger.Info($"Dut:{_parms.DutId} - Bad Block plugin loaded: {pluginName}");
            _parms.Ref.BbMappingSelection = pluginName switch
            {
                SkipBlockPluginName => BadBlockMethodTypes.SkipBadBlocks,
                NoBlocksPluginName => BadBlockMethodTypes.None,
                _ => BadBlockMethodTypes.SkipBadBlocksMp,
            };


            // With None the device is not read, so BadBlockList and BadBlockList2 keep whatever
            // the settings already held when they are handed to the plugin below.
            if (_parms.Ref.BbMappingSelection != BadBlockMethodTypes.None)
            {
                Logger.Info(string.Format("Dut:{0} - Checking Bad Block Marker: BlockCnt:{1} , Offset:{2}",
                   _parms.DutId, _parms.BlockCount, _parms.Ref.BadBlockMarkerOffset));

                // One read command is built once and reused for all six scans on both dies; the
                // marker offset comes from the part reference data.
                SQspiCommandParameters readCommandParams = new SQspiCommandParameters("Check BB Marker", 0x313u, 0u, Cmd0.OneByte1BitAddr3Bytes1Bit, Cmd1.OneByte1BitAddr2Bytes1Bit, DummyBytes.Dummy1ByteWidth1Bit, DataTransferWidth.OneBit, 0x09000100u, 0xc00Fu, _parms.Ref.BadBlockMarkerOffset);
                // Opcode 0xC2 with one data byte: 0x00 selects die 1 and 0x01 selects die 2, and
                // every scan after a select goes to that die until the next select.
                SQspiCommandParameters selectDieCommand = new SQspiCommandParameters("Select Die", 0xC2u, 0x1u, Cmd0.OneByte1BitNoAddr, Cmd1.NotInUse, DummyBytes.NoDummyByte, DataTransferWidth.OneBit, 0x060C0300u, 0xc00Fu, 0u);
                spiApiResponse resp = _api.WriteCmdFifoData(selectDieCommand, 0x00u, new byte[] { 0x00 });
                if (resp.Fail) throw new ViperException(ErrorCodes.SpiDriverFailed, "Failed to Select Die 1 !!! ");

                // Each die is scanned three times in a row, and any failed scan throws at once
                // with the driver's response text.
                spiApiResponse spiResponse = _api.ReadBbMarker(readCommandParams, (uint)_parms.BlockCount, (uint)_parms.PageCount, out uint[] die1BadBlocks);
                if (spiResponse.Fail) throw new ViperException(ErrorCodes.SpiDriverFailed, string.Format("Failed to read BB Marker - {0} !!! ", spiResponse.ResponseString));
                spiResponse = _api.ReadBbMarker(readCommandParams, (uint)_parms.BlockCount, (uint)_parms.PageCount, out uint[] die1BadBlocks2);
                if (spiResponse.Fail) throw new ViperException(ErrorCodes.SpiDriverFailed, string.Format("Failed to read BB Marker - {0} !!! ", spiResponse.ResponseString));
                spiResponse = _api.ReadBbMarker(readCommandParams, (uint)_parms.BlockCount, (uint)_parms.PageCount, out uint[] die1BadBlocks3);
                if (spiResponse.Fail) throw new ViperException(ErrorCodes.SpiDriverFailed, string.Format("Failed to read BB Marker - {0} !!! ", spiResponse.ResponseString));

                // The first scan is logged before the consistency check, so the log still shows it
                // when the run then fails on a mismatch.
                Logger.Info(die1BadBlocks.Length == 0 ? string.Format("Dut:{0} - Die 1 - No Bad Blocks Detected:", _parms.DutId) : string.Format("Dut:{0} - Die 1 - {1}", _parms.DutId, _api.CreateStringFromBuffer("Bad Blocks Detected: ", die1BadBlocks)));

                // The three lists must agree in length and then element by element in order; for
                // example, [12, 40] against [12, 41] fails at index 1, and that index is the
                // position in the list, not a block number.
                if (die1BadBlocks.Length != die1BadBlocks2.Length || die1BadBlocks.Length != die1BadBlocks3.Length)
                    throw new ViperException(ErrorCodes.InternalCheckFailed, "BB Marker reads are inconsistent in length !!! ");
                for (int i = 0; i < die1BadBlocks.Length; i++)
                {
                    if (die1BadBlocks[i] != die1BadBlocks2[i] || die1BadBlocks[i] != die1BadBlocks3[i])
                        throw new ViperException(ErrorCodes.InternalCheckFailed, $"BB Marker reads are inconsistent at Block {i} !!! ");
                }

                // Switches to die 2, which goes through the same three scans and comparison as die
                // 1.
                resp = _api.WriteCmdFifoData(selectDieCommand, 0x00u, new byte[] { 0x01 });
                if (resp.Fail) throw new ViperException(ErrorCodes.SpiDriverFailed, "Failed to Select Die 2 !!! ");

                spiResponse = _api.ReadBbMarker(readCommandParams, (uint)_parms.BlockCount, (uint)_parms.PageCount, out uint[] die2BadBlocks);
                if (spiResponse.Fail) throw new ViperException(ErrorCodes.SpiDriverFailed, string.Format("Failed to read BB Marker - {0} !!! ", spiResponse.ResponseString));
                spiResponse = _api.ReadBbMarker(readCommandParams, (uint)_parms.BlockCount, (uint)_parms.PageCount, out uint[] die2BadBlocks2);
                if (spiResponse.Fail) throw new ViperException(ErrorCodes.SpiDriverFailed, string.Format("Failed to read BB Marker - {0} !!! ", spiResponse.ResponseString));
                spiResponse = _api.ReadBbMarker(readCommandParams, (uint)_parms.BlockCount, (uint)_parms.PageCount, out uint[] die2BadBlocks3);
                if (spiResponse.Fail) throw new ViperException(ErrorCodes.SpiDriverFailed, string.Format("Failed to read BB Marker - {0} !!! ", spiResponse.ResponseString));

                Logger.Info(die2BadBlocks.Length == 0 ? string.Format("Dut:{0} - Die 2 - No Bad Blocks Detected:", _parms.DutId) : string.Format("Dut:{0} - Die 2 - {1}", _parms.DutId, _api.CreateStringFromBuffer("Bad Blocks Detected: ", die2BadBlocks)));

                if (die2BadBlocks.Length != die2BadBlocks2.Length || die2BadBlocks.Length != die2BadBlocks3.Length)
                    throw new ViperException(ErrorCodes.InternalCheckFailed, "BB Marker reads are inconsistent in length !!! ");
                for (int i = 0; i < die2BadBlocks.Length; i++)
                {
                    if (die2BadBlocks[i] != die2BadBlocks2[i] || die2BadBlocks[i] != die2BadBlocks3[i])
                        throw new ViperException(ErrorCodes.InternalCheckFailed, $"BB Marker reads are inconsistent at Block {i} !!! ");
                }

                //Copy bad Block lists
                _parms.BadBlockList = new uint[die1BadBlocks.Length];
                // Both lists are written only after both dies pass every check, so a failure on
                // either die leaves the earlier lists in the settings unchanged.
                Array.Copy(die1BadBlocks, _parms.BadBlockList, die1BadBlocks.Length);
                _parms.BadBlockList2 = new uint[die2BadBlocks.Length];
                Array.Copy(die2BadBlocks, _parms.BadBlockList2, die2BadBlocks.Length);
            }

            // This runs for every method, None included; each call maps one die's list against the
            // same block count, giving BadBlockMapping for die 1 and BadBlockMapping2 for die 2.
            _parms.BadBlockMapping = PluginManager.RunPlugin((uint)_parms.BlockCount, _parms.BadBlockList);
            _parms.BadBlockMapping2 = PluginManager.RunPlugin((uint)_parms.BlockCount, _parms.BadBlockList2);
        }

        public bool Validate(Collection<DriverValidationError> errors)
        {
            // Returns false and adds no entries to errors; Test does the same.
            bool isValid = false;
            return isValid;
        }

        public virtual bool Test(Collection<DriverValidationError> errors)
        {
            return false;
        }

        /// <summary>
        /// The data and message exchange members do nothing here and return null.
        /// </summary>
        public byte[] GetData(byte[] dat) => null;

        public byte[] PutData(byte[] dat) => null;

        public string Get(string msg) => null;

        public string Put(string cmd) => null;
    }
}
