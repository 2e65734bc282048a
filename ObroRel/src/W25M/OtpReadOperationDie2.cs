/*
 * Every Read call runs the full device sequence for die 2 and, when it succeeds, returns with bit
 * 0x40 of feature register 0xB0 cleared, so callers need no setup or teardown. The bit is set
 * through read, OR and readback before the page read, and cleared through read, AND and readback
 * after it. BeginRange only computes an offset for the log, SliceSize exposes the area size, and
 * the remaining interface members return fixed values. A throw at any step skips the steps after
 * it.
 */
using System;
using System.Collections.ObjectModel;
using AlgoBase;
using AlgoFoundation;
using AlgoSpiNandPhy;
using DataIO.Logger;
using DataIO.Viper.DriverBase.Driver;
using DataIO.Viper.DriverInterface.Driver;
using ViperExceptions;

namespace ObroRel.W25M
{
    /// <summary>
    /// Same read as the die 1 version, but the die select payload is 0x01, so it works on die 2.
    /// It reads the OTP area of die 2 in one self-contained call. It selects the die, enters OTP
    /// mode, reads, leaves the mode and resets the command interface.
    /// </summary>
    [Serializable]
    internal class OtpReadOperationDie2 : IProduceData
    {
        private IAlgoApi _api;
        private SpiParameters _parms;

        private IMemoryRegion _currentRegion;
        /// <summary>
        /// The whole area including spare bytes; the SliceSize setter can change it, which alters
        /// logging and start offsets but not the page count given to ReadData.
        /// </summary>
        private long _size;
        private long _otpPages;
        /// <summary>
        /// Only logged; it is not passed to the device.
        /// </summary>
        private uint _startOffset;
        private readonly SQspiCommandParameters _readCommand;
        private readonly string _regionName;

        public OtpReadOperationDie2(IAlgoApi api, SpiParameters parameters, long spareSize, long otpPages, SQspiCommandParameters readCommand, string regionName)
        {
            this._api = api;
            this._parms = parameters;
            this._readCommand = readCommand;
            this._regionName = regionName;
            this._size = (parameters.PageSize + spareSize) * otpPages;
            this._otpPages = otpPages;

            Enabled = true;
            // Logs the DUT id, the spare size and the area size in hex at construction.
            Logger.Info("  ****   {0} OtpReadOperation **** : Spare 0x{1:X}, Size: 0x{2:X} ", _parms.DutId, spareSize, _size);
        }

