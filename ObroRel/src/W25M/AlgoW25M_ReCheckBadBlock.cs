/*
 * Checks the bad-block markers of a two-die SPI NAND part through the algorithm API, one die at a
 * time. For each die, Run sends a die-select command, reads the marker table three times with one
 * shared command, and requires all three results to match each other and that die's expected list
 * from the settings. Any failed transfer or mismatch throws a ViperException, so the method
 * returns normally only when both dies pass or when bad-block mapping is switched off.
 */
using System.Collections.ObjectModel;
using AlgoBase;
using AlgoSpiNand;
using static AlgoSpiNand.BaseAlgo;
using AlgoSpiNandPhy;
using DataIO.Viper.DriverInterface.Driver;
using DataIO.Viper.DriverBase;
using System;
using DataIO.Logger;
using ViperExceptions;
using AlgoPluginManager;
using AlgoFoundation;
using DataIO.Viper.DriverInterface;

//=================================================================================
// Bad Block Marker re-check operation class
//
// This custom operation reads the bad block markers of both dies three times and
// verifies that they are consistent and match the expected bad block lists.

namespace ObroRel.W25M
{
    [Serializable]
    public class AlgoW25M_ReCheckBadBlock : IRun
    {
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();
        private bool _enabled = true;
        /// <summary>
        /// Carries every command and marker read that Run issues; it is set once in the
        /// constructor.
        /// </summary>
        IAlgoApi _api;
        /// <summary>
        /// Supplies the die id for log lines, the block and page counts, the marker offset, and the
        /// expected bad-block lists for both dies.
        /// </summary>
        VeldeZo_AlgorithmSettings _parms;
        public bool Optional => false;
        public bool Enabled { get => _enabled; set => _enabled = value; }
        public string Name => "Check Bad Block Marker";
        public bool ModifiesDevice => false;
        public bool RunSerial => false;

        public AlgoW25M_ReCheckBadBlock(IAlgoApi api, VeldeZo_AlgorithmSettings parameters)
        {
            _api = api;
            _parms = parameters;
            Enabled = true;
        }

