/*
 * Programs an image block range into the device through the bad-block mapping. Calls must come in
 * the order BeginRange, then BeginWrite/EndWrite pairs, then EndRange, and the _initialized flag
 * enforces the two ends. BeginRange arms the device-side CRC on write. BeginWrite rejects image
 * blocks that map past BlockCount, then starts the transfer with the whole mapping. EndWrite waits
 * for completion and sends command 0x04. EndRange reads the CRC, turns the engine off and compares
 * the CRC with the expected value. Each failure path also turns the CRC engine off and clears the
 * flag, so a new range can start.
 */
using AlgoFoundation;
using DataIO.Logger;
using DataIO.Viper.DriverInterface.Driver;
using System;
using System.Collections.ObjectModel;
using ViperExceptions;

namespace AlgoBase.StdOperations
{
    [Serializable]
    public class FlashWriteOperation : IConsumeDataV3
    {
        #region constants
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();
        private SpiParameters _parms;
        private AlgoSpiNandPhy.IAlgoApi _api;
        /// <summary>
        /// Set by BeginRange and cleared by EndRange or any failure. It is the only guard on call
        /// order.
        /// </summary>
        private bool _initialized;
        private readonly AlgoSpiNandPhy.SQspiCommandParameters _writeCommand;
        private readonly string _regionName;
        /// <summary>
        /// Bytes per block including spare, exposed as SliceSize, so a slice index times this value
        /// is a byte offset.
        /// </summary>
        private long _blockSize;

        #endregion

        #region Interface Properties
        public string Name => "Program";
        public bool Optional => true;
        public bool Enabled { get; set; }
        public bool ModifiesDevice => true;
        public long SliceSize { get => _blockSize; set => _blockSize = value; }
        #endregion

        /// <summary>
        ///  Constructor of the Flash write class 
        /// </summary>
        /// <param name="api"> Reference to the API used  </param>
        /// <param name="parameters">  Reference to Parameters used bye the algorithm </param>
        /// <param name="spareSize">  Spare Size </param>
        public FlashWriteOperation(AlgoSpiNandPhy.IAlgoApi api, SpiParameters parameters, long spareSize, AlgoSpiNandPhy.SQspiCommandParameters writeCommand, string regionName)
        {
            _parms = parameters;
            _api = api;
            _writeCommand = writeCommand;
            _regionName = regionName; //Used to insert into error messages
            Enabled = true;
            _initialized = false;
            // Example: (2048 + 64) × 64 pages = 135168 bytes per slice.
            _blockSize = (parameters.PageSize + spareSize) * parameters.PageCount;
        }

        public void BeginRange(IMemoryRegion region, long startSliceIndex)
        {
            // A second BeginRange without EndRange throws and leaves the flag set, so the open
            // range is not disturbed.
            if (_initialized)
            {
                throw new ViperException(ErrorCodes.ALGO_FAIL_SETUP, " WRITE: BeginRange has already been called ");
            }

            _initialized = true;

            // Set CRC - Set to Write, enable RIGHT Bits and Trigger to ZERO and makes 0xFFFFFFFF (out), that could be changed depending where CRC should be on .. 
            _api.SetCrcLoadValue(0x0, AlgoSpiNandPhy.DutCrcMode.CrcOnWrite);
        }

