/*
 * Programs the OTP pages of die 2 through four calls that must run in order: BeginRange selects
 * die 2 and sets bit 0x40 of feature register 0xB0, confirming it by readback; BeginWrite starts
 * programming all OTP pages with the write command; EndWrite waits for the result; EndRange clears
 * the bit and confirms it. The later calls rely on the die and mode set in BeginRange and do not
 * reselect them. Each failed step throws a ViperException, and a throw skips the steps after it,
 * including the exit from OTP mode.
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
    public class OtpWriteOperationDie2 : IConsumeData
    {
        private SpiParameters _parms;
        private IAlgoApi _api;
        private readonly SQspiCommandParameters _writeCommand;
        private readonly string _regionName;

        /// <summary>
        /// Whole OTP area in bytes including spare, e.g. 4 × (2048 + 64) = 8448; SliceSize reads
        /// and writes it.
        /// </summary>
        private long _size;
        private long _otpPages;

        private bool enabled = true;
        public string Name => $"Program {_regionName}";
        public bool Optional => true;

        public bool Enabled
        {
            get => enabled;
            set => enabled = value;
        }

        /// <summary>
        /// True here, whereas the read and blank check operations report false.
        /// </summary>
        public bool ModifiesDevice => true;

        public long SliceSize
        {
            get => _size;
            set => _size = value;
        }

        public OtpWriteOperationDie2(IAlgoApi api, SpiParameters parameters, long spareSize, long otpPages, SQspiCommandParameters writeCommand, string regionName)
        {
            this._parms = parameters;
            this._api = api;
            this._writeCommand = writeCommand;
            this.enabled = true;

            this._regionName = regionName;
            this._size = otpPages * (parameters.PageSize + spareSize);
            this._otpPages = otpPages;
        }

        public void BeginRange(IMemoryRegion region, long startSliceIndex)
        {
            #region Select Die 2
            // Same command values as the other select commands; only the payload picks the die.
            SQspiCommandParameters dieCommand = new
            SQspiCommandParameters("Select Die 2", 0xC2, 1, Cmd0.OneByte1BitNoAddr, Cmd1.NotInUse, DummyBytes.NoDummyByte, DataTransferWidth.OneBit, 0x06100000, 0x0000C00F, 0x00);
            // Payload 0x01 selects die 2. A failed select throws.
            var dieResponse = _api.WriteCmdFifoData(dieCommand, 0, new byte[] { 0x01 });
            if (dieResponse.Fail) throw new ViperException(ErrorCodes.Timeout, "Failed to Select Die 2 !!! ");
            #endregion Select Die 2

            #region Set/Get feature setting Enter OTP Mode
            // Reads 0xB0 first so that setting 0x40 keeps the other bits.
            var response = _api.GetFeature(0xB0, out byte regvalue);
            if (response.Fail)
                throw new ViperException(ErrorCodes.Timeout, "Failed to Get Feature at address 0xB0 !!! ");

            response = _api.SetFeature(0xB0, (byte)(regvalue | 0x40));
            if (response.Fail)
                throw new ViperException(ErrorCodes.Timeout, "Failed to Set Feature: OTP-E at address 0xB0 !!! ");

            response = _api.GetFeature(0xB0, out byte regReadback);
            if (response.Fail)
                throw new ViperException(ErrorCodes.Timeout, "Failed to Get Feature at address 0xB0 !!! ");

            // The set bit must read back, e.g. 0x10 written as 0x50, or the range fails before any
            // programming starts.
            if (regReadback != (regvalue | 0x40))
                throw new ViperException(ErrorCodes.Timeout, "Failed to Enter OTP Mode - OTP-E bit not set !!! ");
            #endregion Set/Get feature setting Enter OTP Mode
        }

        public void BeginWrite(IMultiSlice slice)
        {
            // Console output of the slice offset, the slice count and the page count, plus the
            // runtime type name of NandLayout.
            Console.WriteLine($"    OtpWriteOperation.BeginWrite()  slice.SliceOffset: 0x{slice.SliceOffset:X} - slice.NumberofSlices: 0x{slice.NumberOfSlices:X} - _otpPages: {_otpPages}");
            Console.WriteLine(" NandLayout Type: {0} ", _parms.Ref.NandLayout.GetType().Name);
            var nandLayout = Convert.ToUInt32(_parms.Ref.NandLayout);
            // Starts programming all _otpPages pages from page 0 with the write command, whatever
            // slice is passed; the slice offset only appears in the error text.
            var response = _api.BeginWriteData(_writeCommand, _parms.OtpBlockMap, 0, (uint)_otpPages, 1, nandLayout);
            if (response.Fail)
            {
                throw new ViperException(ErrorCodes.Program, $"{_regionName} Program - Address: {slice.SliceOffset} - {response.ResponseString}");
            }
        }

        public void EndWrite(IMultiSlice slice)
        {
            // Completes the operation started in BeginWrite, passing 9000; a failure throws with
            // the Program code and the status as eight hex digits.
            var response = _api.EndVerifyData(9000);
            if (response.Fail)
            {
                throw new ViperException(ErrorCodes.Program, $"{_regionName} Program {response.ResponseString} - Status:0x{response.ResponseValue:X8}");
            }
        }

        /// <summary>
        /// Leaves OTP mode on the die still selected from BeginRange, so it must come after
        /// EndWrite.
        /// </summary>
        public void EndRange()
        {
            #region Set/Get feature Exit OTP Mode
            var response = _api.GetFeature(0xB0, out byte regvalue);
            if (response.Fail)
                throw new ViperException(ErrorCodes.Timeout, "Failed to Get Feature at address 0xB0 !!! ");

            // AND with 0xBF clears only bit 0x40, e.g. 0x50 becomes 0x10.
            response = _api.SetFeature(0xB0, (byte)(regvalue & 0xBF));
            if (response.Fail)
                throw new ViperException(ErrorCodes.Timeout, "Failed to Set Feature: OTP-E at address 0xB0 !!! ");

            response = _api.GetFeature(0xB0, out byte regReadback);
            if (response.Fail)
                throw new ViperException(ErrorCodes.Timeout, "Failed to Get Feature at address 0xB0 !!! ");

            if (regReadback != (regvalue & 0xBF))
                throw new ViperException(ErrorCodes.Timeout, "Failed to Enter OTP Mode - OTP-E bit not set !!! ");
            #endregion Set/Get feature Exit OTP Mode
        }

        /// <summary>
        /// Validate and Test return false, and Get and Put return null.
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

        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();
    }
}