        public void Read(IMultiSlice dataSlice)
        {
            Logger.Info("   DUT{0}  **** OTP Read Operation **** - Read @ 0x{1:X} - OTP Area Size: 0x{2:X} ", _parms.DutId, _startOffset, _size);
            Logger.Info("   DUT{0}  **** OTP Read Operation **** - Length:0x{1:X}, NumOfSlice:0x{2:X}, SliceOffset:{3:X} ", _parms.DutId, dataSlice.Length, dataSlice.NumberOfSlices, dataSlice.SliceOffset);
            Logger.Info("   DUT{0}  **** {1}  Read Operation **** - Length:0x{2:X}, NumOfSlice:0x{3:X}, SliceOffset:{4:X} ", _parms.DutId, _regionName, dataSlice.Length, dataSlice.NumberOfSlices, dataSlice.SliceOffset);

            #region Select Die 2
            // Fields match the die 1 select; only the one-byte payload sent below differs.
            SQspiCommandParameters dieCommand = new
            SQspiCommandParameters("Select Die 2", 0xC2, 1, Cmd0.OneByte1BitNoAddr, Cmd1.NotInUse, DummyBytes.NoDummyByte, DataTransferWidth.OneBit, 0x06100000, 0x0000C00F, 0x00);
            // Payload 0x01 chooses die 2. A failed select throws.
            var dieResponse = _api.WriteCmdFifoData(dieCommand, 0, new byte[] { 0x01 });
            if (dieResponse.Fail) throw new ViperException(ErrorCodes.Timeout, "Failed to Select Die 2 !!! ");
            #endregion Select Die 2

            #region Set/Get feature setting Enter OTP Mode
            // Reads register 0xB0 so that the next step changes only bit 0x40.
            var response = _api.GetFeature(0xB0, out byte regvalue);
            if (response.Fail)
                throw new ViperException(ErrorCodes.Timeout, "Failed to Get Feature at address 0xB0 !!! ");

            // OR with 0x40 sets the bit while keeping the rest, e.g. 0x10 becomes 0x50.
            response = _api.SetFeature(0xB0, (byte)(regvalue | 0x40));
            if (response.Fail)
                throw new ViperException(ErrorCodes.Timeout, "Failed to Set Feature: OTP-E at address 0xB0 !!! ");

            response = _api.GetFeature(0xB0, out byte regReadback);
            if (response.Fail)
                throw new ViperException(ErrorCodes.Timeout, "Failed to Get Feature at address 0xB0 !!! ");

            // A readback that differs from the written value stops Read before any page is read.
            if (regReadback != (regvalue | 0x40))
                throw new ViperException(ErrorCodes.Timeout, "Failed to Enter OTP Mode - OTP-E bit not set !!! ");
            #endregion Set/Get feature setting Enter OTP Mode

            Logger.Info("   DUT{0}  ****   {1} Read **** - Length:0x{2:X}, NumOfSlice:0x{3:X}, SliceOffset:{4:X} ", _parms.DutId, _regionName, dataSlice.Length, dataSlice.NumberOfSlices, dataSlice.SliceOffset);
            // Convert.ToUInt32 throws if the layout value can't be converted to an unsigned 32-bit
            // number.
            var nandLayout = Convert.ToUInt32(_parms.Ref.NandLayout);
            // The whole OTP area is read in one call whatever the slice length, so dataSlice.Data
            // must hold at least _size bytes.
            // The start page 0x02 and the page count must match the die 1 read so both dies return
            // the same layout.
            response = _api.ReadData(_readCommand, _parms.OtpBlockMap, 0x02, (uint)_otpPages, 1, dataSlice.Data, nandLayout);
            // A failed read throws with the Read code and the slice offset in hex; the OTP exit
            // and the interface reset below are then skipped.
            if (response.Fail)
            {
                throw new ViperException(ErrorCodes.Read, $"Read: DUT{_parms.DutId} Read Error at SliceOffset: 0x{dataSlice.SliceOffset:X} - {response.ResponseString}");
            }

            #region Set/Get feature Exit OTP Mode
            // Reads 0xB0 again so the exit works from the register's current value.
            response = _api.GetFeature(0xB0, out regvalue);
            if (response.Fail)
                throw new ViperException(ErrorCodes.Timeout, "Failed to Get Feature at address 0xB0 !!! ");

            // AND with 0xBF clears only bit 0x40, e.g. 0x50 becomes 0x10.
            response = _api.SetFeature(0xB0, (byte)(regvalue & 0xBF));
            if (response.Fail)
                throw new ViperException(ErrorCodes.Timeout, "Failed to Set Feature: OTP-E at address 0xB0 !!! ");

            response = _api.GetFeature(0xB0, out regReadback);
            if (response.Fail)
                throw new ViperException(ErrorCodes.Timeout, "Failed to Get Feature at address 0xB0 !!! ");

            // The cleared value must read back before the interface is reset.
            if (regReadback != (regvalue & 0xBF))
                throw new ViperException(ErrorCodes.Timeout, "Failed to Enter OTP Mode - OTP-E bit not set !!! ");
            #endregion Set/Get feature setting Exit OTP Mode

            // Resetting the command interface is the final step of every successful Read.
            _api.ResetCommandInterface();
        }

        public void BeginRange(IMemoryRegion region, long startSliceIndex)
        {
            _currentRegion = region;
            // E.g. slice index 2 with an area of 8448 bytes gives 16896 (0x4200); the uint cast
            // keeps only the low 32 bits.
            _startOffset = (uint)(startSliceIndex * _size);
        }

        /// <summary>
        /// Empty because Read already leaves OTP mode before it returns.
        /// </summary>
        public void EndRange()
        {
        }

        public long SliceSize
        {
            get => _size;
            set => _size = value;
        }

        /// <summary>
        /// Validate and Test return false and Get and Put return null, without any checks.
        /// </summary>
        public bool Validate(Collection<DriverValidationError> errors)
        {
            return false;
        }

        public bool Optional => true;

        public bool Enabled { get; set; }
        public string Name => "Read OTP";

        public bool ModifiesDevice => false;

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

        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();
    }
}
