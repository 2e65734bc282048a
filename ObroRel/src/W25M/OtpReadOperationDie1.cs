/*
 * Reads the whole OTP area of die 1 into the slice buffer within one Read call: it selects die 1,
 * sets bit 0x40 of feature register 0xB0 and confirms it, reads all OTP pages starting at page
 * 0x2, clears the bit again with the same confirmation, and resets the command interface.
 * BeginRange only records the region and a start offset used in logging, and EndRange does
 * nothing, so on success no device mode stays set between calls. Each failed step throws a
 * ViperException, and a throw after OTP mode is entered skips the exit steps and the reset.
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
    [Serializable]
    internal class OtpReadOperationDie1 : IProduceData
    {
        private IAlgoApi _api;
        private SpiParameters _parms;

        private IMemoryRegion _currentRegion;
        private long _size;
        private long _otpPages;
        /// <summary>
        /// Set in BeginRange and only shown in the first log line of Read; the device read always
        /// starts from the same OTP page.
        /// </summary>
        private uint _startOffset;
        private readonly SQspiCommandParameters _readCommand;
        private readonly string _regionName;

        public OtpReadOperationDie1(IAlgoApi api, SpiParameters parameters, long spareSize, long otpPages, SQspiCommandParameters readCommand, string regionName)
        {
            this._api = api;
            this._parms = parameters;
            this._readCommand = readCommand;
            this._regionName = regionName;
            // Whole OTP area including spare bytes, e.g. 4 × (2048 + 64) = 8448 bytes.
            this._size = (parameters.PageSize + spareSize) * otpPages;
            this._otpPages = otpPages;

            Enabled = true;
            Logger.Info("  ****   {0} OtpReadOperation **** : Spare 0x{1:X}, Size: 0x{2:X} ", _parms.DutId, spareSize, _size);
        }

        public void Read(IMultiSlice dataSlice)
        {
            Logger.Info("   DUT{0}  **** OTP Read Operation **** - Read @ 0x{1:X} - OTP Area Size: 0x{2:X} ", _parms.DutId, _startOffset, _size);
            Logger.Info("   DUT{0}  **** OTP Read Operation **** - Length:0x{1:X}, NumOfSlice:0x{2:X}, SliceOffset:{3:X} ", _parms.DutId, dataSlice.Length, dataSlice.NumberOfSlices, dataSlice.SliceOffset);

            #region Select Die 1
            // Built fresh on each Read, with the same values as the die 2 select.
            SQspiCommandParameters dieCommand = new
            SQspiCommandParameters("Select Die 1", 0xC2, 1, Cmd0.OneByte1BitNoAddr, Cmd1.NotInUse, DummyBytes.NoDummyByte, DataTransferWidth.OneBit, 0x06100000, 0x0000C00F, 0x00);
            // A failed die select throws. Payload 0x00 picks die 1 and 0x01 picks die 2.
            var dieResponse = _api.WriteCmdFifoData(dieCommand, 0, new byte[] { 0x00 });
            if (dieResponse.Fail) throw new ViperException(ErrorCodes.Timeout, "Failed to Select Die 1 !!! ");
            #endregion Select Die 1

            #region Set/Get feature Enter OTP Mode
            // Reads register 0xB0 first so that OR-ing in 0x40 keeps its other bits.
            var response = _api.GetFeature(0xB0, out byte regvalue);
            if (response.Fail)
                throw new ViperException(ErrorCodes.Timeout, "Failed to Get Feature at address 0xB0 !!! ");

            response = _api.SetFeature(0xB0, (byte)(regvalue | 0x40));
            if (response.Fail)
                throw new ViperException(ErrorCodes.Timeout, "Failed to Set Feature: OTP-E at address 0xB0 !!! ");

            response = _api.GetFeature(0xB0, out byte regReadback);
            if (response.Fail)
                throw new ViperException(ErrorCodes.Timeout, "Failed to Get Feature at address 0xB0 !!! ");

            // Confirms the bit by readback, e.g. 0x10 must now read 0x50, before any page is read.
            if (regReadback != (regvalue | 0x40))
                throw new ViperException(ErrorCodes.Timeout, "Failed to Enter OTP Mode - OTP-E bit not set !!! ");
            #endregion Set/Get feature setting Enter OTP Mode

            Logger.Info("   DUT{0}  ****   {1} Read **** - Length:0x{2:X}, NumOfSlice:0x{3:X}, SliceOffset:{4:X} ", _parms.DutId, _regionName, dataSlice.Length, dataSlice.NumberOfSlices, dataSlice.SliceOffset);

            var nandLayout = Convert.ToUInt32(_parms.Ref.NandLayout);
            // Reads _otpPages pages starting at page 0x2 into dataSlice.Data in one call, whatever
            // the slice offset or length, so the buffer must fit the whole area. A failure throws
            // before the exit steps below and leaves OTP mode set.
            response = _api.ReadData(_readCommand, _parms.OtpBlockMap, 0x2, (uint)_otpPages, 1, dataSlice.Data, nandLayout);
            if (response.Fail)
            {
                throw new ViperException(ErrorCodes.Read, $"Read: DUT{_parms.DutId} Read Error at SliceOffset: 0x{dataSlice.SliceOffset:X} - {response.ResponseString}");
            }

            #region Set/Get feature Exit OTP Mode
            // Register 0xB0 is read again rather than reusing the earlier value, so the exit
            // clears 0x40 from its current contents.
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

            if (regReadback != (regvalue & 0xBF))
                throw new ViperException(ErrorCodes.Timeout, "Failed to Enter OTP Mode - OTP-E bit not set !!! ");
            #endregion Set/Get feature setting Exit OTP Mode

            // The command interface is reset last, only after OTP mode has been left successfully.
            _api.ResetCommandInterface();
        }

        public void BeginRange(IMemoryRegion region, long startSliceIndex)
        {
            _currentRegion = region;
            // Offset is the slice index times the area size, e.g. index 1 with 8448 bytes gives
            // 0x2100; the uint cast keeps only the low 32 bits.
            _startOffset = (uint)(startSliceIndex * _size);
        }

        /// <summary>
        /// Nothing to undo here, because Read enters and leaves OTP mode by itself.
        /// </summary>
        public void EndRange()
        {
        }

        public long SliceSize
        {
            get => _size;
            set => _size = value;
        }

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
