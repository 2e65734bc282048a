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
    /// Blank check of the die 2 OTP pages against 0xFF. Differs from the die 1 version only in the
    /// die select payload. BeginRange selects the die and enters OTP mode, BeginWrite starts the
    /// verify, EndWrite collects its result, and EndRange(int[]) leaves OTP mode. These calls must
    /// keep this order, or the verify runs outside OTP mode or on the wrong die.
    /// </summary>
    [Serializable]
    public class OtpBlankCheckOperationDie2 : IRepeatDataV3
    {
        private SpiParameters _parms;
        private IAlgoApi _api;
        private byte[]? buffer;
        private readonly SQspiCommandParameters _readCommand;
        private readonly string _regionName;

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

        /// <summary>
        /// RepeatLength covers the whole area including spare, while the buffer holds one page of
        /// 0xFF.
        /// </summary>
        public OtpBlankCheckOperationDie2(IAlgoApi api, SpiParameters parameters, long spareSize, long otpPages, SQspiCommandParameters readCommand, string regionName)
        {
            this._parms = parameters;
            this._api = api;
            this._readCommand = readCommand;
            Enabled = true;

            this._regionName = regionName;
            // The region size counts page plus spare bytes for every OTP page. Example: page 2048,
            // spare 64 and 10 pages give 21120.
            this._size = (parameters.PageSize + spareSize) * otpPages;
            this._otpPages = otpPages;

            // One page of 0xFF, the erased NAND value, is repeated across the checked range.
            // It holds only the main page bytes, not the spare area.
            buffer = new byte[this._parms.PageSize];
            for (int i = 0; i < this._parms.PageSize; i++)
                buffer[i] = 0xFF;
        }

        /// <summary>
        /// Selects die 2 and enters OTP mode. This must precede BeginWrite.
        /// </summary>
        public void BeginRange(IMemoryRegion region, long startSliceIndex)
        {
            #region Select Die 2
            SQspiCommandParameters dieCommand = new
            SQspiCommandParameters("Select Die 2", 0xC2, 1, Cmd0.OneByte1BitNoAddr, Cmd1.NotInUse, DummyBytes.NoDummyByte, DataTransferWidth.OneBit, 0x06100000, 0x0000C00F, 0x00);
            // Payload 0x01 chooses die 2. A failed select throws.
            var dieResponse = _api.WriteCmdFifoData(dieCommand, 0, new byte[] { 0x01 });
            if (dieResponse.Fail) throw new ViperException(ErrorCodes.Timeout, "Failed to Select Die 2 !!! ");
            #endregion Select Die 2

            #region Set/Get feature setting Enter OTP Mode
            var response = _api.GetFeature(0xB0, out byte regvalue);
            if (response.Fail)
                throw new ViperException(ErrorCodes.Timeout, "Failed to Get Feature at address 0xB0 !!! ");

            // OR with 0x40 sets only the OTP-E bit and keeps the other bits of feature register
            // 0xB0. Example: 0x10 becomes 0x50.
            response = _api.SetFeature(0xB0, (byte)(regvalue | 0x40));
            if (response.Fail)
                throw new ViperException(ErrorCodes.Timeout, "Failed to Set Feature: OTP-E at address 0xB0 !!! ");

            response = _api.GetFeature(0xB0, out byte regReadback);
            if (response.Fail)
                throw new ViperException(ErrorCodes.Timeout, "Failed to Get Feature at address 0xB0 !!! ");

            // Succeeds only if the readback equals the pre-set value with bit 0x40 added, so any
            // other bit in 0xB0 changing between the write and the read also fails the entry.
            if (regReadback != (regvalue | 0x40))
                throw new ViperException(ErrorCodes.Timeout, "Failed to Enter OTP Mode - OTP-E bit not set !!! ");
            #endregion Set/Get feature setting Enter OTP Mode
        }

        public void BeginWrite(IMultiSlice slice)
        {
            var nandLayout = Convert.ToUInt32(_parms.Ref.NandLayout);
            // The compare covers all OTP pages from page 0, regardless of the slice. The offset
            // appears only in the error text.
            var response = _api.BeginVerifyData(_readCommand, _parms.OtpBlockMap, 0, (uint)_otpPages, 1, nandLayout);
            if (response.Fail)
            {
                throw new ViperException(ErrorCodes.Verify, $"OTP Blank Check - Page: {slice.SliceOffset} - {response.ResponseString}");
            }
        }

        public void EndWrite(IMultiSlice slice)
        {
            // 9000 is passed as the wait value for the verify started in BeginWrite. A failure
            // here means the area is not blank, not a command error.
            // A failed blank check is reported with the Erase error code, not Verify.
            var response = _api.EndVerifyData(timeout: 9000);
            if (response.Fail)
            {
                throw new ViperException(ErrorCodes.Erase, $"{_regionName} Blank Check {response.ResponseString}");
            }
        }

        /// <summary>
        /// This overload throws; exiting OTP mode happens in EndRange(int[]). It throws so that no
        /// caller can skip that step.
        /// </summary>
        public void EndRange()
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// The CRCs are not used. This clears bit 0x40 and confirms the register by reading back.
        /// </summary>
        public void EndRange(int[] rangeCrcs)
        {
            #region Set/Get feature Exit OTP Mode
            var response = _api.GetFeature(0xB0, out byte regvalue);
            if (response.Fail)
                throw new ViperException(ErrorCodes.Timeout, "Failed to Get Feature at address 0xB0 !!! ");

            // AND with 0xBF clears only bit 0x40 and leaves the rest. Example: 0x50 becomes 0x10.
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
