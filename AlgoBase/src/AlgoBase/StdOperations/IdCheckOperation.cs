/*
 * Confirms that the attached SPI NAND device is the expected part. Run first applies the
 * blank-page skip and allowed bit-error settings and resets the command interface. It then sends a
 * reset command and reads the ID with command 0x9F, comparing it byte for byte with ChipId. Last,
 * it reads the feature register at 0xB0 and sets its low bit when quad mode is enabled. Each
 * failed step throws a ViperException with OperationError, so later steps only run on a matching
 * device.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using AlgoFoundation;
using AlgoSpiNandPhy;
using DataIO.Logger;
using DataIO.Viper.DriverInterface.Driver;
using Debug = System.Diagnostics.Debug;
using ViperExceptions;


namespace AlgoBase.StdOperations
{
    [Serializable]
    public class IdCheckOperation : IRun
    {
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        private IAlgoApi _api;
        private SpiParameters _parms;


        public bool Optional => false;
        public bool Enabled { get { return _enabled; } set { _enabled = value; } }
        public string Name => "ID Check";

        public bool ModifiesDevice => false;

        public bool RunSerial => false;

        private bool _enabled = true;


        public IdCheckOperation(IAlgoApi api, SpiParameters parameters)
        {
            _api = api;
            _parms = parameters;
        }

        public void Run()
        {
            _api.SetSkipBlankPageFlag(_parms.Ref.SkipProgrammingBlankPage);
            _api.ErrorBitSelection = _parms.Ref.AllowedBitErrorsPerPage;
            _api.ResetCommandInterface();

            // Get device ID, confirm it is correct
            uint idSize = (uint)_parms.ChipId.Length;
            // The expected ID length sets how many bytes are read, so an empty ChipId is rejected
            // before any command goes to the device.
            if (idSize == 0)
                throw new ViperException(ErrorCodes.OperationError, "Device ID Error -  ChipId buffer is empty ");

            // Send Reset Command (0xFF), wait 1 msec
            spiApiResponse resp = _api.SendCommand(0xff);
            if (resp.Fail)
                throw new ViperException(ErrorCodes.OperationError, "Failed to send Reset Command.");
            System.Threading.Thread.Sleep(1);

            // Define command to get device ID
            SQspiCommandParameters getIdCommand = new SQspiCommandParameters(
                "Read ID ", 0x9f, 0x20, Cmd0.OneByte1BitNoAddr, Cmd1.NotInUse, DummyBytes.Dummy1ByteWidth1Bit, DataTransferWidth.OneBit);


            byte[] chip_Id;

            // retrieve Id from device
            resp = _api.ReadDataFifo(getIdCommand, 0, idSize, out chip_Id);

            // The ID is logged before the response is checked, so the bytes read appear in the log
            // even when the read failed.
            Logger.Info(_api.CreateStringFromBuffer("Device ID: ", chip_Id));
            if (resp.Fail)
                throw new ViperException(ErrorCodes.OperationError, $"Device ID Error !!! ");

            // The length is checked before the content, so a short or long read gets its own error
            // message.
            if (chip_Id.Length != idSize)
                throw new ViperException(ErrorCodes.OperationError, $"Device ID Error - unexpected ID length from device - {chip_Id.Length} !!! ");

            if (!chip_Id.SequenceEqual(_parms.ChipId))
                throw new ViperException(ErrorCodes.OperationError, $"Device ID Error -  {_api.CreateStringFromBuffer("Expected: ", _parms.ChipId)} -  {_api.CreateStringFromBuffer("From Chip: ", chip_Id)} !!! ");

            // set the device to Quad Mode if needed
            
             byte status;
             // The register is read even when quad mode is off, so a failing feature read stops
             // the run in both cases.
             resp = _api.GetFeature(0xB0, out status);
             if (resp.Fail)
                 throw new ViperException(ErrorCodes.OperationError, $"Failed to Get Feature at address 0xB0 !!! ");
             if (_parms.EnableQuadMode)
             {
                 // Bit 0 clear means the bit is off, and adding 1 then sets exactly that bit:
                 // status 0x10 becomes 0x11. When the bit is already set, no write is made.
                 if ((status & 0b01) != 1)
                 {
                     resp = _api.SetFeature(0xB0, (byte)(status + 1));
                     if (resp.Fail)
                         throw new ViperException(ErrorCodes.OperationError, $"Failed to set QUAD BIT !!! ");
                 }
             }
        }

        /// <summary>
        /// Validate and Test return false, and the data and message members return null.
        /// </summary>
        public bool Validate(Collection<DriverValidationError> errors)
        {
            return false;
        }

        public virtual bool Test(Collection<DriverValidationError> errors)
        {
            return false; // Test operation not yet supported
        }

        public byte[] GetData(byte[] dat) { return null; }
        public byte[] PutData(byte[] dat) { return null; }
        public string Get(string msg) { return null; }
        public string Put(string cmd) { return null; }
    }
}
