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
    /// Programs die 1's OTP pages: BeginRange selects die 1 and enters OTP mode, and EndRange
    /// leaves it.
    /// </summary>
    [Serializable]
    public class OtpWriteOperationDie1 : IConsumeData
    {
        private SpiParameters _parms;
        private IAlgoApi _api;
        private readonly SQspiCommandParameters _writeCommand;
        private readonly string _regionName;
        private long _size;
        private long _otpPages;
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();
        public string Name { get { return string.Format("Program {0}", _regionName); } }

        public bool Optional => true;

        public bool Enabled { get { return enabled; } set { enabled = value; } }

        private bool enabled = true;

        public OtpWriteOperationDie1(IAlgoApi api, SpiParameters parameters, long spareSize, long otpPages, SQspiCommandParameters writeCommand, String regionName)
        {
          
            _parms = parameters;
            _api = api;
            _writeCommand = writeCommand;
            enabled=true;
            _regionName = regionName;
            _size = otpPages * (parameters.PageSize + spareSize);
            _otpPages = otpPages;
        }

        public void BeginRange(IMemoryRegion region, long startSliceIndex)
        {
            //Select die 1
            SQspiCommandParameters die1CmdParams = new SQspiCommandParameters("Select Die 1", 0xC2, 0x01, Cmd0.OneByteCmd, Cmd1.NoSecondCmd, DummyBytes.NoDummyBytes, DataTransferWidth.X1_Width, (uint)0x06120000, 0xC00F, 0);
            spiApiResponse die1Resp = _api.WriteCmdFifoData(die1CmdParams, 0, new byte[] {0x00,});
            spiApiResponse apiResponse;
            byte orgData;
            // Adds 0x40 to register 0xB0 to set the OTP-E bit, then reads the register back to
            // confirm it. The addition assumes bit 6 is clear; if it is already set, the sum
            // carries into bit 7.
            apiResponse = _api.GetFeature(0xB0, out orgData);
            if (apiResponse.Fail) throw new ViperException(ErrorCodes.W25M_OTP_Entry, "Failed to Get Feature at address 0xB0 !!! ");
            apiResponse = _api.SetFeature(0xB0, (byte)(orgData + 0x40));
            if (apiResponse.Fail) throw new ViperException(ErrorCodes.W25M_OTP_Entry, "Failed to Set Feature: OTP-E at address 0xB0 !!! ");
            byte readData;
            apiResponse = _api.GetFeature(0xB0, out readData);
            if (apiResponse.Fail) throw new ViperException(ErrorCodes.W25M_OTP_Entry, "Failed to Get Feature at address 0xB0 !!! ");
            if (readData != (orgData + 0x40)) throw new ViperException(ErrorCodes.W25M_OTP_Entry, "Failed to Enter OTP Mode - OTP-E bit not set !!! ");
        }

        public void BeginWrite(IMultiSlice slice)
        {
            Console.WriteLine("    OtpWriteOperation.BeginWrite()  slice.SliceOffset: 0x{0:X} - slice.NumberofSlices: 0x{1:X} - _otpPages: {2}", slice.SliceOffset, slice.NumberOfSlices, _otpPages);
            Console.WriteLine(" NandLayout Type: {0} ", _parms.Ref.NandLayout.GetType().Name);

            uint nandLayout = Convert.ToUInt32(_parms.Ref.NandLayout);

            // Always writes every OTP page from page 0 through OtpBlockMap, one page per block,
            // whatever offset the slice has.
            spiApiResponse apiResponse = _api.BeginWriteData(_writeCommand, _parms.OtpBlockMap, 0, (uint)_otpPages, 1,  nandLayout);

            if (apiResponse.Fail)
            {
                throw new ViperException(ErrorCodes.DriverEndPageException, string.Format("{0} Program - Address: {1} - {2}", _regionName, slice.SliceOffset, apiResponse.ResponseString));
            }
        }

        public void EndWrite(IMultiSlice slice)
        {
            // Completion of the write is awaited through EndVerifyData with a timeout of 9000.
            spiApiResponse apiResponse = _api.EndVerifyData(9000);

            if (apiResponse.Fail)
            {
 
                throw new ViperException(ErrorCodes.DriverEndPageException, string.Format("{0} Program {1} - Status:0x{2:X8}", _regionName, apiResponse.ResponseString, apiResponse.ResponseValue));
            }
        }
        public void EndRange()
        {
            spiApiResponse apiResponse;
            byte orgData;
            apiResponse = _api.GetFeature(0xB0, out orgData);
            if (apiResponse.Fail) throw new ViperException(ErrorCodes.W25M_OTP_Entry, "Failed to Get Feature at address 0xB0 !!! ");
            // Clears only bit 6 (OTP-E) and confirms it by reading the register back. The
            // exception message still says "Enter".
            apiResponse = _api.SetFeature(0xB0, (byte)(orgData & (0xBF)));
            if (apiResponse.Fail) throw new ViperException(ErrorCodes.W25M_OTP_Entry, "Failed to Set Feature: OTP-E at address 0xB0 !!! ");
            byte readData;
            apiResponse = _api.GetFeature(0xB0, out readData);
            if (apiResponse.Fail) throw new ViperException(ErrorCodes.W25M_OTP_Entry, "Failed to Get Feature at address 0xB0 !!! ");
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

        public bool ModifiesDevice => true;

        public long SliceSize {  get { return _size; } set { _size = value; } }
    }
}
