using AlgoFoundation;
using DataIO.Logger;
using DataIO.Viper.DriverInterface.Driver;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using ViperExceptions;

namespace AlgoBase.StdOperations
{
    /// <summary>
    /// Reads back mapped blocks, adds verified bytes to ProgrammedBytes and checks the range CRC.
    /// Whether a CRC mismatch fails depends on AllowedBitErrorsPerPage.
    /// </summary>
    [Serializable]
    public class FlashVerifyOperation : IConsumeDataV3
    {
        #region constants
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();
        private SpiParameters _parms;
        private AlgoSpiNandPhy.IAlgoApi _api;
        private bool initialized;
        private readonly AlgoSpiNandPhy.SQspiCommandParameters _verifyCommand;
        private readonly AlgoSpiNandPhy.SQspiCommandParameters _progVerifyCommand;
        private readonly string _regionName;
        private long _blockSize;
        #endregion

        #region Properties

        public bool Optional => true;
        public bool Enabled { get; set; }
        public string Name => "Verify";
        public bool ModifiesDevice => false;
        public long SliceSize { get => _blockSize; set => _blockSize = value; }

        #endregion


        #region constructors

        public FlashVerifyOperation(AlgoSpiNandPhy.IAlgoApi api, SpiParameters parameters,
                                    long spareSize, AlgoSpiNandPhy.SQspiCommandParameters verifyCommand, AlgoSpiNandPhy.SQspiCommandParameters progVerifyCommand, string regionName)
        {
            _parms = parameters;
            _api = api;
            _verifyCommand = verifyCommand;
            _progVerifyCommand = progVerifyCommand;
            _regionName = regionName;
            Enabled = true;
            initialized = false;
            // Same slice size as the write step, one block including spare.
            _blockSize = (parameters.PageSize + spareSize) * parameters.PageCount;
        }


        public void BeginRange(IMemoryRegion region, long startSliceIndex)
        {
            if (initialized)
            {
                throw new ViperException(ErrorCodes.ALGO_FAIL_SETUP, " VERIFY: BeginRange has already been called ");
            }

            // The CRC is set to its read mode before any slice is verified.
            initialized = true;

            // Set CRC - Set to Write, enable RIGHT Bits and Trigger to ZERO and makes 0xFFFFFFFF (out), that could be changed depending where CRC should be on .. 
            _api.SetCrcLoadValue(0x0, AlgoSpiNandPhy.DutCrcMode.CrcOnRead);
        }

        public void BeginWrite(IMultiSlice slice)
        {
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
                    // As on the other failure paths, the CRC is reset and the flag cleared, so a
                    // later BeginRange is accepted.
                    _api.SetCrcLoadValue(0x0, AlgoSpiNandPhy.DutCrcMode.DisableSocketCrcEngine);
                    initialized = false;
                    throw new ViperException(ErrorCodes.ALGO_FAIL_VERIFY, $"{_regionName} Verify: Image block {curBlk} maps to physical block 0x{physBlk:X} which is out of range with current bad block scheme. This block is marked bad in the bad-block map.");
                }
            }

            var layout = Convert.ToUInt32(_parms.Ref.NandLayout);
            AlgoSpiNandPhy.spiApiResponse resp;
            // VerifyAfterSave uses progVerifyCommand, and every other job operation uses the plain
            // read command. The first FlashOperation overload passes the same command for both.
            if (_parms.JobOperation == AlgoSpiNandPhy.JobOperation.RegisterProgAndVerify)
                resp = _api.BeginVerifyData(_progVerifyCommand, _parms.BadBlockMapping, (uint)slice.SliceOffset, (uint)slice.NumberOfSlices, (uint)_parms.PageCount, layout);
            else
                resp = _api.BeginVerifyData(_verifyCommand, _parms.BadBlockMapping, (uint)slice.SliceOffset, (uint)slice.NumberOfSlices, (uint)_parms.PageCount, layout);

