/*
 * Verifies die 2 of the flash against the image using the socket's CRC engine on chip reads.
 * BeginRange loads 0 into the CRC in read mode and selects die 2. BeginWrite checks the block
 * mapping for each image block in the slice and starts a hardware verify. EndWrite waits for it
 * and adds to ProgrammedBytes, and EndRange(int[]) compares the chip CRC with the expected one.
 * The initialized flag requires BeginRange before EndRange, and the device-error paths clear it
 * and disable the CRC engine before throwing, so a new range can begin.
 */
using System;
using System.Collections.ObjectModel;
using AlgoSpiNandPhy;
using DataIO.Logger;
using DataIO.Viper.DriverInterface.Driver;
using ViperExceptions;
using AlgoFoundation;

namespace ObroRel.W25M
{
    [Serializable]
    public class FlashVerifyOperationDie2 : IConsumeDataV3
    {
        private VeldeZo_AlgorithmSettings _parms;
        private IAlgoApi _api;
        /// <summary>
        /// Set by BeginRange and cleared by EndRange or by a device failure; a second BeginRange
        /// without EndRange throws.
        /// </summary>
        private bool initialized = false;
        private readonly SQspiCommandParameters _verifyCommand;
        private readonly String _regionName;
        private long _blockSize;

        public bool Optional => true;

        public bool Enabled { get; set; }

        public string Name => "Verify";

        public bool ModifiesDevice => false;

        /// <summary>
        /// Bytes per block including spare; EndWrite also uses it to turn a slice offset into a
        /// byte offset.
        /// </summary>
        public long SliceSize { get { return _blockSize; }  set { _blockSize = value; } }

        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        public FlashVerifyOperationDie2(IAlgoApi api, VeldeZo_AlgorithmSettings parameters, long spareSize, SQspiCommandParameters verifyCommand, String regionName)
        {      
            _parms = parameters;
            _api = api;
            _verifyCommand = verifyCommand;
            _regionName = regionName;
            Enabled = true;
            initialized = false;
            // Example: PageSize 2048, spare 64 and PageCount 64 give (2048 + 64) * 64 = 135168
            // bytes per slice.
            _blockSize = (parameters.PageSize + spareSize) * parameters.PageCount;
        }

        public void BeginRange(IMemoryRegion region, long startSliceIndex)
        {
            if (initialized)
            {
                throw new ViperException(ErrorCodes.DriverBeginRangeException, " VERIFY: BeginRange has already been called ");
            }

            initialized = true;           

            // Done before the die select, so the chip reads of the following verify feed the value
            // that EndRange fetches.
            _api.SetCrcLoadValue(0, DutCrcMode.CrcOnRead);

            // Sends the die-select command with data byte 0x01 to address die 2; die 1 is selected
            // the same way with 0x00. A failed select throws.
            SQspiCommandParameters selectDie2Command = new SQspiCommandParameters("Select Die 2", 0xC2, 0x01, Cmd0.OneByte1BitNoAddr, Cmd1.NotInUse, DummyBytes.NoDummyByte, DataTransferWidth.OneBit, 0x06120000, 0xC00F, 0);
            spiApiResponse resp = _api.WriteCmdFifoData(selectDie2Command, 0, new byte[] {
                0x01,
            });  
            if (resp.Fail)
            {
                _api.SetCrcLoadValue(0, DutCrcMode.DisableSocketCrcEngine);
                // Clearing the flag lets a later BeginRange run again after this failure.
                initialized = false;
                throw new ViperException(ErrorCodes.W25M_Verify_Failed, "Failed to Select Die 2 !!! ");
            }

        }

        public void BeginWrite(IMultiSlice slice)
        {

            // Map Parameters from logical block1 to the real q-spi block     
            uint slice_offset = (uint)slice.SliceOffset;
            uint numslice = (uint)slice.NumberOfSlices;
            // Every image block in the slice range is checked before any chip access; a mapped
            // value of BlockCount or more aborts the verify.
            for (uint i = slice_offset; i < slice_offset + numslice; ++i)
            {
                uint block = _parms.BadBlockMapping2[(int)i];
                if (block >= _parms.BlockCount)
                {
                    _api.SetCrcLoadValue(0, DutCrcMode.DisableSocketCrcEngine);
                    initialized = false;
                    throw new ViperException(ErrorCodes.W25M_Verify_Failed, string.Format("{0} Verify: Mapped Block is out of range at Image block {1}", _regionName, i));
                }
            }

            // The layout enum is handed to the driver as its numeric value.
            uint nandLayout = Convert.ToUInt32(_parms.Ref.NandLayout);

            // The whole mapping table goes to the driver with the slice offset and count, so the
            // driver does the block translation; PageCount gives pages per block.
            spiApiResponse apiResponse = _api.BeginVerifyData(_verifyCommand, _parms.BadBlockMapping2, (uint)slice.SliceOffset, (uint)slice.NumberOfSlices, (uint)_parms.PageCount, nandLayout);

            if (apiResponse.Fail)
            {
                _api.SetCrcLoadValue(0, DutCrcMode.DisableSocketCrcEngine);
                initialized = false;
                throw new ViperException(ErrorCodes.W25M_Verify_Failed, string.Format("{0} Verify: {1} - {2}", _regionName, slice.SliceOffset, apiResponse.ResponseString));
            }
        }

