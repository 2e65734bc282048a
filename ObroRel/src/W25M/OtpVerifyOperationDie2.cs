/*
 * Verifies the OTP pages of die 2 against expected data with a hardware compare spread over four
 * calls. BeginRange selects die 2 and sets bit 0x40 of feature register 0xB0, BeginWrite starts
 * the compare over the whole OTP area, EndWrite waits for its result, and EndRange(int[]) clears
 * the bit again. The die selection and OTP mode persist on the chip between these calls, so they
 * must run in that order. A throw before EndRange(int[]) leaves OTP mode set.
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
    /// Compares the OTP pages of die 2 against the expected data using the read command.
    /// </summary>
    [Serializable]
    public class OtpVerifyOperationDie2 : IConsumeDataV3
    {
        /// <summary>
        /// Supplies the OTP block map and the NAND layout that BeginWrite passes to the compare.
        /// </summary>
        private SpiParameters _parms;
        private IAlgoApi _api;
        private readonly SQspiCommandParameters _verifyCommand;
        private readonly string _regionName;

        /// <summary>
        /// The whole OTP area in bytes. SliceSize reads and writes it, so one slice covers every
        /// page.
        /// </summary>
        private long _size;
        /// <summary>
        /// The page count handed to the compare. It is kept apart from _size, so changing SliceSize
        /// does not change how many pages are compared.
        /// </summary>
        private long _otpPages;

        private bool _enabled = true;
        public bool Optional => true;

        public bool Enabled
        {
            get => _enabled;
            set => _enabled = value;
        }

        public string Name => "Verify";

        public bool ModifiesDevice => false;

        public long SliceSize
        {
            get => _size;
            set => _size = value;
        }

        /// <summary>
        /// The read command passed in is used as the verify command.
        /// </summary>
        public OtpVerifyOperationDie2(IAlgoApi api, SpiParameters parameters, long spareSize, long otpPages, SQspiCommandParameters readCommand, string regionName)
        {
            this._parms = parameters;
            this._api = api;
            this._verifyCommand = readCommand;
            this._enabled = true;

            this._regionName = regionName;
            // Page plus spare bytes for each OTP page. Example: 4 pages of 2048 + 128 bytes give
            // 8704.
            this._size = otpPages * (parameters.PageSize + spareSize);
            this._otpPages = otpPages;
        }

        /// <summary>
        /// Selects die 2 and enters OTP mode. Must happen before BeginWrite starts the compare.
        /// </summary>
        public void BeginRange(IMemoryRegion region, long startSliceIndex)
        {
            #region Select Die 2
            SQspiCommandParameters dieCommand = new
                SQspiCommandParameters("Select Die 2", 0xC2, 1, Cmd0.OneByte1BitNoAddr, Cmd1.NotInUse, DummyBytes.NoDummyByte, DataTransferWidth.OneBit, 0x06100000, 0x0000C00F, 0x00);
            // Payload 0x01 selects die 2. A failed select throws.
            var dieResponse = _api.WriteCmdFifoData(dieCommand, 0, new byte[] { 0x01 });
            if (dieResponse.Fail) throw new ViperException(ErrorCodes.Timeout, "Failed to Select Die 2 !!! ");
            #endregion Select Die 2

            #region Set/Get feature setting Enter OTP Mode
            // This value is the base for both the new register value and the read-back check
            // below.
            var response = _api.GetFeature(0xB0, out byte regvalue);
            if (response.Fail)
                throw new ViperException(ErrorCodes.Timeout, "Failed to Get Feature at address 0xB0 !!! ");

            // OR with 0x40 sets only that bit and keeps the rest. Example: 0x18 becomes 0x58.
            response = _api.SetFeature(0xB0, (byte)(regvalue | 0x40));
            if (response.Fail)
                throw new ViperException(ErrorCodes.Timeout, "Failed to Set Feature: OTP-E at address 0xB0 !!! ");

            response = _api.GetFeature(0xB0, out byte regReadback);
            if (response.Fail)
                throw new ViperException(ErrorCodes.Timeout, "Failed to Get Feature at address 0xB0 !!! ");

            // An exact match is required, so any other bit changing between the write and the
            // read-back also fails.
            if (regReadback != (regvalue | 0x40))
                throw new ViperException(ErrorCodes.Timeout, "Failed to Enter OTP Mode - OTP-E bit not set !!! ");
            #endregion Set/Get feature setting Enter OTP Mode
        }

        public void BeginWrite(IMultiSlice slice)
        {
            // NandLayout is converted to uint and passed as the last argument of the compare.
            var nandLayout = Convert.ToUInt32(_parms.Ref.NandLayout);
            // Compares all _otpPages pages from page 0 in one pass.
            var response = _api.BeginVerifyData(_verifyCommand, _parms.OtpBlockMap, 0, (uint)_otpPages, 1, nandLayout);
            if (response.Fail)
            {
                // A failure to start uses the same Verify code as a failed result in EndWrite.
                // Only the message text tells the two apart.
                throw new ViperException(ErrorCodes.Verify, $"OTP Verify - Page: {slice.SliceOffset} - {response.ResponseString}");
            }
        }

        public void EndWrite(IMultiSlice slice)
        {
            // Waits up to 9000. A mismatch is reported with the Verify error code.
            var response = _api.EndVerifyData(timeout: 9000);
            // The status from the wait on the compare started in BeginWrite decides pass or fail
            // here.
            if (response.Fail)
            {
                throw new ViperException(ErrorCodes.Verify, $"OTP Verify {response.ResponseString}");
            }
        }

        /// <summary>
        /// OTP mode is left only through the overload that takes range CRCs; this one throws.
        /// </summary>
        public void EndRange()
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// The CRC array is not used. This only clears bit 0x40 and checks it by reading back.
        /// </summary>
        public void EndRange(int[] rangeCrcs)
        {
            #region Set/Get feature Exit OTP Mode
            // A fresh value is read here instead of reusing the BeginRange value, so bits changed
            // since then are kept.
            var response = _api.GetFeature(0xB0, out byte regvalue);
            if (response.Fail)
                throw new ViperException(ErrorCodes.Timeout, "Failed to Get Feature at address 0xB0 !!! ");

            // AND with 0xBF clears only bit 0x40. Example: 0x58 becomes 0x18.
            response = _api.SetFeature(0xB0, (byte)(regvalue & 0xBF));
            if (response.Fail)
                throw new ViperException(ErrorCodes.Timeout, "Failed to Set Feature: OTP-E at address 0xB0 !!! ");

            response = _api.GetFeature(0xB0, out byte regReadback);
            if (response.Fail)
                throw new ViperException(ErrorCodes.Timeout, "Failed to Get Feature at address 0xB0 !!! ");

            // A mismatch throws, and OTP mode may then still be set on die 2.
            if (regReadback != (regvalue & 0xBF))
                throw new ViperException(ErrorCodes.Timeout, "Failed to Enter OTP Mode - OTP-E bit not set !!! ");
            #endregion Set/Get feature Exit OTP Mode
        }

        /// <summary>
        /// Returns false without adding anything to errors. Test below does the same.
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
