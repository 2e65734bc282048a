/*
 * Checks that the OTP pages of die 1 read back as 0xFF, exposing one page of 0xFF through
 * RepeatData and the whole area size through RepeatLength. BeginRange selects die 1 with payload
 * 0x00 and sets bit 0x40 of feature register 0xB0, BeginWrite starts the verify, EndWrite collects
 * its result, and EndRange(int[]) clears the bit again. Nothing reselects the die or the mode
 * between these calls, so they must run in that order. Each failed step throws a ViperException,
 * and a throw skips the steps after it.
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
    public class OtpBlankCheckOperationDie1 : IRepeatDataV3
    {
        private SpiParameters _parms;
        private IAlgoApi _api;
        /// <summary>
        /// Holds one page of 0xFF bytes built in the constructor and returned by RepeatData; the
        /// RepeatData and RepeatLength setters discard writes, so neither the pattern nor its
        /// length can be replaced from outside.
        /// </summary>
        private byte[]? buffer;
        private readonly SQspiCommandParameters _readCommand;
        private readonly string _regionName;

        /// <summary>
        /// Holds the whole OTP area in bytes and backs both SliceSize and RepeatLength, so setting
        /// SliceSize also changes RepeatLength.
        /// </summary>
        private long _size;
        private long _otpPages;

        private bool _enabled = true;
        public bool Optional => true;

        public bool Enabled
        {
            get => _enabled;
            set => _enabled = value;
        }

        public string Name => "Blank Check OTP";

        public bool ModifiesDevice => false;

        public long SliceSize
        {
            get => _size;
            set => _size = value;
        }

        public OtpBlankCheckOperationDie1(IAlgoApi api, SpiParameters parameters, long spareSize, long otpPages, SQspiCommandParameters readCommand, string regionName)
        {
            this._parms = parameters;
            this._api = api;
            this._readCommand = readCommand;
            Enabled = true;

            this._regionName = regionName;
            // Pages times page plus spare, e.g. 4 × (2048 + 64) = 8448 bytes, while the buffer
            // below holds only PageSize bytes.
            this._size = (parameters.PageSize + spareSize) * otpPages;
            this._otpPages = otpPages;

            buffer = new byte[this._parms.PageSize];
            for (int i = 0; i < this._parms.PageSize; i++)
                buffer[i] = 0xFF;
        }

        public void BeginRange(IMemoryRegion region, long startSliceIndex)
        {
            #region Select Die 1
            SQspiCommandParameters dieCommand = new
            SQspiCommandParameters("Select Die 1", 0xC2, 1, Cmd0.OneByte1BitNoAddr, Cmd1.NotInUse, DummyBytes.NoDummyByte, DataTransferWidth.OneBit, 0x06100000, 0x0000C00F, 0x00);
            // A failed die select throws before the feature register steps that follow.
            var dieResponse = _api.WriteCmdFifoData(dieCommand, 0, new byte[] { 0x00 });
            if (dieResponse.Fail) throw new ViperException(ErrorCodes.Timeout, "Failed to Select Die 1 !!! ");
            #endregion Select Die 1

            #region Set/Get feature setting Enter OTP Mode
            // Read-modify-write: the current register value is read first so that only bit 0x40
            // changes and the other bits keep their state.
            var response = _api.GetFeature(0xB0, out byte regvalue);
            if (response.Fail)
                throw new ViperException(ErrorCodes.Timeout, "Failed to Get Feature at address 0xB0 !!! ");

            response = _api.SetFeature(0xB0, (byte)(regvalue | 0x40));
            if (response.Fail)
                throw new ViperException(ErrorCodes.Timeout, "Failed to Set Feature: OTP-E at address 0xB0 !!! ");

            response = _api.GetFeature(0xB0, out byte regReadback);
            if (response.Fail)
                throw new ViperException(ErrorCodes.Timeout, "Failed to Get Feature at address 0xB0 !!! ");

            // The readback must equal the value written, e.g. 0x10 becomes 0x50; otherwise the
            // range stops here and no verify is started.
            if (regReadback != (regvalue | 0x40))
                throw new ViperException(ErrorCodes.Timeout, "Failed to Enter OTP Mode - OTP-E bit not set !!! ");
            #endregion Set/Get feature setting Enter OTP Mode
        }

        public void BeginWrite(IMultiSlice slice)
        {
            var nandLayout = Convert.ToUInt32(_parms.Ref.NandLayout);
            // Starts a verify of every OTP page from page 0 with the read command, whatever slice
            // is passed; the slice offset only labels the error.
            var response = _api.BeginVerifyData(_readCommand, _parms.OtpBlockMap, 0, (uint)_otpPages, 1, nandLayout);
            if (response.Fail)
            {
                throw new ViperException(ErrorCodes.Verify, $"OTP Blank Check - Page: {slice.SliceOffset} - {response.ResponseString}");
            }
        }

        public void EndWrite(IMultiSlice slice)
        {
            // Waits for the verify started in BeginWrite, passing 9000 as the timeout; a failed
            // result is thrown with the Erase error code.
            var response = _api.EndVerifyData(timeout: 9000);
            if (response.Fail)
            {
                throw new ViperException(ErrorCodes.Erase, $"{_regionName} Blank Check {response.ResponseString}");
            }
        }

        public void EndRange()
        {
            // Always throws, so callers must use EndRange(int[]) to leave OTP mode.
            throw new NotSupportedException();
        }

        /// <summary>
        /// Clears bit 0x40 of register 0xB0 on the die selected in BeginRange, with the same read,
        /// write and readback pattern used to set it.
        /// </summary>
        public void EndRange(int[] rangeCrcs)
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
        /// Validate and Test report false without checking anything; Get and Put return null.
        /// </summary>
        public bool Validate(Collection<DriverValidationError> errors)
        {
            return false;
        }

        public long RepeatLength
        {
            get => _size;
            set { }
        }

        public byte[] RepeatData
        {
            get => buffer;
            set { }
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
