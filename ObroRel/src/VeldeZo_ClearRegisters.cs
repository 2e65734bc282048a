/*
 * Writes a fixed value to feature register 0xB0 and confirms it under a mask. For
 * program-and-verify jobs only, it also writes 0 to status register 0xA0 and confirms that.
 * VeldeZo passes the clear value 0x18. The job kind comes from Parameters.JobOperation, set in
 * VeldeZo.Validate on the same shared SpiParameters.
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
    public class VeldeZo_ClearRegisters : IRun
    {
        private IAlgoApi _api;
        private SpiParameters _parms;
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();
        public bool Optional => false;
        /// <summary>
        /// This holds the byte written to 0xB0; it is public and set only by the constructor.
        /// </summary>
        public byte _clearValue;

        private bool _enabled = true;
        public bool Enabled
        {
            get => _enabled;
            set => _enabled = value;
        }

        public string Name => "Clear Registers";
        public bool ModifiesDevice => false;
        public bool RunSerial => true;

        public VeldeZo_ClearRegisters(IAlgoApi api, SpiParameters parameters, byte clearValue)
        {
            _api = api;
            _parms = parameters;
            _clearValue = clearValue;
        }

        public void Run()
        {
            spiApiResponse spir = _api.SetFeature(0xB0, _clearValue);
            if (spir.Fail)
                throw new ViperException(ErrorCodes.DriverRegionWriteFailure, "Failed to clear feature value at address 0xB0 !!! ");
           


            // Verify
            spir = _api.GetFeature(0xB0, out byte regVal);
            if (spir.Fail)
                throw new ViperException(ErrorCodes.DriverRegionProtocolError, "Failed to Get Feature at address 0xB0 !!! ");
            Logger.Info( $"Feature value from Address 0xB0 : 0x{regVal:X2} ");
            // Only the bits in 0x5F are compared, so bits 0x20 and 0x80 of the readback may differ
            // from the written value. With 0x18 the expected masked value is 0x18.
            byte mask = 0x5F;
            if ((regVal & mask) != (_clearValue & mask))
                throw new ViperException(ErrorCodes.DriverRegionVerifyFailure,
                    $"Failed to verify feature value at address 0xB0 - Expected: 0x{(_clearValue & mask):X2} - Actual: {(regVal & mask):X2} !!! ");

            // RegisterVerifyOnly and DefaultReadLfmSelection do nothing, and a value with no case
            // leaves the switch without action. Only RegisterProgAndVerify writes register 0xA0.
            switch (_parms.JobOperation)
            {
                case JobOperation.RegisterProgAndVerify:
                    // Fail-safe erase Status register with ECC Disabled
                    // 最安全の方法として Status Registerを0x00にする。
                    spir = _api.SetFeature(0xA0, 0);
                    if (spir.Fail)
                        throw new ViperException(ErrorCodes.DriverRegionWriteFailure,"Fail to Clear Status Register");

                    spir = _api.GetFeature(0xA0, out byte Stat);
                    if (spir.Fail)
                        throw new ViperException(ErrorCodes.DriverRegionProtocolError, "Fail to Read Status Register");

                    // Only bits 0x78 (bits 3 to 6) must read back as zero. Bits 0x07 and 0x80 are
                    // ignored, so a status of 0x81 passes.
                    if ((Stat & 0x78) != 0)
                        throw new ViperException(ErrorCodes.DriverRegionVerifyFailure,
                            $"Failed to verify Status Register - Expected: 0x00 - Actual: 0x{Stat:X2} !!! ");
                    Logger.Info($"Status Register 1: 0x{Stat:X2}");
                    break;

                case JobOperation.RegisterVerifyOnly:
                    break;

                case JobOperation.DefaultReadLfmSelection:
                    break;
            }

        }

        public bool Validate(Collection<DriverValidationError> errors)
        {
            return false;
        }

        public virtual bool Test(Collection<DriverValidationError> errors)
        {
            return false;
        }

        public byte[] GetData(byte[] dat)
        {
            return null;
        }

        public byte[] PutData(byte[] dat)
        {
            return null;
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