            if (resp.Fail)
            {
                _api.SetCrcLoadValue(0x0, AlgoSpiNandPhy.DutCrcMode.DisableSocketCrcEngine);
                initialized = false;
                throw new ViperException(ErrorCodes.ALGO_FAIL_VERIFY, $"{_regionName} Verify: {slice.SliceOffset} - {resp.ResponseString}");
            }
        }


        public void EndWrite(IMultiSlice slice)
        {
            AlgoSpiNandPhy.spiApiResponse resp = _api.EndVerifyData(9000);
            if (resp.Fail)
            {
                // The API will populate the output with a failure description
                _parms.Failures = $"{_regionName} Verify {resp.ResponseString}";

                // Only during save and verify routine...if there are any mismatches, we are generating a CRC error and in this error message 
                // we are writing following string => VERIFY EndRange -CRC32 ERROR: ProgramFail
                // the following logic is to extract the total number of mismatched bytes found. so, we can skip it in NALV. Saving time
                var errorElements = resp.ResponseString.Split(',');
                // In each comma field containing "ERROR", any colon part containing "0x" is read
                // as hex from after its last space and last 'x'.
                for (int i = 0; i < errorElements.Length; i++)
                {
                    if (errorElements[i].IndexOf("ERROR") >= 0)
                    {
                        string[] colonParts = errorElements[i].Split(':');
                        for (int j = 0; j < colonParts.Length; j++)
                        {
                            if (colonParts[j].IndexOf("0x") >= 0)
                            {
                                var words = colonParts[j].Split(' ');
                                var hexParts = words[words.Length - 1].Split('x');
                                // A value that is not plain hex, e.g. with '_' separators, adds
                                // nothing, and the verify error below is still thrown.
                                if (uint.TryParse(hexParts[hexParts.Length - 1], System.Globalization.NumberStyles.HexNumber, null, out var errorOffset))
                                    // Adds the bytes before the reported offset. Example: slice
                                    // offset 2, a block of 0x1000 bytes and a reported 0x2A00 add
                                    // 0x2A00 - 0x2000 = 0xA00.
                                    _parms.ProgrammedBytes += errorOffset - (slice.SliceOffset * _blockSize);
                            }
                        }
                    }
                }

                // The CRC is reset and the flag cleared before throwing, so a later BeginRange is
                // accepted.
                _api.SetCrcLoadValue(0x0, AlgoSpiNandPhy.DutCrcMode.DisableSocketCrcEngine);
                initialized = false;
                throw new ViperException(ErrorCodes.ALGO_FAIL_VERIFY, $"{_regionName} Verify {resp.ResponseString}");
            }

            // A passing slice adds its full length.
            _parms.ProgrammedBytes += slice.Length;
        }

        public void EndRange(int[] rangeCrc)
        {
            if (!initialized)
            {
                throw new ViperException(ErrorCodes.ALGO_FAIL_SETUP, " VERIFY: EndRange call without BeginRange called previously ");
            }

            initialized = false;

            // Read back the CRC from DUT and compare it
            long calculatedCrc = _api.GetCrcResultRegisterValue();

            // Reset Crc
            _api.SetCrcLoadValue(0x0, AlgoSpiNandPhy.DutCrcMode.DisableSocketCrcEngine);

            if (rangeCrc.Length != 0)
            {
                // The mask turns the signed int into its unsigned 32-bit value. Example: -1
                // becomes 0xFFFFFFFF.
                long expectedCrc = rangeCrc[0] & 0xFFFFFFFF;
                if (expectedCrc != calculatedCrc)
                {
                    // Long term, may change the error message if a 16-bits threshold is passed to hardware
                    // to determine if the CRC error is a "real" error or just an error within an allowed Greedy Error Correction threshold
                    if (_parms.Ref.AllowedBitErrorsPerPage != AlgoSpiNandPhy.ErrorBits.NoErrorBit)
                    {
                        Logger.Info("DUT{0} - VERIFY: Error Detected in CRC32 Check - No Fail, within allowed Error Bits", _parms.DutId);
                    }
                    else
                    {
                        throw new ViperException(
                            ErrorCodes.ALGO_FAIL_WRITE,
                            $"DUT{_parms.DutId} - VERIFY EndRange -CRC32 ERROR: Expected CRC32 value = 0x{expectedCrc:X8}, " +
                            $"CRC32 value from chip: 0x{calculatedCrc:X8}");
                    }
                }
            }
            else
            {
                Logger.Info("DUT{0} - VERIFY EndRange: Write to Chip No Expected CRC32 value, CRC32 value from chip: 0x{1:X8}", _parms.DutId, calculatedCrc);
            }
        }

        public bool Validate(Collection<DriverValidationError> errors) { return false; }
        public virtual bool Test(Collection<DriverValidationError> errors) { return false; }

        public string Get(string msg) { return null; }
        public string Put(string cmd) { return null; }

        #endregion
    }
}