        /// <summary>
        /// The order is fixed: reset, select die 1, three reads and checks, then select die 2,
        /// three reads and checks. The first failure ends the run, so die 2 is never read if die 1
        /// fails.
        /// </summary>
        public void Run()
        {
            // The check is skipped when no bad-block mapping is selected.
            if (_parms.Ref.BbMappingSelection == BadBlockMethodTypes.None)
                return;
            _api.ResetCommandInterface();

            // Select Die 1
            var dieselect =
                   new SQspiCommandParameters("Select Die", 0xc2, 1, Cmd0.OneByte1BitNoAddr, Cmd1.NotInUse, DummyBytes.NoDummyByte, DataTransferWidth.OneBit, 0x060C0300, 0xC00F, 0);
            // A single zero data byte picks die 1. The same command object is sent again later
            // with 0x01 to pick die 2.
            var s = _api.WriteCmdFifoData(dieselect, 0, new byte[1]);
            if (s.Fail) throw new ViperException(ErrorCodes.SpiAlgorithmReadError, "Failed to Select Die 1 !!! ");

            Logger.Info($"Dut:{_parms.DutId} - Re-Checking Bad Block Marker... Offset:{_parms.Ref.BadBlockMarkerOffset}");

            // Bad block check  - MUST READ ALL FOR EACH READ NOW... 
            var command = new SQspiCommandParameters("Check BB Marker", 0x313, 8, Cmd0.OneByte1BitAddr3Bytes1Bit, Cmd1.OneByte1BitAddr2Bytes1Bit, DummyBytes.Dummy1ByteWidth1Bit, DataTransferWidth.OneBit, 0x09000100, 0xC00F, _parms.Ref.BadBlockMarkerOffset);
            uint[] blocks;
            // Fills blocks with the marker result that is logged as the detected bad blocks. The
            // int counts are cast to uint, so a negative setting wraps to a very large count
            // instead of failing here.
            s = _api.ReadBbMarker(command, (uint)_parms.BlockCount, (uint)_parms.PageCount, out blocks);
            if (s.Fail) throw new ViperException(ErrorCodes.SpiAlgorithmReadError, $"Failed to read BB Marker - {s.ResponseString} !!! ");

            uint[] blocks2;

            // Repeated reads with the same command let an unstable marker show up as a difference
            // between the three arrays.
            s = _api.ReadBbMarker(command, (uint)_parms.BlockCount, (uint)_parms.PageCount, out blocks2);
            if (s.Fail) throw new ViperException(ErrorCodes.SpiAlgorithmReadError, "Failed to read BB Marker !!! ");

            uint[] blocks3;

            s = _api.ReadBbMarker(command, (uint)_parms.BlockCount, (uint)_parms.PageCount, out blocks3);
            if (s.Fail) throw new ViperException(ErrorCodes.SpiAlgorithmReadError, "Failed to read BB Marker !!! ");

            // Only the first read is logged; an empty array logs the "No Bad Blocks" text instead
            // of a list.
            Logger.Info(blocks.Length == 0 ? $"Dut:{_parms.DutId} - No Bad Blocks Detected:" : $"Dut:{_parms.DutId} - {_api.CreateStringFromBuffer("Bad Blocks Detected: ", blocks)}");
            // The lengths are checked before the element loops so that indexing blocks2 and
            // blocks3 with the length of blocks cannot run past their ends.
            if (blocks.Length != blocks2.Length || blocks.Length != blocks3.Length)
                throw new ViperException(ErrorCodes.SpiAlgorithmVerifyError, "BB Marker reads are inconsistent in length !!! ");

            // The read must have exactly as many entries as the expected die-1 list in the
            // settings.
            if (blocks.Length != _parms.BadBlockList.Length)
                throw new ViperException(ErrorCodes.SpiAlgorithmVerifyError, "BB Marker reads before and after are inconsistent in length !!! ");

            for (int i = 0; i < blocks.Length; i++)
            {
                // For example, blocks {12, 40} and blocks2 {12, 41} pass at i = 0 and throw at i =
                // 1.
                if (blocks[i] != blocks2[i] || blocks[i] != blocks3[i])
                    throw new ViperException(ErrorCodes.SpiAlgorithmVerifyError, $"BB Marker reads are inconsistent at Block {i} !!! ");
            }

            for (int i = 0; i < blocks.Length; i++)
            {
                // The comparison goes index by index, so a result holding the same blocks in a
                // different order still fails.
                if (blocks[i] != _parms.BadBlockList[i])
                    throw new ViperException(ErrorCodes.SpiAlgorithmVerifyError, $"BB Marker reads before and after are inconsistent at Block {i} !!! ");
            }

            // Check Die 2
            s = _api.WriteCmdFifoData(dieselect, 0, new byte[] { 0x01 });
            if (s.Fail) throw new ViperException(ErrorCodes.SpiAlgorithmReadError, "Failed to Select Die 2 !!! ");
            s = _api.ReadBbMarker(command, (uint)_parms.BlockCount, (uint)_parms.PageCount, out blocks);
            if (s.Fail) throw new ViperException(ErrorCodes.SpiAlgorithmReadError, $"Failed to read BB Marker - {s.ResponseString} !!! ");

            s = _api.ReadBbMarker(command, (uint)_parms.BlockCount, (uint)_parms.PageCount, out blocks2);
            if (s.Fail) throw new ViperException(ErrorCodes.SpiAlgorithmReadError, "Failed to read BB Marker !!! ");

            s = _api.ReadBbMarker(command, (uint)_parms.BlockCount, (uint)_parms.PageCount, out blocks3);
            if (s.Fail) throw new ViperException(ErrorCodes.SpiAlgorithmReadError, "Failed to read BB Marker !!! ");

            Logger.Info(blocks.Length == 0 ? $"Dut:{_parms.DutId} - Die 2 - No Bad Blocks Detected:" : $"Dut:{_parms.DutId} - Die 2 - {_api.CreateStringFromBuffer("Bad Blocks Detected: ", blocks)}");
            if (blocks.Length != blocks2.Length || blocks.Length != blocks3.Length)
                throw new ViperException(ErrorCodes.SpiAlgorithmVerifyError, "Die 2: BB Marker reads are inconsistent in length !!! ");

            // Die 2 is checked against BadBlockList2, its own expected list, using the same
            // length-first then element-wise rules as die 1.
            if (blocks.Length != _parms.BadBlockList2.Length)
                throw new ViperException(ErrorCodes.SpiAlgorithmVerifyError, "Die 2: BB Marker reads before and after are inconsistent in length !!! ");

            for (int i = 0; i < blocks.Length; i++)
            {
                if (blocks[i] != blocks2[i] || blocks[i] != blocks3[i])
                    throw new ViperException(ErrorCodes.SpiAlgorithmVerifyError, $"Die 2: BB Marker reads are inconsistent at Block {i} !!! ");
            }

            for (int i = 0; i < blocks.Length; i++)
            {
                if (blocks[i] != _parms.BadBlockList2[i])
                    throw new ViperException(ErrorCodes.SpiAlgorithmVerifyError, $"Die 2: BB Marker reads before and after are inconsistent at Block {i} !!! ");
            }
        }

        public bool Validate(Collection<DriverValidationError> errors)
        {
            return false;
        }

        public virtual bool Test(Collection<DriverValidationError> errors)
        {
            return false;
        }
        public byte[] GetData(byte[] dat) { return null; }
        public byte[] PutData(byte[] dat) { return null; }
        public string Get(string msg) { return null; }
        public string Put(string cmd) { return null; }

    }
}
