using System;
using System.Collections.Generic;
using ViperExceptions;
using System.Collections.ObjectModel;
using DataIO.Viper.DriverInterface.Driver;
using DataIO.Viper.DriverBase.Driver;
using DataIO.Logger;
using AlgoSpiNandPhy;
using AlgoFoundation;
using AlgoBase;
using System.Globalization;

namespace ObroRel.W25M
{
    /// <summary>
    /// The VeldeZo flash die 1 write operation
    /// </summary>
    [Serializable]
    public class FlashWriteOperationDie1 : IConsumeDataV3
    {
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();
        private readonly SpiParameters _parms;
        private readonly IAlgoApi _api;
        private bool _initialized;
        private readonly SQspiCommandParameters _writeCommand;
        private readonly string _regionName;

        /// <summary>
        /// Gets the name of the operation
        /// </summary>
        /// <value>The operation name</value>
        public string Name
        {
            get { return "Program"; }
        }

        /// <summary>
        /// Gets a value indicating whether this <see cref="FlashWriteOperationDie1"/> is optional.
        /// </summary>
        public bool Optional
        {
            get { return true; }
        }

        /// <summary>
        /// Gets or sets a value indicating whether this <see cref="FlashWriteOperationDie1"/> is enabled.
        /// </summary>
        public bool Enabled
        {
            get;
            set;
        }

        /// <summary>
        /// Gets a value indicating whether the operation modifies the memory on the device
        /// </summary>
        /// <value>Is true if the device is modified by the operation</value>
        public bool ModifiesDevice
        {
            get { return true; }
        }

        /// <summary>
        /// Gets or sets the size of the slice.
        /// </summary>
        /// <value>The size of the slice.</value>
        public long SliceSize
        {
            get
            {
                return _blockSize;
            }
            set
            {
                _blockSize = value;
            }
        }

        private long _blockSize = 0;

        /// <summary>
        /// Creates a NAND memory device write operation
        /// </summary>
        /// <param name="api">The driver API (SPI API)</param>
        /// <param name="parameters">The spi parameters (for this device)</param>
        /// <param name="spareSize">the spare size</param>
        /// <param name="writeCommand">The write command</param>
        /// <param name="regionName">The region name</param>
        public FlashWriteOperationDie1(IAlgoApi api, SpiParameters parameters, long spareSize, SQspiCommandParameters writeCommand, string regionName)
        {
            _parms = parameters;
            _api = api;
            _writeCommand = writeCommand;
            _regionName = regionName;
            Enabled = true;
            _initialized = false;
            // One slice equals one NAND block with spare bytes. For example, (2048 + 64) * 64 =
            // 135168 bytes.
            _blockSize = (parameters.PageSize + spareSize) * parameters.PageCount;
        }

        public void BeginRange(IMemoryRegion region, long startSliceIndex)
        {
            // Only one range may be open at a time. EndRange, or a failure path that clears the
            // flag, must run before the next BeginRange.
            if (_initialized)
            {
                throw new ViperException(ErrorCodes.FlashWrite, " WRITE: BeginRange has already been called ");
            }

            _initialized = true;
            // The CRC accumulator starts from 0 in Write mode before any slice is sent. EndRange
            // later compares its result with the expected range CRC.
            _api.SetCrcLoadValue(0, DutCrcMode.CrcOnWrite);

            // The die select goes out through the command FIFO before any slice is transferred.
            // All slices in the range then go to die 1 (data byte 0x00). A failed select ends
            // the range.
            SQspiCommandParameters selectDie1Command = new("Select Die 1", 0xC2, 1, Cmd0.OneByte1BitNoAddr, Cmd1.NotInUse, DummyBytes.NoDummyByte,
            DataTransferWidth.OneBit, 0x060C0300, 0xC00F, 0x0);
            spiApiResponse resResponse = _api.WriteCmdFifoData(selectDie1Command, 0, new byte[1] { 0x00 });
            if (resResponse.Fail)
            {
                _api.SetCrcLoadValue(0, DutCrcMode.DisableSocketCrcEngine);
                _initialized = false;
                throw new ViperException(ErrorCodes.FlashWriteFailure, "Failed to Select Die 1 !!! ");
            }
        }

