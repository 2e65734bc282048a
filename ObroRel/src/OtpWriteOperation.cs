/*
 * Programs the OTP pages of a NAND device as the write step of an OTP memory region. It follows
 * the same range and batch cycle as OtpVerifyOperation but uses write-side CRC. BeginRange enables
 * CrcOnWrite and sets OTP-E (0x40) in feature register 0xB0, checking it by readback. Each
 * BeginWrite starts a batch program through BeginWriteData, and EndWrite waits for the batch to
 * end. EndRange(int[]) clears OTP-E and disables the CRC engine, and _initialized pairs BeginRange
 * with EndRange and is dropped on a batch failure.
 */
using System;
using System.Collections.ObjectModel;
using AlgoBase;
using AlgoFoundation;
using AlgoSpiNandPhy;
using DataIO.Logger;
using DataIO.Viper.DriverInterface.Driver;
using ViperExceptions;

namespace ObroRel
{
    [Serializable]
// ReSharper disable once InconsistentNaming
    public class OtpWriteOperation : IConsumeDataV3
        // ReSharper restore InconsistentNaming
    {
        private SpiParameters _parms;
        private IAlgoApi _api;
        private readonly SQspiCommandParameters _writeCommand;
        private readonly string _regionName;
        private long _size;
        private long _otpPages;

        /// <summary>
        /// This flag is true between BeginRange and EndRange(int[]). BeginRange throws
        /// DriverCurrentState while it is set, and EndRange(int[]) throws the same code while it is
        /// clear.
        /// </summary>
        private bool _initialized;

        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        /// <summary>
        /// The name carries the region name, so the writer of "OTP - Full Memory" is called
        /// "Program OTP - Full Memory".
        /// </summary>
        public string Name => String.Format("Program {0}", _regionName);

        public bool Optional => true;

        private bool enabled = true;

        public bool Enabled
        {
            get => enabled;
            set => enabled = value;
        }

        /// <summary>
        /// This returns true, unlike the verify operation, which reports false.
        /// </summary>
        public bool ModifiesDevice => true;

        public long SliceSize
        {
            get => _size;
            set => _size = value;
        }

        public OtpWriteOperation(IAlgoApi api, SpiParameters parameters, long spareSize, long otpPages, SQspiCommandParameters writeCommand, string regionName)
        {

            _parms = parameters;
            _api = api;
            _writeCommand = writeCommand;
            enabled = true;
            _regionName = regionName;
            // One slice is a page plus spare: 4096 + 128 = 4224 bytes for a full-memory region,
            // and 4096 bytes for a main-only region.
            _size = parameters.PageSize + spareSize;
            _otpPages = otpPages;
            _initialized = false;
        }


        public void BeginRange(IMemoryRegion region, long startSliceIndex)

        {
            if (_initialized)
            {
                throw new ViperException(ErrorCodes.DriverCurrentState, " WRITE: BeginRange has already been called ");
            }


            _initialized = true;
            // CrcOnWrite stays active until EndRange(int[]) or a failed batch switches the engine
            // to DisableSocketCrcEngine.
            _api.SetCrcLoadValue(0, AlgoSpiNandPhy.DutCrcMode.CrcOnWrite);

           

            // Read Feature
            spiApiResponse spir;

            // Only bit 0x40 is OR-ed into the value just read, so the rest of the register is
            // kept. For example, reading 0x18 means 0x58 is written.
            spir = _api.GetFeature(0xB0, out byte regVal);
            if (spir.Fail)
                throw new ViperException(ErrorCodes.DriverRegionProtocolError, "Failed to Get Feature at address 0xB0 !!! ");
           
            // Set Feature: Set OTP mode bit
            spir = _api.SetFeature(0xB0, (byte)(regVal | 0x40));
            if (spir.Fail)
                throw new ViperException(ErrorCodes.DriverRegionWriteFailure, "Failed to Set Feature: OTP-E at address 0xB0 !!! ");
           

            // Verify
            spir = _api.GetFeature(0xB0, out byte regReadback);
            if (spir.Fail)
                throw new ViperException(ErrorCodes.DriverRegionProtocolError, "Failed to Get Feature at address 0xB0 !!! ");
           

            // The readback must equal the written byte exactly. In the example, 0x58 is expected,
            // and any other difference throws DriverRegionVerifyFailure.
            if (regReadback != (regVal | 0x40))
                throw new ViperException(ErrorCodes.DriverRegionVerifyFailure, "Failed to Enter OTP Mode - OTP-E bit not set !!! ");




        }

        public void BeginWrite(IMultiSlice slice)
        {
            System.Console.WriteLine($"    OtpWriteOperation.BeginWrite()  slice.SliceOffset: 0x{slice.SliceOffset:X} - slice.NumberofSlices: 0x{slice.NumberOfSlices:X} - _otpPages: {_otpPages}");
            System.Console.WriteLine(" NandLayout Type: {0} ", _parms.Ref.NandLayout.GetType().Name);
            uint layout = Convert.ToUInt32(_parms.Ref.NandLayout);
            // The slice offset and count are cast to uint and sent together with the OTP page list
            // OtpBlockMap and the write command from the constructor.
            spiApiResponse apiRes =
                _api.BeginWriteData(_writeCommand, _parms.OtpBlockMap, (uint)slice.SliceOffset,
                    (uint)slice.NumberOfSlices, 1u, layout);
            // Before throwing, this disables CRC and clears _initialized so that a new BeginRange
            // is accepted. The message carries the region name, the slice offset and the API
            // response text.
            if (apiRes.Fail)
            {
                _api.SetCrcLoadValue(0, AlgoSpiNandPhy.DutCrcMode.DisableSocketCrcEngine);
                _initialized = false;
                throw new ViperException(ErrorCodes.DriverRegionWriteFailure,
                    string.Format("{0} Program - Address: {1} - {2}",
                        _regionName, slice.SliceOffset, apiRes.ResponseString));
            }
        }

        public void EndWrite(IMultiSlice slice)
        {
            // A failure here resets the same state as in BeginWrite. The message also shows
            // ResponseValue as eight hex digits.
            spiApiResponse apiRes = _api.EndVerifyData(9000u);
            if (apiRes.Fail)
            {
                _api.SetCrcLoadValue(0, AlgoSpiNandPhy.DutCrcMode.DisableSocketCrcEngine);
                _initialized = false;
                throw new ViperException(ErrorCodes.DriverRegionWriteFailure,
                    string.Format("{0} Program {1} - Status:0x{2:X8}", _regionName, apiRes.ResponseString,
                        apiRes.ResponseValue));
            }
        }

        public void EndRange()
        {
            // NO OP since we don't get a CRC putting end range is called by the core
        }

        /// <summary>
        /// This reads 0xB0, clears only bit 0x40 (0x58 becomes 0x18) and requires that exact
        /// readback. It then checks _initialized, clears it and disables the CRC engine.
        /// </summary>
        public void EndRange(int[] rangeCrc)
        {
            // Exit OTP Mode

            spiApiResponse spir;

           
            // Get Feature
            spir = _api.GetFeature(0xB0, out byte regVal);
            if (spir.Fail)
                throw new ViperException(ErrorCodes.DriverRegionProtocolError, "Failed to Get Feature at address 0xB0 !!! ");
           

            // Set Feature: Clear OTP mode bit
            spir = _api.SetFeature(0xB0, (byte)(regVal & ~(0x40)));
            if (spir.Fail)
                throw new ViperException(ErrorCodes.DriverRegionWriteFailure, "Failed to Set Feature: OTP-E at address 0xB0 !!! ");
            

            // Verify
            spir = _api.GetFeature(0xB0, out byte regReadback);
            if (spir.Fail)
                throw new ViperException(ErrorCodes.DriverRegionProtocolError, "Failed to Get Feature at address 0xB0 !!! ");
           



            if (regReadback != (regVal & ~(0x40)))
                throw new ViperException(ErrorCodes.DriverRegionVerifyFailure, "Failed to Enter OTP Mode - OTP-E bit not set !!! ");



            if (!_initialized)
            {
                throw new ViperException(ErrorCodes.DriverCurrentState, " WRITE: EndRange call without BeginRange called previously ");
            }

            

            _initialized = false;
            _api.SetCrcLoadValue(0, AlgoSpiNandPhy.DutCrcMode.DisableSocketCrcEngine);
        }

        /// <summary>
        /// Validate and Test add nothing to errors and return false, and Get and Put return null.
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

    }
}
