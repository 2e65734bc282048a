/*
 * Throws RegionalProtected when any of the low three bits of _parms.Ref.OtpDataFlags is set while
 * bit 0x80 of feature register 0xB0 reads as set. Run only reads the device, and it throws on a
 * failed read.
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
    public class VeldeZo_CheckOtpLock : IRun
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

        public string Name => "Check OTP Protection";
        public bool ModifiesDevice => false;

        public bool RunSerial => true;

        public VeldeZo_CheckOtpLock(IAlgoApi api, SpiParameters parameters)
        {
            _api = api;
            _parms = parameters;
        }

        public void Run()
        {

            // lockBits comes from the owning algorithm through _parms.Ref.
            byte lockBits = _parms.Ref.OtpDataFlags;
            spiApiResponse spir;
            byte byteValue;

            spir = _api.GetFeature(0xB0, out byteValue);
            if (spir.Fail)
                throw new ViperException(ErrorCodes.DriverRegionProtocolError, "Fail to Read Feature Setting 0xB0 - " + spir.ResponseString);


            Logger.Info($"Otp FileFlags: 0x{lockBits:X2}, Feature Setting 0xB0: 0x{byteValue:X2}");
            byte regionCheck = 0x01;
            // The loop tests flag bits 0x01, 0x02 and 0x04 in turn, but the register test does not
            // depend on i. The net rule is therefore (lockBits & 0x07) != 0 and (byteValue & 0x80)
            // != 0. For example, flags 0x04 with register 0x98 throws at i = 2, while flags 0x08
            // never throws.
            for (int i = 0; i < 3; i++)
            {
                if ((lockBits & regionCheck) != 0)
                {
                    if ((byteValue & 0x80) != 0)
                    {
                        // The message prints byteValue & 0x80, which is always 0x80 when this line
                        // is reached.
                        throw new ViperException(ErrorCodes.RegionalProtected,
                            $" OTP Region is already protected - Feature Setting 0xB0: 0x{byteValue & 0x80:X2} ");
                    }
                }

                regionCheck <<= 1;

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