        public void BeginWrite(IMultiSlice slice)
        {

            uint offset = (uint)slice.SliceOffset;
            uint userBlockCount = (uint)slice.NumberOfSlices;

            // Every image block in the slice must map to a physical block below BlockCount before
            // anything is sent to the chip. The map index is the image block number, offset
            // through offset + count - 1.
            for (uint i = offset; i < offset + userBlockCount; i++)
            {
                uint mappedBlockIndex = _parms.BadBlockMapping[(int)i];

                // On an out-of-range block, the CRC mode is reset to Ignore and the range flag is
                // cleared. BeginRange can then start again after the exception.
                if (mappedBlockIndex >= _parms.BlockCount)
                {
                    _api.SetCrcLoadValue(0, DutCrcMode.DisableSocketCrcEngine);
                    _initialized = false;
                    throw new ViperException(ErrorCodes.FlashVerify, $"{_regionName} Verify: Mapped Block is out of range at Image block {i}");
                }
            }

            uint nandLayout = Convert.ToUInt32(_parms.Ref.NandLayout);
            // The driver receives the whole bad-block map together with the slice offset and
            // count, and resolves physical blocks itself.
            spiApiResponse resResponse = _api.BeginWriteData(_writeCommand, _parms.BadBlockMapping, (uint)slice.SliceOffset, (uint)slice.NumberOfSlices, (uint)_parms.PageCount, nandLayout);
            // On a driver failure the CRC mode is reset and the range flag is cleared, so the
            // range can be restarted.
            if (resResponse.Fail)
            {
                _api.SetCrcLoadValue(0x00, DutCrcMode.DisableSocketCrcEngine);
                _initialized = false;
                throw new ViperException(ErrorCodes.FlashWriteFailure, $"{_regionName} Program: {slice.SliceOffset} - {resResponse.ResponseString}");
            }
        }

        /// <summary>
        /// Defines actions that should happen after the driver executes a write on a slice
        /// </summary>
        /// <param name="slice">The slice</param>
        public void EndWrite(IMultiSlice slice)
        {

            // EndWrite waits for the transfer started in BeginWrite, using the value 9000. A
            // failure resets CRC mode and the range flag.
            spiApiResponse resResponse = _api.EndVerifyData(9000);

            if (resResponse.Fail)
            {
                _api.SetCrcLoadValue(0x00, DutCrcMode.DisableSocketCrcEngine);
                _initialized = false;

                throw new ViperException(ErrorCodes.FlashWriteFailure, $"{_regionName} Program {resResponse.ResponseString} - Status:0x{resResponse.ResponseValue:X8}");
            }

            // Command 0x04 is sent after each successful slice. Its failure throws with the
            // message "Write Disable" and, like the failures above, ends the range.
            resResponse = _api.SendCommand(0x04);
            if (resResponse.Fail)
            {
                _api.SetCrcLoadValue(0x00, DutCrcMode.DisableSocketCrcEngine);
                _initialized = false;
                throw new ViperException(ErrorCodes.FlashWriteFailure, "Fail to Send Write Disable Command");
            }
        }

        /// <summary>
        /// Called to clean up resource and do any necessary completion work.
        /// </summary>
        public void EndRange()
        {
        }

        /// <summary>
        /// Called to clean up resource and do any necessary completion work, also passing the crc values 
        /// generated by write operations on each die in a W35V chip
        /// </summary>
        /// <param name="rangeCrc">The range crc.</param>
        /// <exception cref="ViperException"></exception>
        public void EndRange(int[] rangeCrc)
        {
            // EndRange without a matching BeginRange throws before the CRC register is read.
            if (!_initialized)
            {
                throw new ViperException(ErrorCodes.FlashWrite, " WRITE: EndRange call without BeginRange called previously ");
            }
            // The flag is cleared before any CRC check. A mismatch still leaves the operation
            // ready for a new BeginRange.
            _initialized = false;

            // The CRC result must be read before the CRC mode is reset to Ignore below.
            long chipCrc = _api.GetCrcResultRegisterValue();
                        
            _api.SetCrcLoadValue(0, DutCrcMode.DisableSocketCrcEngine);

            // An empty CRC array means there is no expected value. The chip CRC is only logged,
            // and the range succeeds.
            if (rangeCrc.Length > 0)
            {
                // CRC from passed
                long expectedCrc = rangeCrc[0];
                // The mask keeps the low 32 bits. A negative int such as -1 widens to long -1, and
                // masking turns it into 0xFFFFFFFF (4294967295), so it compares equal to the
                // chip's unsigned CRC register value.
                expectedCrc &= 0xFFFFFFFF;
            
                if (expectedCrc != chipCrc)
                {
                    throw new ViperException(ErrorCodes.FlashWriteFailure, $"DUT{_parms.DutId} - Write EndRange -CRC32 ERROR: Expected CRC32 value = 0x{expectedCrc:X8}, CRC32 value from chip: 0x{chipCrc:X8}");
                }
            }
            else
            {
                Logger.Info($"DUT{_parms.DutId} - EndRange: Write to Chip No Expected CRC32 value, CRC32 value from chip: 0x{chipCrc:X8}");
            }
        }

