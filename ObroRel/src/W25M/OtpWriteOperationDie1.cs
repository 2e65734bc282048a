/*
 * Programs all OTP pages of die 1 in one pass. BeginRange selects die 1, then sets bit 0x40 of
 * feature register 0xB0 by read-modify-write and confirms it by reading back. BeginWrite starts a
 * write of every OTP page through OtpBlockMap, EndWrite waits for it, and EndRange clears the bit
 * the same way. The bit stays set from BeginRange until EndRange, so calls must come in that
 * order. Each chip failure throws a ViperException.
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
    public class OtpWriteOperationDie1 : IConsumeData
    {
        private SpiParameters _parms;
        private IAlgoApi _api;
        private readonly SQspiCommandParameters _writeCommand;
        private readonly string _regionName;

        /// <summary>
        /// Bytes in one slice, covering all OTP pages with their spare.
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

        public bool ModifiesDevice => true;

        public long SliceSize
        {
            get => _size;
            set => _size = value;
        }

        public OtpWriteOperationDie1(IAlgoApi api, SpiParameters parameters, long spareSize, long otpPages, SQspiCommandParameters writeCommand, string regionName)
        {
            this._parms = parameters;
            this._api = api;
            this._writeCommand = writeCommand;
            this.enabled = true;

            this._regionName = regionName;
            // Example: 4 OTP pages of 2048 + 64 bytes give 8448 bytes, the same size the OTP
            // region is built with, so the region is one slice.
            this._size = otpPages * (parameters.PageSize + spareSize);
            this._otpPages = otpPages;
        }

        public void BeginRange(IMemoryRegion region, long startSliceIndex)
        {
            #region Select Die 1
            SQspiCommandParameters dieCommand = new
                SQspiCommandParameters("Select Die 1", 0xC2, 1, Cmd0.OneByte1BitNoAddr, Cmd1.NotInUse, DummyBytes.NoDummyByte, DataTransferWidth.OneBit, 0x06100000, 0x0000C00F, 0x00);
            // Payload 0x00 selects die 1. A failed select throws.
            var dieResponse = _api.WriteCmdFifoData(dieCommand, 0, new byte[] { 0x00 });
            if (dieResponse.Fail) throw new ViperException(ErrorCodes.Timeout, "Failed to Select Die 1 !!! ");
            #endregion Select Die 1

            #region Set/Get feature setting Enter OTP Mode
            // Read first so that entering OTP mode keeps the register's other bits.
            var response = _api.GetFeature(0xB0, out byte regvalue);
            if (response.Fail)
                throw new ViperException(ErrorCodes.Timeout, "Failed to Get Feature at address 0xB0 !!! ");

            // Example: a read of 0x10 is written back as 0x50.
            response = _api.SetFeature(0xB0, (byte)(regvalue | 0x40));
            if (response.Fail)
                throw new ViperException(ErrorCodes.Timeout, "Failed to Set Feature: OTP-E at address 0xB0 !!! ");

            response = _api.GetFeature(0xB0, out byte regReadback);
            if (response.Fail)
                throw new ViperException(ErrorCodes.Timeout, "Failed to Get Feature at address 0xB0 !!! ");

            // The readback must equal the written value exactly, so a change to any other bit also
            // fails.
            if (regReadback != (regvalue | 0x40))
                throw new ViperException(ErrorCodes.Timeout, "Failed to Enter OTP Mode - OTP-E bit not set !!! ");
            #endregion Set/Get feature setting Enter OTP Mode
        }

        public void BeginWrite(IMultiSlice slice)
        {
            Console.WriteLine("    OtpWriteOperation.BeginWrite()  slice.SliceOffset: 0x{0:X} - slice.NumberofSlices: 0x{1:X} - _otpPages: {2}", slice.SliceOffset, slice.NumberOfSlices, _otpPages);
            Console.WriteLine(" NandLayout Type: {0} ", _parms.Ref.NandLayout.GetType().Name);

            var nandLayout = Convert.ToUInt32(_parms.Ref.NandLayout);
            // Always starts at OTP map index 0 and writes _otpPages pages; the slice offset
            // appears only in the error text.
            var response = _api.BeginWriteData(_writeCommand, _parms.OtpBlockMap, 0, (uint)_otpPages, 1, nandLayout);
            if (response.Fail)
            {
                throw new ViperException(ErrorCodes.Program, $"{_regionName} Program - Address: {slice.SliceOffset} - {response.ResponseString}");
            }
        }

        public void EndWrite(IMultiSlice slice)
        {
            // Waits, with 9000 as timeout, for the write started in BeginWrite; the status value
            // goes into the error text.
            var response = _api.EndVerifyData(9000);
            if (response.Fail)
            {
                throw new ViperException(ErrorCodes.Program, $"{_regionName} Program {response.ResponseString} - Status:0x{response.ResponseValue:X8}");
            }
        }

        /// <summary>
        /// Clears bit 0x40 and confirms it by reading back. Skipped if BeginWrite or EndWrite
        /// threw, which leaves OTP mode on. The exception message still says "Enter".
        /// </summary>
        public void EndRange()
        {
            #region Set/Get feature Exit OTP Mode
            var response = _api.GetFeature(0xB0, out byte regvalue);
            if (response.Fail)
                throw new ViperException(ErrorCodes.Timeout, "Failed to Get Feature at address 0xB0 !!! ");

            // 0xBF clears only bit 0x40; e.g. 0x50 becomes 0x10.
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
        /// Validate, Test, Get and Put do nothing and return false or null.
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
