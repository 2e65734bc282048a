using System;
using System.Collections.ObjectModel;
using System.Linq;
using AlgoSpiNandPhy;
using DataIO.Logger;
using DataIO.Viper.DriverInterface.Driver;
using ViperExceptions;
using AlgoFoundation;

namespace ObroRel.W25M
{
    /// <summary>
    /// Erases every block not on a die's bad-block list, one die at a time, sending up to 256 block
    /// addresses per driver call.
    /// </summary>
    [Serializable]
    public class AlgoW25M_Erase : IRun, IOperation
    {
        private IAlgoApi _api;
        private VeldeZo_AlgorithmSettings _parms;

        public bool Optional => true;

        private bool _enabled = true;
        const int ERASE_COUNT = 256;    // W25Q erase command can accommodate up to 256 blocks
        public bool Enabled
        {
            get => _enabled;
            set => _enabled = value;
        }

        public string Name => "Erase all good Blocks";
        public bool ModifiesDevice => true;
        public bool RunSerial => false;


        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();



        public AlgoW25M_Erase(IAlgoApi api, VeldeZo_AlgorithmSettings parameters)
        {
            _api = api;
            _parms = parameters;
            Enabled = true;
        }


        public void Run()
        {
            _api.ResetCommandInterface();

            Logger.Info(string.Format(" ***** Erase the good blocks - DO {0} blocks at a time ", ERASE_COUNT));
            //
            //  ERASE_BLOCK_W25Q = 0xD8,
            // 8 bit command
            // 24 bit (3byte) row address
            // For W25N, it is 16 bit command and 24 bit dummy
            // No Data toggle
            SQspiCommandParameters eraseCommand = new SQspiCommandParameters("Erase Blocks", 0xD8u, 0x13u, Cmd0.OneByte1BitAddr3Bytes1Bit, Cmd1.NotInUse, DummyBytes.NoDummyByte, DataTransferWidth.OneBit, 0x08000100u, 0xc00Fu, 0u);
            // Die Select Command, opcode 0xC2
            // data byte 0x00 selects Die 1, 0x01 selects Die 2, No DataToggle
            SQspiCommandParameters selectDieCommand = new SQspiCommandParameters("Select Die", 0xC2u, 0x1u, Cmd0.OneByte1BitNoAddr, Cmd1.NotInUse, DummyBytes.NoDummyByte, DataTransferWidth.OneBit, 0x060C0300u, 0xc00Fu, 0u);
            // Die Select Command, data byte 0x00 for Die 1
            // No Data toggle
            spiApiResponse resp = _api.WriteCmdFifoData(selectDieCommand, 0x00u, new byte[] { 0x00 });
            if (resp.Fail) throw new ViperException(ErrorCodes.SpiWriteFailed, "Failed to Select Die 1 !!! ");
            // set feature Command for WEL
            // 8 bit command
            // 8 bit addr, 8 bit data, No data Toggle
            spiApiResponse unprotectResponse = _api.SetFeature(0xA0u, 0);
            // Register 0xA0 is written to zero for each die after selecting it, because the dies
            // keep separate protection state.
            if (unprotectResponse.Fail) throw new ViperException(ErrorCodes.SpiWriteFailed, "Failed to remove write protection !!! ");
            // The last batch stops at BlockCount: with 1000 blocks the fourth batch covers blocks
            // 768 to 999.
            uint blockid = 0;       // block counter that follows what API is programming to the device
            while (blockid < _parms.BlockCount)
            {
                // A new array is made for each batch; only its first i slots, the good blocks,
                // are sent.
                var eraseArray = new uint[ERASE_COUNT];

                uint baseAddr = blockid;
                uint i = 0;

                while (blockid < (baseAddr + ERASE_COUNT) && blockid < _parms.BlockCount)
                {
                    // Die 1 is checked against BadBlockList and die 2 against BadBlockList2. A
                    // null list throws here, so bad-block mapping has to run first.
                    if (_parms.BadBlockList.Contains(blockid))
                    {
                    }
                    else
                        eraseArray[i++] = (uint)(blockid * _parms.PageCount);

                    ++blockid;
                }
                // SPI API address to the DO W25Q device  - physical address - incremented by 64 - by 64 pages
                if (i == 0) continue;   // a batch of bad blocks only
                spiApiResponse eraseResponse = _api.EraseBlocks(eraseCommand, eraseArray.Take((int)i).ToArray(), 64u);
                // A failed batch stops the erase, so no later step programs unerased blocks.
                if (eraseResponse.Fail)
                {
                    Logger.Error(string.Format(" Failed to erase Block {0:X4}", baseAddr));
                    throw new ViperException(ErrorCodes.Erase, string.Format("Failed to erase Block {0:X4} - {1}", baseAddr, eraseResponse.ResponseString));
                }
                else
                {
                    Logger.Info(string.Format("Die 1: Successfully erased Block {0:X4}", baseAddr));
                }
            }

            // Die 2
            // Die Select Command, data byte 0x01 for Die 2
            // No Data toggle
            resp = _api.WriteCmdFifoData(selectDieCommand, 0x00u, new byte[] { 0x01 });
            if (resp.Fail) throw new ViperException(ErrorCodes.SpiWriteFailed, "Failed to Select Die 2 !!! ");
            // set feature Command for WEL
            // 8 bit command, 8 bit addr, 8 bit data, No data Toggle
            unprotectResponse = _api.SetFeature(0xA0u, 0);
            if (unprotectResponse.Fail) throw new ViperException(ErrorCodes.SpiWriteFailed, "Failed to remove write protection !!! ");
            // second pass tp erase block in Die 2

            blockid = 0;
            while (blockid < _parms.BlockCount)
            {
                var eraseArray = new uint[ERASE_COUNT];

                uint baseAddr = blockid;
                uint i = 0;

                while (blockid < (baseAddr + ERASE_COUNT) && blockid < _parms.BlockCount)
                {
                    if (_parms.BadBlockList2.Contains(blockid))
                    {
                    }
                    else
                        eraseArray[i++] = (uint)(blockid * _parms.PageCount);

                    ++blockid;
                }

                // SPI API address to the DO W25Q device  - physical address - incremented by 64 - by 64 pages

                if (i == 0) continue;   // a batch of bad blocks only
                spiApiResponse eraseResponse = _api.EraseBlocks(eraseCommand, eraseArray.Take((int)i).ToArray(), 64u);
                if (eraseResponse.Fail)
                {
                    Logger.Error(string.Format(" Failed to erase Block {0:X4}", baseAddr));
                    throw new ViperException(ErrorCodes.Erase, string.Format("Failed to erase Block {0:X4} - {1}", baseAddr, eraseResponse.ResponseString));
                }
                else
                {
                    Logger.Info(string.Format("Die 2: Successfully erased Block {0:X4}", baseAddr));
                }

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

        public byte[] GetData(byte[] dat) => null;

        public byte[] PutData(byte[] dat) => null;

        public string Get(string msg) => null;

        public string Put(string cmd) => null;
    }
}
