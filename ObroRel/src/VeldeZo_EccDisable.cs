/*
 * Turns off bit 4 (0x10) of feature register 0xB0 by read-modify-write and confirms the change by
 * readback. Run throws if any register access fails or if the bit is still set afterwards. Init
 * adds this step as the last pre-region operation, after VeldeZo_ClearRegisters.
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
    public class VeldeZo_EccDisable : IRun
    {
        private IAlgoApi _api;
        private SpiParameters _parms;
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();
        public bool Optional => false;

        private bool _enabled = true;
        public bool Enabled
        {
            get => _enabled;
            set => _enabled = value;
        }

        public string Name => "Disable ECC";
        public bool ModifiesDevice => false;

        public bool RunSerial => true;

        public VeldeZo_EccDisable(IAlgoApi api, SpiParameters parameters)
        {
            _api = api;
            _parms = parameters;
        }
        
        public void Run()
        {
            spiApiResponse spir;

            
            // Get the current feature value from Address 0xB0
            spir = _api.GetFeature(0xB0, out byte regVal);
            if (spir.Fail)
                throw new ViperException(ErrorCodes.DriverRegionProtocolError, "Failed to Get Feature at address 0xB0 !!! ");
        
            // disable ecc
            // bit 4
            regVal &= 0xEF;
        
            // The value just read is written back with only bit 4 cleared: 0x18 becomes 0x08, and
            // 0x08 stays 0x08.
            spir = _api.SetFeature(0xB0, regVal);
            if (spir.Fail)
                throw new ViperException(ErrorCodes.DriverRegionWriteFailure, "Failed to clear feature value at address 0xB0 !!! ");
        
            // Verify
            spir = _api.GetFeature(0xB0, out regVal);
            if (spir.Fail)
                throw new ViperException(ErrorCodes.DriverRegionProtocolError, "Failed to Get Feature at address 0xB0 !!! ");
            Logger.Info( $"Feature value from Address 0xB0 : 0x{regVal:X2} ");
            // bit 4
            byte eccEnableBit = 0x10;
            // Only bit 4 of the readback is checked. Other bits may differ from what was written
            // without causing a failure.
            if ((regVal & eccEnableBit) != 0)
                throw new ViperException(ErrorCodes.DriverRegionVerifyFailure,
                    $"Failed to verify disabling ECC at address 0xB0 (bit 4)- Expected: 0x00 - Actual: {(regVal & eccEnableBit):X2} !!! ");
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