        public void BeginWrite(IMultiSlice slice)
        {
            // The slice offset and count are image block indices, not physical ones; the mapping
            // translates them.
            var startBlk = (uint)slice.SliceOffset;
            var numBlks = (uint)slice.NumberOfSlices;

            // Validate the block range bounds
            for (var curBlk = startBlk; curBlk < startBlk + numBlks; ++curBlk)
            {
                // Get the physical block for the image block
                var physBlk = _parms.BadBlockMapping[(int)curBlk];

                // Check this block is in range
                if (physBlk >= _parms.BlockCount)
                {
                    // Example: with BlockCount 1024, a mapping entry of 0xFFFFFFFF fails here
                    // before any data is sent.
                    _api.SetCrcLoadValue(0x0, AlgoSpiNandPhy.DutCrcMode.DisableSocketCrcEngine);
                    _initialized = false;
                    throw new ViperException(ErrorCodes.ALGO_FAIL_WRITE, $"{_regionName} Program: Image block {curBlk} maps to physical block 0x{physBlk:X} which is out of range with current bad block scheme. This block is marked bad in the bad-block map.");
                }
            }

            // Begin the programming
            var layout = Convert.ToUInt32(_parms.Ref.NandLayout);
            // The whole mapping goes to the API with the start index and count, and the API picks
            // the physical blocks.
            var resp = _api.BeginWriteData(_writeCommand, _parms.BadBlockMapping, (uint)slice.SliceOffset, (uint)slice.NumberOfSlices, (uint)_parms.PageCount, layout);

            if (resp.Fail)
            {
                _api.SetCrcLoadValue(0x0, AlgoSpiNandPhy.DutCrcMode.DisableSocketCrcEngine);
                _initialized = false;
                throw new ViperException(ErrorCodes.ALGO_FAIL_WRITE, $"{_regionName} Program: {slice.SliceOffset} - {resp.ResponseString}");
            }
        }

        public void EndWrite(IMultiSlice slice)
        {
            // Completion is awaited through the same EndVerifyData call that the verify operation
            // uses; failure reports the response value in hex.
            AlgoSpiNandPhy.spiApiResponse resp = _api.EndVerifyData(9000);
            if (resp.Fail)
            {
                _api.SetCrcLoadValue(0x0, AlgoSpiNandPhy.DutCrcMode.DisableSocketCrcEngine);
                _initialized = false;
                throw new ViperException(ErrorCodes.ALGO_FAIL_WRITE, $"{_regionName} Program {resp.ResponseString} - Status:0x{resp.ResponseValue:X8}");
            }

            // The failure message names 0x04 as the write-disable command. It is sent only after
            // the transfer ends without error.
            resp = _api.SendCommand(0x04);
            if (resp.Fail)
            {
                _api.SetCrcLoadValue(0x0, AlgoSpiNandPhy.DutCrcMode.DisableSocketCrcEngine);
                _initialized = false;
                throw new ViperException(ErrorCodes.ALGO_FAIL_WRITE, "Fail to Send Write Disable Command");
            }
        }

        public void EndRange(int[] rangeCrc)
        {
            if (!_initialized)
            {
                throw new ViperException(ErrorCodes.ALGO_FAIL_SETUP, " WRITE: EndRange call without BeginRange called previously ");
            }

            // The flag is cleared before the CRC check, so a CRC mismatch thrown below still
            // allows a fresh BeginRange.
            _initialized = false;

            // Read back the CRC from DUT and compare it
            var calculatedCrc = _api.GetCrcResultRegisterValue();

            // Reset Crc
            _api.SetCrcLoadValue(0x0, AlgoSpiNandPhy.DutCrcMode.DisableSocketCrcEngine);

            // An empty array means no expected value, so the chip's CRC is only logged.
            if (rangeCrc.Length != 0)
            {
                // The mask reads the signed int as unsigned 32-bit: -1 becomes 0xFFFFFFFF before
                // it is compared with the register value.
                long expectedCrc = rangeCrc[0] & 0xFFFFFFFF;
                if (expectedCrc != calculatedCrc)
                {
                    throw new ViperException(
                        ErrorCodes.ALGO_FAIL_WRITE,
                        $"DUT{_parms.DutId} - Write EndRange -CRC32 ERROR: Expected CRC32 value = 0x{expectedCrc:X8}, " +
                        $"CRC32 value from chip: 0x{calculatedCrc:X8}");
                }
            }
            else
            {
                Logger.Info("DUT{0} - EndRange: Write to Chip No Expected CRC32 value, CRC32 value from chip: 0x{1:X8}", _parms.DutId, calculatedCrc);
            }
        }

        /// <summary>
        /// Validation and test hooks report false; Get and Put return null.
        /// </summary>
        public bool Validate(Collection<DriverValidationError> errors) { return false; }
        public virtual bool Test(Collection<DriverValidationError> errors) { return false; }

        public string Get(string msg) { return null; }
        public string Put(string cmd) { return null; }

    }
}