        public void EndWrite(IMultiSlice slice)
        {
            // Waits, with 9000 as timeout, for the verify begun in BeginWrite.
            spiApiResponse apiResponse = _api.EndVerifyData(timeout: 9000);

            if (apiResponse.Fail)
            {
                _parms.Failures = String.Format("{0} Verify {1}", _regionName, apiResponse.ResponseString);
                // Comma-separated entries holding ERROR are split on colons; a part with 0x is
                // split on spaces and its last word on 'x' to get hex digits. Example: "ERROR:
                // addr 0x21010" yields 21010, which is 135184; with SliceOffset 1 and block size
                // 135168 this adds 16 bytes.
                string[] failResp = apiResponse.ResponseString.Split(',');
                for (int i = 0; i < failResp.Length; ++i)
                {
                    if (failResp[i].IndexOf("ERROR") >= 0)
                    {
                        string[] locArr = failResp[i].Split(':');
                        for (int j = 0; j < locArr.Length; ++j)
                        {
                            if (locArr[j].IndexOf("0x") >= 0)
                            {
                                string[] byteLocArr = locArr[j].Split(' ');
                                string[] byteLoc = byteLocArr[byteLocArr.Length - 1].Split('x');

                                // A value that is not plain hex, e.g. with '_' separators, adds
                                // nothing.
                                if (UInt32.TryParse(byteLoc[byteLoc.Length - 1], System.Globalization.NumberStyles.HexNumber, null, out uint offset))
                                    // Bytes before the offset, counted from the slice start.
                                    _parms.ProgrammedBytes += offset - slice.SliceOffset * _blockSize;
                            }
                        }
                    }
                }

                _api.SetCrcLoadValue(0, DutCrcMode.DisableSocketCrcEngine);
                initialized = false;
                throw new ViperException(ErrorCodes.W25M_Verify_Failed, string.Format("{0} Verify {1}", _regionName, apiResponse.ResponseString));
            }
            // On success the whole slice counts as programmed.
            _parms.ProgrammedBytes += slice.Length;
        }
        

        public void EndRange()
        {
            // Only the CRC overload below is supported.
            throw new NotSupportedException();
        }

        public void EndRange(int[] rangeCrc)
        {
            if (!initialized)
            {
                throw new ViperException(ErrorCodes.DriverBeginRangeException, " VERIFY: EndRange call without BeginRange called previously ");
            }
            // Cleared before comparing, so a CRC mismatch throw still leaves the operation ready
            // for a new range.
            initialized = false;

            long crcValue = _api.GetCrcResultRegisterValue();
            _api.SetCrcLoadValue(0, DutCrcMode.DisableSocketCrcEngine);
            // If driver does not contain any CRC then just pass the verifying
            if (rangeCrc.Length != 0)
            {
                long usr_crc_val = rangeCrc[0];
                // The expected CRC arrives as a signed int; masking gives its unsigned 32-bit
                // value to match the register, e.g. -1 becomes 0xFFFFFFFF.
                usr_crc_val = usr_crc_val & 0xFFFFFFFF;
                if (usr_crc_val != crcValue)
                {
                    // When bit errors per page are allowed, a mismatch is only logged instead of
                    // failing.
                    if (!(_parms.Ref.AllowedBitErrorsPerPage == ErrorBits.NoErrorBit))
                    {
                        Logger.Info("DUT{0} - VERIFY: Error Detected in CRC32 Check - No Fail, within allowed Error Bits", _parms.DutId);
                    }
                    else
                        throw new ViperException(ErrorCodes.DriverEndPageException, String.Format("DUT{0} - VERIFY EndRange -CRC32 ERROR: Expected CRC32 value = 0x{1:X8}, CRC32 value from chip: 0x{2:X8}", _parms.DutId, usr_crc_val, crcValue));
                }
            }
            else
            {
                Logger.Info("DUT{0} - VERIFY EndRange: Write to Chip No Expected CRC32 value, CRC32 value from chip: 0x{1:X8}", _parms.DutId, crcValue);
            }
        }

        /// <summary>
        /// Validate, Test, Get and Put do nothing here and return false or null.
        /// </summary>
        public bool Validate(Collection<DriverValidationError> errors)
        {
            return false;
        }

        public virtual bool Test(Collection<DriverValidationError> errors)
        {
            return false;
        }
        public string Get(string msg)
        {
            return null;
        }

        public string Put(string cmd)
        {
            return null;
        }
    }
}