        /// <summary>
        /// Validates whether the operation can work on the memory device
        /// </summary>
        /// <param name="errors">Error collection, operation adds its validation errors to the collection of errors</param>
        /// <returns>True if the operation validation passes, false otherwise</returns>
        public bool Validate(Collection<DriverValidationError> errors)
        {
            // Validation always reports failure and adds no errors.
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

    /// <summary>
    /// The VeldeZo flash die 1 verify operation
    /// </summary>
    [Serializable]
    public class FlashVerifyOperationDie1 : IConsumeDataV3
    {
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();
        private readonly SpiParameters _parms;
        private readonly IAlgoApi _api;
        private bool initialized;
        private readonly SQspiCommandParameters _verifyCommand;
        private readonly string _regionName;

        /// <summary>
        /// Gets a value indicating whether this <see cref="FlashVerifyOperationDie1" /> is optional.
        /// </summary>
        public bool Optional
        {
            get { return true; }
        }

        /// <summary>
        /// Gets or sets a value indicating whether this <see cref="FlashVerifyOperationDie1" /> is enabled.
        /// </summary>
        public bool Enabled
        {
            get;
            set;
        }

        /// <summary>
        /// Gets the name of the operation
        /// </summary>
        /// <value>The operation name</value>
        public string Name
        {
            get { return "Verify"; }
        }

        /// <summary>
        /// Gets a value indicating whether the operation modifies the memory on the device
        /// </summary>
        /// <value>Is true if the device is modified by the operation</value>
        public bool ModifiesDevice
        {
            get { return false; }
        }

        /// <summary>
        /// Gets or sets the size of the slice.
        /// </summary>
        /// <value>The size of the slice.</value>
        public long SliceSize
        {
            get
            {
                return _blockSize;
            }
            set
            {
                _blockSize = value;
            }
        }
        private long _blockSize = 0;

        /// <summary>
        /// Creates a NAND memory device verify operation
        /// </summary>
        /// <param name="api">The driver API (SPI API)</param>
        /// <param name="parameters">The spi parameters (for this device)</param>
        /// <param name="spareSize">the spare size</param>
        /// <param name="verifyCommand">The verify command</param>
        /// <param name="regionName"></param>
        public FlashVerifyOperationDie1(IAlgoApi api, SpiParameters parameters, long spareSize, SQspiCommandParameters verifyCommand, string regionName)
        {
            _parms = parameters;
            _api = api;
            _verifyCommand = verifyCommand;
            _regionName = regionName;
            Enabled = true;
            initialized = false;
            _blockSize = (parameters.PageSize + spareSize) * parameters.PageCount;
        }

        /// <summary>
        /// Called to setup resources and initialize before start executing slices
        /// </summary>
        public void BeginRange(IMemoryRegion region, long startSliceIndex)
        {
            if (initialized == true)
            {
                throw new ViperException(ErrorCodes.FlashWrite, " VERIFY: BeginRange has already been called ");
            }
            initialized = true;
            // The CRC accumulator starts from 0 in Read mode, so read-back data builds the CRC
            // that EndRange checks.
            _api.SetCrcLoadValue(0, DutCrcMode.CrcOnRead);

            // Die 1 is selected (data byte 0x00) before any slice is verified. A failed select
            // ends the range.
            SQspiCommandParameters selectDie1Command = new("Select Die 1", 0xC2, 1, Cmd0.OneByte1BitNoAddr, Cmd1.NotInUse, DummyBytes.NoDummyByte,
            DataTransferWidth.OneBit, 0x060C0300, 0xC00F, 0x0);
            spiApiResponse resResponse = _api.WriteCmdFifoData(selectDie1Command, 0, new byte[1] { 0x00 });
            if (resResponse.Fail)
            {
                _api.SetCrcLoadValue(0, DutCrcMode.DisableSocketCrcEngine);
                initialized = false;
                throw new ViperException(ErrorCodes.FlashVerify, "Failed to Select Die 1 !!! ");
            }
        }


        public void BeginWrite(IMultiSlice slice)
        {

            uint offset = (uint)slice.SliceOffset;
            uint userBlockCount = (uint)slice.NumberOfSlices;

            // Every image block in the slice must map inside the device. As on the write path,
            // this throw resets the CRC mode and clears the range flag.
            for (uint i =offset; i< offset + userBlockCount; i++)
            {
                uint mappedBlockIndex = _parms.BadBlockMapping[(int)i];

                if (mappedBlockIndex >= _parms.BlockCount)
                {
                    _api.SetCrcLoadValue(0, DutCrcMode.DisableSocketCrcEngine);
                    initialized = false;
                    throw new ViperException(ErrorCodes.FlashVerify, $"{_regionName} Verify: Mapped Block is out of range at Image block {i}");
                }
            }

            uint nandLayout = Convert.ToUInt32(_parms.Ref.NandLayout);
            spiApiResponse resResponse = _api.BeginVerifyData(_verifyCommand, _parms.BadBlockMapping, (uint)slice.SliceOffset, (uint)slice.NumberOfSlices, (uint)_parms.PageCount, nandLayout);
            // On a driver failure the CRC mode is reset and the range flag is cleared before
            // throwing.
            if (resResponse.Fail)
            {
                _api.SetCrcLoadValue(0x00, DutCrcMode.DisableSocketCrcEngine);
                initialized = false;
                throw new ViperException(ErrorCodes.FlashVerify, $"{_regionName} Verify: {slice.SliceOffset} - {resResponse.ResponseString}");
            }

        }

        /// <summary>
        /// Defines actions that should happen after the driver executes a write on a slice
        /// </summary>
        /// <param name="slice">The slice</param>
        public void EndWrite(IMultiSlice slice)
        {

            // The slice's transfer is completed here. Failure details go into the parameters
            // before throwing.
            spiApiResponse resResponse = _api.EndVerifyData(9000);
            if (resResponse.Fail)
            {
                // The failure text is stored on the parameters before the exception, so it stays
                // available once the exception unwinds.
                _parms.Failures = $"{_regionName} Verify {resResponse.ResponseString}";
                // error message look like this - ERROR: W26N Status Error: 0x40200_0400_00000000
                // will try to parge it for Die id and error status 
                string[] failResp = resResponse.ResponseString.Split(',');
                for (int i = 0; i < failResp.Length; i++)
                {
                    if (failResp[i].IndexOf("ERROR") >= 0)
                    {
                        string[] locArr = failResp[i].Split(':');
                        for (int j = 0; j < locArr.Length; j++)
                        {
                            if (locArr[j].IndexOf("0x") >= 0)
                            {
                                string[] byteLocArr = locArr[j].Split(' ');
                                // The hex value is the text after the last 'x' in the last
                                // space-separated token. For "Status Error: 0x3000" this gives
                                // "3000", which parses to 12288. A value that is not plain hex,
                                // such as the one above, adds nothing.
                                string[] byteLoc = byteLocArr[byteLocArr.Length - 1].Split('x');
                                if (uint.TryParse(byteLoc[byteLoc.Length - 1], System.Globalization.NumberStyles.HexNumber, null, out uint status))
                                    // The failure point is counted relative to the start of this
                                    // slice. For example, status 0x3000, SliceOffset 2 and a block
                                    // of 0x1000 bytes add 0x3000 - 0x2000 = 0x1000 bytes.
                                    _parms.ProgrammedBytes += status - slice.SliceOffset * _blockSize;
                            }
                        }
                    }
                }

                _api.SetCrcLoadValue(0, DutCrcMode.DisableSocketCrcEngine);
                initialized = false;
                throw new ViperException(ErrorCodes.FlashVerify, $"{_regionName} Verify {resResponse.ResponseString}");
            }
            // This runs only when the slice verified without error. The whole slice length then
            // counts toward ProgrammedBytes.
            _parms.ProgrammedBytes += slice.Length;
        }

        /// <summary>
        /// Called to clean up resource and do any necessary completion work.
        /// </summary>
        public void EndRange()
        {
        }


        /// <summary>
        /// Called to clean up resource and do any necessary completion work, also passing the crc values 
        /// generated by write operations on each die in a W35V chip
        /// </summary>
        /// <param name="rangeCrc">The range crc.</param>
        /// <exception cref="ViperException"></exception>
        public void EndRange(int[] rangeCrc)
        {
            // EndRange without a matching BeginRange throws before the CRC register is read.
            if (!initialized)
            {
                throw new ViperException(ErrorCodes.FlashWrite, " VERIFY: EndRange call without BeginRange called previously ");
            }
            // The flag is cleared first, so a CRC failure does not block the next BeginRange.
            initialized = false;

            // The CRC result is read before the mode is reset to Ignore.
            long chipCrc = _api.GetCrcResultRegisterValue();

            _api.SetCrcLoadValue(0, DutCrcMode.DisableSocketCrcEngine);

            if (rangeCrc.Length > 0)
            {
                // CRC from passed
                long expectedCrc = rangeCrc[0];
                // The masks keep the low 32 bits. A negative int such as -1 widens to long -1, and
                // masking turns it into 0xFFFFFFFF (4294967295), comparable with the unsigned
                // register value.
                expectedCrc &= 0xFFFFFFFF;

                if (expectedCrc != chipCrc)
                {
                    // A CRC mismatch only throws when AllowedBitErrorsPerPage equals 512. Any
                    // other setting logs the mismatch and lets verify pass.
                    if (_parms.Ref.AllowedBitErrorsPerPage != ErrorBits.NoErrorBit)
                    {
                        Logger.Info($"DUT{_parms.DutId} - VERIFY: Error Detected in CRC32 Check - No Fail, within allowed Error Bits");
                    }
                    else
                    {
                        throw new ViperException(ErrorCodes.FlashWriteFailure, $"DUT{_parms.DutId} - VERIFY EndRange -CRC32 ERROR: Expected CRC32 value = 0x{expectedCrc:X8}, CRC32 value from chip: 0x{chipCrc:X8}");
                    }
                }
            }
            else
            {
                Logger.Info($"DUT{_parms.DutId} - VERIFY EndRange: Write to Chip No Expected CRC32 value, CRC32 value from chip: 0x{chipCrc:X8}");
            }

        }

        /// <summary>
        /// Validates whether the operation can work on the memory device
        /// </summary>
        /// <param name="errors">Error collection, operation adds its validation errors to the collection of errors</param>
        /// <returns>True if the operation validation passes, false otherwise</returns>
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


    /// <summary>
    /// The VeldeZo flash die 1 blank check operation
    /// </summary>
    [Serializable]
    public class FlashBlankCheckOperationDie1 : IRepeatDataV3
    {
        private readonly SpiParameters _parms;
        private readonly IAlgoApi _api;
        byte[] buffer;
        private readonly SQspiCommandParameters _verifyCommand;
        private readonly string _regionName;

        /// <summary>
        /// Gets a value indicating whether this <see cref="FlashBlankCheckOperationDie1" /> is optional.
        /// </summary>
        public bool Optional
        {
            get { return true; }
        }

        /// <summary>
        /// Gets or sets a value indicating whether this <see cref="FlashBlankCheckOperationDie1" /> is enabled.
        /// </summary>
        public bool Enabled
        {
            get;
            set;
        }

        /// <summary>
        /// Gets the name of the operation
        /// </summary>
        /// <value>The operation name</value>
        public string Name
        {
            get { return "Blank Check"; }
        }

        /// <summary>
        /// Gets a value indicating whether the operation modifies the memory on the device
        /// </summary>
        /// <value>Is true if the device is modified by the operation</value>
        public bool ModifiesDevice
        {
            get { return false; }
        }

        /// <summary>
        /// Gets or sets the size of the slice.
        /// </summary>
        /// <value>The size of the slice.</value>
        public long SliceSize
        {
            get
            {
                return _blockSize;
            }
            set
            {
                _blockSize = value;
            }
        }
        private long _blockSize = 0;

        /// <summary>
        /// The setter ignores its value, and the repeat length always follows the block size.
        /// Setting SliceSize after construction changes the length but not the buffer.
        /// </summary>
        public long RepeatLength
        {
            get
            {
                return _blockSize;
            }
            set
            {
            }
        }

        /// <summary>
        /// The setter ignores its value. The pattern is fixed when the object is constructed.
        /// </summary>
        public byte[] RepeatData
        {
            get
            {
                return buffer;
            }
            set
            {
            }
        }


        /// <summary>
        /// Creates a NAND memory device verify operation
        /// </summary>
        /// <param name="api">The driver API (SPI API)</param>
        /// <param name="parameters">The spi parameters (for this device)</param>
        /// <param name="spareSize">the spare size</param>
        /// <param name="verifyCommand">The verify command</param>
        /// <param name="regionName"></param>
        public FlashBlankCheckOperationDie1(IAlgoApi api, SpiParameters parameters, long spareSize, SQspiCommandParameters verifyCommand, string regionName)
        {
            _parms = parameters;
            _api = api;
            _verifyCommand = verifyCommand;
            _regionName = regionName;
            Enabled = true;

            // The buffer holds one full block including spare: (PageSize + spareSize) * PageCount
            // bytes.
            _blockSize = (parameters.PageSize + spareSize) * parameters.PageCount;
            buffer = new byte[_blockSize];
            // Erased NAND reads as 0xFF, so a blank block must match this buffer byte for byte.
            for (int x = 0; x < _blockSize; x++)
            {
                buffer[x] = 0xFF;
            }
        }

        /// <summary>
        /// Called to setup resources and initialize before start executing slices
        /// </summary>
        public void BeginRange(IMemoryRegion region, long startSliceIndex)
        {

            // Die 1 is selected (data byte 0x00) before the blank check runs.
            SQspiCommandParameters selectDie1Command = new("Select Die 1", 0xC2, 1, Cmd0.OneByte1BitNoAddr, Cmd1.NotInUse, DummyBytes.NoDummyByte,
            DataTransferWidth.OneBit, 0x060C0300, 0xC00F, 0x0);
            spiApiResponse resResponse = _api.WriteCmdFifoData(selectDie1Command, 0, new byte[1] { 0x00 });
            if (resResponse.Fail) throw new ViperException(ErrorCodes.FlashReadFailure, "Failed to Select Die 1 !!! ");
        }


        public void BeginWrite(IMultiSlice slice)
        {
            spiApiResponse resResponse;

            uint nandLayout = Convert.ToUInt32(_parms.Ref.NandLayout);
            // A blank check streams blocks through the read-compare path against RepeatData. It
            // keeps no range flag and sets no CRC mode.
            resResponse = _api.BeginVerifyData(_verifyCommand, _parms.BadBlockMapping, (uint)slice.SliceOffset, (uint)slice.NumberOfSlices, (uint)_parms.PageCount, nandLayout);
            if (resResponse.Fail)
            {
                throw new ViperException(ErrorCodes.FlashReadFailure, $"{_regionName} BlankCheck: {slice.SliceOffset} - {resResponse.ResponseString}");
            }
        }

        /// <summary>
        /// Defines actions that should happen after the driver executes a write on a slice
        /// </summary>
        /// <param name="slice">The slice</param>
        public void EndWrite(IMultiSlice slice)
        {
            // A failure here means at least one block did not match the 0xFF pattern, or the
            // transfer failed.
            spiApiResponse resResponse = _api.EndVerifyData(9000);

            if (resResponse.Fail)
            {
                throw new ViperException(ErrorCodes.FlashReadFailure, $"{_regionName} Blank Check {resResponse.ResponseString}");
            }
        }

        /// <summary>
        /// Called to clean up resource and do any necessary completion work.
        /// </summary>
        public void EndRange()
        {
        }


        /// <summary>
        /// Called to clean up resource and do any necessary completion work, also passing the crc values 
        /// generated by write operations on each die in a W35V chip
        /// </summary>
        /// <param name="rangeCrcs">The range CRCs.</param>
        public void EndRange(int[] rangeCrcs)
        {

        }

        /// <summary>
        /// Validates whether the operation can work on the memory device
        /// </summary>
        /// <param name="errors">Error collection, operation adds its validation errors to the collection of errors</param>
        /// <returns>True if the operation validation passes, false otherwise</returns>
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

    /// <summary>
    /// The VeldeZo flash die 1 read operation
    /// </summary>
    [Serializable]
    public class FlashReadOperationDie1 : IProduceDataV3
    {
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        public FlashReadOperationDie1(IAlgoApi api, SpiParameters parameters, long spareSize, SQspiCommandParameters readCommand, string regionName)
        {
            _api = api;
            _parms = parameters;
            _readCommand = readCommand;
            _regionName = regionName;
            _blockSize = (parameters.PageSize + spareSize) * parameters.PageCount;
            Enabled = true;

            Logger.Info("  ****   {0} FlashReadOperation **** : Block Count: 0x{1:X}, Spare 0x{2:X}, Block Size: 0x{3:X} ", _parms.DutId, _parms.BlockCount, spareSize, _blockSize);
        }

        public void Read(IMultiSlice dataSlice)
        {
            Logger.Info("   DUT{0}  ****   {1} Read **** - Length:0x{2:X}, NumOfSlice:0x{3:X}, SliceOffset:{4:X} ", _parms.DutId, _regionName, dataSlice.Length, dataSlice.NumberOfSlices, dataSlice.SliceOffset);
            uint nandLayout = Convert.ToUInt32(_parms.Ref.NandLayout);

            // Read Page From Flash
            spiApiResponse resResponse = _api.ReadData(_readCommand, _parms.BadBlockMapping, (uint)dataSlice.SliceOffset, (uint)dataSlice.NumberOfSlices, (uint)_parms.PageCount, dataSlice.Data, nandLayout);
            if (resResponse.Fail)
            {
                // A read failure throws at once, with the slice offset in hex.
                throw new ViperException(ErrorCodes.FlashRead, $"Read: DUT{_parms.DutId} Read Error at SliceOffset: 0x{dataSlice.SliceOffset:X} - {resResponse.ResponseString}");
            }
        }

        private uint _startOffset;

        private IMemoryRegion _currentRegion;

        public void BeginRange(IMemoryRegion region, long startSliceIndex)
        {
            _currentRegion = region;
            // This is the byte position of the starting block. For example, slice 3 with a
            // 135168-byte block gives 405504. It is truncated to 32 bits.
            _startOffset = (uint)(startSliceIndex * _blockSize);

            Logger.Info("  ****   {0} Read - BeginRange**** : DUT{1} Read @ 0x{2:X} - Block Size: 0x{3:X} ", _regionName, _parms.DutId, _startOffset, _blockSize);
            // Die 1 is selected (data byte 0x00) before any slice is read.
            SQspiCommandParameters selectDie1Command = new("Select Die 1", 0xC2, 1, Cmd0.OneByte1BitNoAddr, Cmd1.NotInUse, DummyBytes.NoDummyByte,
            DataTransferWidth.OneBit, 0x060C0300, 0xC00F, 0x0);
            spiApiResponse resResponse = _api.WriteCmdFifoData(selectDie1Command, 0, new byte[1] { 0x00 });
            if (resResponse.Fail) throw new ViperException(ErrorCodes.FlashRead, "Failed to Select Die 1 !!! ");
        }

        public void EndRange()
        {
        }

        /// <summary>
        /// Called to clean up resource and do any necessary completion work, also passing the crc values 
        /// generated by write operations on each die in a W35V chip
        /// </summary>
        /// <param name="rangeCrc">The range crc.</param>
        public void EndRange(int[] rangeCrc)
        {
        }

        public long SliceSize
        {
            get
            {
                return _blockSize;
            }
            set
            {
                _blockSize = value;
            }
        }

        public bool Validate(Collection<DriverValidationError> errors)
        {
            return false;
        }

        public bool Optional
        {
            get { return true; }
        }

        public bool Enabled
        {
            get;
            set;
        }

        public string Name
        {
            get { return "Read"; }
        }

        public bool ModifiesDevice
        {
            get { return false; }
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

        private IAlgoApi _api;
        private SpiParameters _parms;
        private long _blockSize;
        private readonly SQspiCommandParameters _readCommand;
        private readonly string _regionName;
    }


    /// <summary>
    /// An VeldeZo flash memory region for NAND flash memory Die 2
    /// </summary>
    public class AlgoW25M_FlashDie2 : MemoryRegionV4
    {
        /// <summary>
        /// Creates a flash memory region for NAND flash devices Die 2
        /// </summary>
        /// <param name="name">The name of the memory device</param>
        /// <param name="regionFeature">The attributes of the memory device</param>
        /// <param name="api">The test interface to the SPI NAND chip</param>
        /// <param name="para">The spi parameters (for this device)</param>
        /// <param name="spareSize">the spare size</param>
        /// <param name="readCommand">The command for reading data from NAND device</param>
        /// <param name="writeCommand">the command for writing data to NAND device</param>
        public AlgoW25M_FlashDie2(string name,
            IDictionary<string, string> regionFeature, 
            IAlgoApi api,
            VeldeZo_AlgorithmSettings para,
            long spareSize,
            SQspiCommandParameters readCommand,
            SQspiCommandParameters writeCommand
            )
            : base(name, para.BlockCount, para.PageCount * (para.PageSize + spareSize), 0, 0xFF, para.PageCount * (para.PageSize + spareSize), false, 0, regionFeature)
        {
            Console.WriteLine("  ****   {0} W25M Flash Operation Die 2 Created **** : Block Count: 0x{1:X}, Block Size: 0x{2:X} ", name, para.BlockCount, para.PageCount * (para.PageSize + spareSize));
            Console.WriteLine("  ****   {0} W25M Flash Operation Die 2 Created **** : Page Size: 0x{1:X}, spareSize: 0x{2:X} ", name, para.PageSize, spareSize);
            // This region builds the die 2 operation classes. Die 2 write, read and verify use the
            // second bad-block map, BadBlockMapping2.
            Operations.Add(new FlashWriteOperationDie2(api, para, spareSize, writeCommand, name));
            Operations.Add(new FlashReadOperationDie2(api, para, spareSize, readCommand, name));
            // Verify is built with the read command, not the write command. The chip's data is
            // read back and compared against the image.
            Operations.Add(new FlashVerifyOperationDie2(api, para, spareSize, readCommand, name));

            // Blank check also uses the read command, and is kept apart from the main operation
            // list.
            BlankCheckOperation.Add(new FlashBlankCheckOperationDie2(api, para, spareSize, readCommand, name));

        }

    }


    /// <summary>
    /// The VeldeZo flash die 2 write operation for a W35V device
    /// </summary>
    [Serializable]
    public class FlashWriteOperationDie2 : IConsumeDataV3
    {
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();
        private readonly VeldeZo_AlgorithmSettings _parms;
        private readonly IAlgoApi _api;
        private bool _initialized;
        private readonly SQspiCommandParameters _writeCommand;
        private readonly string _regionName;

        /// <summary>
        /// Gets the name of the operation
        /// </summary>
        /// <value>The operation name</value>
        public string Name
        {
            get { return "Program"; }
        }

        /// <summary>
        /// Gets a value indicating whether this <see cref="FlashWriteOperationDie2" /> is optional.
        /// </summary>
        public bool Optional
        {
            get { return true; }
        }

        /// <summary>
        /// Gets or sets a value indicating whether this <see cref="FlashWriteOperationDie2" /> is enabled.
        /// </summary>
        public bool Enabled
        {
            get;
            set;
        }

        /// <summary>
        /// Gets a value indicating whether the operation modifies the memory on the device
        /// </summary>
        /// <value>Is true if the device is modified by the operation</value>
        public bool ModifiesDevice
        {
            get { return true; }
        }

        /// <summary>
        /// Gets or sets the size of the slice.
        /// </summary>
        /// <value>The size of the slice.</value>
        public long SliceSize
        {
            get
            {
                return _blockSize;
            }
            set
            {
                _blockSize = value;
            }
        }

        private long _blockSize;

        /// <summary>
        /// Creates a NAND memory device write operation
        /// </summary>
        /// <param name="api">The driver API (SPI API)</param>
        /// <param name="parameters">The spi parameters (for this device)</param>
        /// <param name="spareSize">the spare size</param>
        /// <param name="writeCommand">The write command</param>
        /// <param name="regionName">The region name</param>
        public FlashWriteOperationDie2(IAlgoApi api, VeldeZo_AlgorithmSettings parameters, long spareSize, SQspiCommandParameters writeCommand, string regionName)
        {
            _parms = parameters;
            _api = api;
            _writeCommand = writeCommand;
            _regionName = regionName;
            Enabled = true;
            _initialized = false;
            _blockSize = (parameters.PageSize + spareSize) * parameters.PageCount;
        }

        public void BeginRange(IMemoryRegion region, long startSliceIndex)
        {

            if (_initialized)
            {
                throw new ViperException(ErrorCodes.FlashWrite, " WRITE: BeginRange has already been called ");
            }

            _initialized = true;
            // The CRC accumulator starts from 0 in Write mode before the die select and any slice.
            _api.SetCrcLoadValue(0, DutCrcMode.CrcOnWrite);

            // The data byte 0x01 differs from the die 1 classes, which send 0x00 with otherwise
            // equal parameters.
            SQspiCommandParameters selectDie2Command = new("Select Die 2", 0xC2, 1, Cmd0.OneByte1BitNoAddr, Cmd1.NotInUse, DummyBytes.NoDummyByte,
            DataTransferWidth.OneBit, 0x060C0300, 0xC00F, 0x0);
            spiApiResponse resResponse = _api.WriteCmdFifoData(selectDie2Command, 0, new byte[] { 0x01 });
            if (resResponse.Fail)
            {
                _api.SetCrcLoadValue(0, DutCrcMode.DisableSocketCrcEngine);
                _initialized = false;
                throw new ViperException(ErrorCodes.FlashWriteFailure, "Failed to Select Die 2 !!! ");
            }
        }

        public void BeginWrite(IMultiSlice slice)
        {

            uint offset = (uint)slice.SliceOffset;
            uint userBlockCount = (uint)slice.NumberOfSlices;

            // Die 2 checks its mapped blocks against the second map, BadBlockMapping2.
            for (uint i = offset; i < offset + userBlockCount; i++)
            {
                uint mappedBlockIndex = _parms.BadBlockMapping2[(int)i];

                if (mappedBlockIndex >= _parms.BlockCount)
                {
                    _api.SetCrcLoadValue(0, DutCrcMode.DisableSocketCrcEngine);
                    _initialized = false;
                    throw new ViperException(ErrorCodes.FlashVerify, $"{_regionName} Verify: Mapped Block is out of range at Image block {i}");
                }
            }

            uint nandLayout = Convert.ToUInt32(_parms.Ref.NandLayout);
            spiApiResponse resResponse = _api.BeginWriteData(_writeCommand, _parms.BadBlockMapping2, (uint)slice.SliceOffset, (uint)slice.NumberOfSlices, (uint)_parms.PageCount, nandLayout);
            if (resResponse.Fail)
            {
                _api.SetCrcLoadValue(0, DutCrcMode.DisableSocketCrcEngine);
                _initialized = false;
                throw new ViperException(ErrorCodes.FlashWriteFailure, $"{_regionName} Program: {slice.SliceOffset} - {resResponse.ResponseString}");
            }
        }

        /// <summary>
        /// Defines actions that should happen after the driver executes a write on a slice
        /// </summary>
        /// <param name="slice">The slice</param>
        public void EndWrite(IMultiSlice slice)
        {

            spiApiResponse resResponse = _api.EndVerifyData(9000);

            if (resResponse.Fail)
            {
                _api.SetCrcLoadValue(0, DutCrcMode.DisableSocketCrcEngine);
                _initialized = false;

                throw new ViperException(ErrorCodes.FlashWriteFailure, $"{_regionName} Program {resResponse.ResponseString} - Status:0x{resResponse.ResponseValue:X8}");
            }

            // Command 0x04 is sent after each successful slice. A failure here throws and ends
            // the range.
            resResponse = _api.SendCommand(0x04);
            if (resResponse.Fail)
            {
                _api.SetCrcLoadValue(0x00, DutCrcMode.DisableSocketCrcEngine);
                _initialized = false;
                throw new ViperException(ErrorCodes.FlashWriteFailure, "Fail to Send Write Disable Command");
            }
        }

        /// <summary>
        /// Called to clean up resource and do any necessary completion work.
        /// </summary>
        public void EndRange()
        {
        }

        /// <summary>
        /// Called to clean up resource and do any necessary completion work, also passing the crc values 
        /// generated by write operations on each die in a W35V chip
        /// </summary>
        /// <param name="rangeCrc">The range crc.</param>
        /// <exception cref="ViperException"></exception>
        public void EndRange(int[] rangeCrc)
        {
            // EndRange without a matching BeginRange throws before the CRC register is read.
            if (!_initialized)
            {
                throw new ViperException(ErrorCodes.FlashWrite, " WRITE: EndRange call without BeginRange called previously ");
            }
            // The flag is cleared first, so a CRC failure does not block the next BeginRange.
            _initialized = false;

            // The CRC result is read before the mode is reset to Ignore.
            long chipCrc = _api.GetCrcResultRegisterValue();

            _api.SetCrcLoadValue(0, DutCrcMode.DisableSocketCrcEngine);

            if (rangeCrc.Length > 0)
            {
                // CRC from passed
                long expectedCrc = rangeCrc[0];
                // The mask keeps the low 32 bits, so a negative int CRC compares correctly with
                // the chip's unsigned register value.
                expectedCrc &= 0xFFFFFFFF;

                if (expectedCrc != chipCrc)
                {
                    throw new ViperException(ErrorCodes.FlashWriteFailure, $"DUT{_parms.DutId} - Write EndRange -CRC32 ERROR: Expected CRC32 value = 0x{expectedCrc:X8}, CRC32 value from chip: 0x{chipCrc:X8}");
                }
            }
            else
            {
                Logger.Info($"DUT{_parms.DutId} - EndRange: Write to Chip No Expected CRC32 value, CRC32 value from chip: 0x{chipCrc:X8}");
            }
        }

        /// <summary>
        /// Validates whether the operation can work on the memory device
        /// </summary>
        /// <param name="errors">Error collection, operation adds its validation errors to the collection of errors</param>
        /// <returns>True if the operation validation passes, false otherwise</returns>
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
