/*
 * Verifies the OTP pages of die 1. BeginRange selects die 1 with data byte 0x00, reads feature
 * register 0xB0, sets bit 0x40 and checks the read-back. EndRange(int[]) then clears that bit with
 * the same read, write and confirm steps. Between them, BeginWrite starts one hardware verify
 * covering every OTP page listed in OtpBlockMap, and EndWrite waits for it and throws on failure.
 * SliceSize is the whole OTP area (pages times page-plus-spare length), so one slice covers all of
 * it.
 */
using System;
using System.Collections.ObjectModel;
using AlgoSpiNandPhy;
using DataIO.Logger;
using DataIO.Viper.DriverInterface.Driver;
using ViperExceptions;
using AlgoBase;
using AlgoFoundation;

namespace ObroRel.W25M
{
    /// <summary>
    /// Verifies die 1's OTP pages inside an OTP-mode bracket, in the same way as
    /// OtpWriteOperationDie1.
    /// </summary>
    [Serializable]
    public class OtpVerifyOperationDie1 : IConsumeDataV3
    {
        private SpiParameters _parms;
        private IAlgoApi _api;
        private readonly SQspiCommandParameters _verifyCommand;        
        private readonly string _regionName;
        /// <summary>
        /// Bytes in the whole OTP area, which is the slice length.
        /// </summary>
        private long _size;
        /// <summary>
        /// Number of OTP pages, passed to each verify as the count.
        /// </summary>
        private long _otpPages;
        public bool Optional => true;

        public bool Enabled { get { return _enabled; } set { _enabled = value; } }

        public string Name => "Verify";

        public bool ModifiesDevice => false;

        public long SliceSize { get { return _size; } set { _size = value; } }

        public OtpVerifyOperationDie1(IAlgoApi api, SpiParameters parameters, long spareSize, long otpPages, SQspiCommandParameters readCommand, string regionName)
        {           
            
            _parms = parameters;
            _api = api;
            // The constructor argument named readCommand is stored as the verify command.
            _verifyCommand = readCommand;
            _enabled = true;
            _regionName = regionName;
            // For example, 4 OTP pages of 2048 + 64 bytes give 4 * 2112 = 8448 bytes.
            _size = otpPages * (parameters.PageSize + spareSize);
            _otpPages = otpPages;
        }

        private bool _enabled = true;


        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        public void BeginRange(IMemoryRegion region, long startSliceIndex)
        {
            //Select die 1
            SQspiCommandParameters die1CmdParams = new SQspiCommandParameters("Select Die 1", 0xC2, 0x01, Cmd0.OneByte1BitNoAddr, Cmd1.NotInUse, DummyBytes.NoDummyByte, DataTransferWidth.OneBit, 0x06120000, 0xC00F, 0);
            spiApiResponse die1Resp = _api.WriteCmdFifoData(die1CmdParams, 0, new byte[] {
                0x00,
            });
            if (die1Resp.Fail) throw new ViperException(ErrorCodes.W25M_OTP_Entry, "Failed to Select Die 1 !!! ");
            spiApiResponse apiResponse;
            byte orgData;
            // The original value is kept so that only bit 6 changes and the read-back can be
            // compared exactly.
            apiResponse = _api.GetFeature(0xB0, out orgData);
            if (apiResponse.Fail) throw new ViperException(ErrorCodes.W25M_OTP_Entry, "Failed to Get Feature at address 0xB0 !!! ");
            // Sets OTP-E by OR with 0x40, leaving the other feature bits unchanged, then reads the
            // register back to confirm.
            apiResponse = _api.SetFeature(0xB0, (byte)(orgData | 0x40));
            if (apiResponse.Fail) throw new ViperException(ErrorCodes.W25M_OTP_Entry, "Failed to Set Feature: OTP-E at address 0xB0 !!! ");
            byte readData;
            apiResponse = _api.GetFeature(0xB0, out readData);
            if (apiResponse.Fail) throw new ViperException(ErrorCodes.W25M_OTP_Entry, "Failed to Get Feature at address 0xB0 !!! ");
            // If the read-back differs in any bit, not only bit 6, it counts as a failure to enter
            // OTP mode.
            if (readData != (orgData | 0x40)) throw new ViperException(ErrorCodes.W25M_OTP_Entry, "Failed to Enter OTP Mode - OTP-E bit not set !!! ");
        }

        public void BeginWrite(IMultiSlice slice)
        {
            uint nandLayout = Convert.ToUInt32(_parms.Ref.NandLayout);
            spiApiResponse apiResponse;
            // Verifies all OTP pages from page 0 through OtpBlockMap, one page per block, whatever
            // offset the slice has.
            apiResponse = _api.BeginVerifyData(_verifyCommand, _parms.OtpBlockMap, 0, (uint)_otpPages, 1, nandLayout);
            if (apiResponse.Fail)
            {
                // The message reports slice.SliceOffset, although the verify always starts at page
                // 0.
                throw new ViperException(ErrorCodes.W25M_Verify_Failed, string.Format("OTP Verify - Page: {0} - {1}", slice.SliceOffset, apiResponse.ResponseString));
            }
        }

        public void EndWrite(IMultiSlice slice)
        {
            // Waits for the verify that BeginWrite started, passing 9000 as the timeout argument.
            // If this throws, bit 6 of 0xB0 is still set.
            spiApiResponse apiResponse = _api.EndVerifyData(9000);

            if (apiResponse.Fail)
            {
                throw new ViperException(ErrorCodes.W25M_Verify_Failed, string.Format("OTP Verify {0}", apiResponse.ResponseString));
            }
        }

        public void EndRange()
        {
            // Only EndRange(int[]) is supported, and this overload throws.
            throw new NotSupportedException();
        }

        /// <summary>
        /// OTP mode is left here, so if a failure skips this call, die 1 stays in OTP mode.
        /// </summary>
        public void EndRange(int[] rangeCrcs)
        {
            spiApiResponse apiResponse;
            byte orgData;
            // The CRC array is ignored. The register is read again here rather than reusing the
            // value from BeginRange, so any bits changed in between are preserved.
            apiResponse = _api.GetFeature(0xB0, out orgData);
            if (apiResponse.Fail) throw new ViperException(ErrorCodes.W25M_OTP_Entry, "Failed to Get Feature at address 0xB0 !!! ");
            // Clears bit 6 and keeps every other bit of the register, then reads it back to
            // confirm.
            apiResponse = _api.SetFeature(0xB0, (byte)(orgData & (0xBF)));
            if (apiResponse.Fail) throw new ViperException(ErrorCodes.W25M_OTP_Entry, "Failed to Set Feature: OTP-E at address 0xB0 !!! ");
            byte readData;
            apiResponse = _api.GetFeature(0xB0, out readData);
            if (apiResponse.Fail) throw new ViperException(ErrorCodes.W25M_OTP_Entry, "Failed to Get Feature at address 0xB0 !!! ");
            // The read-back must equal the cleared value in every bit.
            if (readData != (orgData & (0xBF))) throw new ViperException(ErrorCodes.W25M_OTP_Entry, "Failed to Enter OTP Mode - OTP-E bit not set !!! ");
        }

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
