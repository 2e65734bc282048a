/*
 * Runs the verify step of an OTP memory region on a NAND device. BeginRange turns on read-side CRC
 * and sets the OTP-E bit (0x40) in feature register 0xB0. Each BeginWrite/EndWrite pair then hands
 * one multi-slice batch to the API's verify calls. EndRange(int[]) clears OTP-E and turns the CRC
 * engine off. The initialized flag pairs BeginRange with EndRange, and it is dropped when a batch
 * fails so that the range can be begun again.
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
    public class OtpVerifyOperation : IConsumeDataV3
        // ReSharper restore InconsistentNaming
    {
        private SpiParameters _parms;
        private IAlgoApi _api;
        private readonly SQspiCommandParameters _verifyCommand;
        private readonly string _regionName;
        private long _size;
        private long _otpPages;

        /// <summary>
        /// BeginRange sets this flag, and EndRange(int[]) or a failed BeginWrite/EndWrite clears
        /// it. A second BeginRange while it is true throws DriverCurrentState.
        /// </summary>
        private bool initialized = false;

        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        public bool Optional => true;
        private bool _enabled = true;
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
        /// The readCommand given here is the one later passed to BeginVerifyData, so verify and
        /// read use one command set.
        /// </summary>
        public OtpVerifyOperation(IAlgoApi api, SpiParameters parameters, long spareSize, long otpPages, SQspiCommandParameters readCommand, string regionName)
        {
            _parms = parameters;
            _api = api;
            _verifyCommand = readCommand;
            _enabled = true;
            _regionName = regionName;
            // A slice is one page plus the spare bytes passed in. With PageSize 4096 and spareSize
            // 128 it is 4224 bytes; with spareSize 0 it is 4096.
            _size = parameters.PageSize + spareSize;
            _otpPages = otpPages;
            initialized = false;
        }


        public void BeginRange(IMemoryRegion region, long startSliceIndex)
        {
            if (initialized)
            {
                throw new ViperException(ErrorCodes.DriverCurrentState, " VERIFY: BeginRange has already been called ");
            }


            initialized = true;
            // CrcOnRead is set before any device access in the range. Both batch failure paths and
            // EndRange(int[]) switch it back to DisableSocketCrcEngine.
            _api.SetCrcLoadValue(0, AlgoSpiNandPhy.DutCrcMode.CrcOnRead);

            
            // Read Feature
            spiApiResponse spir;

            // This is a read-modify-write: the current 0xB0 value is read first so that only bit
            // 0x40 changes. For example, 0x18 is written back as 0x58.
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
            


            // The whole readback byte must match, so any other bit that changes also fails here.
            // If 0x18 was read first, the readback must be exactly 0x58.
            if (regReadback != (regVal | 0x40))
                throw new ViperException(ErrorCodes.DriverRegionVerifyFailure, "Failed to Enter OTP Mode - OTP-E bit not set !!! ");

        }


        public void BeginWrite(IMultiSlice slice)
        {
            System.Console.WriteLine("    OtpVerifyOperation.BeginWrite()  slice.SliceOffset: 0x{0} ", slice.SliceOffset.ToString("X8"));
            // The NandLayout enum reached through _parms.Ref is passed to the API as its numeric
            // value.
            uint layout = Convert.ToUInt32(_parms.Ref.NandLayout);
            spiApiResponse apiRes = _api.BeginVerifyData(_verifyCommand, _parms.OtpBlockMap, (uint)slice.SliceOffset, (uint)slice.NumberOfSlices, 1u, layout);




            // On failure the CRC engine is disabled and the flag is cleared before throwing. The
            // caller can then call BeginRange again without the "already been called" error.
            if (apiRes.Fail)
            {
                _api.SetCrcLoadValue(0, AlgoSpiNandPhy.DutCrcMode.DisableSocketCrcEngine);
                initialized = false; // some days we have to start again here...
                throw new ViperException(ErrorCodes.DriverRegionVerifyFailure,
                        string.Format("OTP Verify - Page: {0} - {1}",
                                      slice.SliceOffset, apiRes.ResponseString));
            }
        }

        public void EndWrite(IMultiSlice slice)
        {
            // This completes the batch started by BeginWrite. A failure reports the region name
            // and the API response text, and it resets the same state as BeginWrite's failure
            // path.
            spiApiResponse apiRes = _api.EndVerifyData(9000u);
            if (apiRes.Fail)
            {
                _api.SetCrcLoadValue(0, AlgoSpiNandPhy.DutCrcMode.DisableSocketCrcEngine);
                initialized = false;
                throw new ViperException(ErrorCodes.DriverRegionVerifyFailure,
                    string.Format("{0} Verify {1}", _regionName, apiRes.ResponseString));
            }
        }

        /// <summary>
        /// This overload is empty. Leaving OTP mode and disabling CRC happen only in
        /// EndRange(int[]).
        /// </summary>
        public void EndRange()
        {
        }

        /// <summary>
        /// This mirrors BeginRange: it reads 0xB0, clears only bit 0x40 (0x58 becomes 0x18) and
        /// checks the exact readback. It then checks the flag, clears it and disables the CRC
        /// engine.
        /// </summary>
        public void EndRange(int[] rangeCrc)
        {
            spiApiResponse spir;


            // Get Feature
            spir = _api.GetFeature(0xB0, out byte regVal);
            if (spir.Fail)
                throw new ViperException(ErrorCodes.DriverRegionReadFailure, "Failed to Get Feature at address 0xB0 !!! ");
           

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






            if (!initialized)
            {
                throw new ViperException(ErrorCodes.DriverCurrentState, " VERIFY: EndRange call without BeginRange called previously ");
            }


            initialized = false;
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
