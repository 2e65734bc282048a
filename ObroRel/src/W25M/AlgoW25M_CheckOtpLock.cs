/*
 * Checks that the OTP regions flagged in the part's reference data are not already locked on
 * either die of a two-die part. Run selects each die in turn and reads feature register 0xB0 from
 * it. It then tests the OTP flag bits against bit 0x80 of the matching die's value and throws
 * SpiDeviceLocked on a conflict. The only writes to the device are the two die selects.
 */
using System;
using System.Collections.ObjectModel;
using AlgoBase;
using AlgoSpiNandPhy;
using DataIO.Logger;
using DataIO.Viper.DriverInterface.Driver;
using ViperExceptions;
using AlgoFoundation;

namespace ObroRel.W25M
{
    [Serializable]
    public class AlgoW25M_CheckOtpLock : IRun, IOperation
    {
        private IAlgoApi _api;
        private SpiParameters _parms;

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

        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        public AlgoW25M_CheckOtpLock(IAlgoApi api, SpiParameters parameters)
        {
            _api = api;
            _parms = parameters;
        }

        public void Run()
        {
            // Get the Lock File - read it
            byte lockBits = _parms.Ref.OtpDataFlags;

            // Data byte 0x00 selects die 1 and 0x01 selects die 2; GetFeature reads from whichever
            // die was selected last, so each read has to follow its own select.
            SQspiCommandParameters selectDieCommand = new SQspiCommandParameters("Select Die", 0xC2u, 0x1u, Cmd0.OneByte1BitNoAddr, Cmd1.NotInUse, DummyBytes.NoDummyByte, DataTransferWidth.OneBit, 0x060C0300u, 0xc00Fu, 0u);

            spiApiResponse resp = _api.WriteCmdFifoData(selectDieCommand, 0x00u, new byte[] { 0x00 });
            if (resp.Fail) throw new ViperException(ErrorCodes.SpiDriverFailed, "Failed to Select Die 1 !!! ");
            spiApiResponse response;

            // Die 1's 0xB0 value is read before the second select, because after that select the
            // same call returns die 2's register.
            response = _api.GetFeature(0xB0u, out byte featureOtpSetting0xB0);

            if (response.Fail)
            {
                throw new ViperException(ErrorCodes.SpiDriverFailed, "Fail to Read Feature Setting 0xB0 - " + response.ResponseString);
            }

            resp = _api.WriteCmdFifoData(selectDieCommand, 0x00u, new byte[] { 0x01 });
            if (resp.Fail) throw new ViperException(ErrorCodes.SpiDriverFailed, "Failed to Select Die 2 !!! ");
            response = _api.GetFeature(0xB0u, out byte featureOtpSetting0xB0Die2);

            if (response.Fail)
            {
                throw new ViperException(ErrorCodes.SpiDriverFailed, "Fail to Read Feature Setting 0xB0 - " + response.ResponseString);
            }

            // Prints the flags and both register values as two hex digits each, e.g. "Otp
            // FileFlags: 0x05, Feature Setting 0xB0 Die 1: 0x18 - Die 2: 0x98".
            Console.WriteLine($"Otp FileFlags: 0x{lockBits:X2}, Feature Setting 0xB0 Die 1: 0x{featureOtpSetting0xB0:X2} - Die 2: 0x{featureOtpSetting0xB0Die2:X2}");

            // otpTestBit moves one bit per pass and is not reset between the loops, so die 1 tests
            // flag bits 0x01 and 0x02, die 2 tests 0x04 and 0x08, and higher flag bits are not
            // checked.
            byte otpTestBit = 0x01;
            //Die 1
            for (int i = 0; i < 2; i++)
            {
                if ((lockBits & otpTestBit) != 0)
                {
                    // Both passes test the same register bit 0x80; for example, flags 0x02 with
                    // die 1 reading 0x98 throws, while flags 0x04 with that die 1 value checks
                    // only die 2's register.
                    if ((featureOtpSetting0xB0 & 0x80) != 0)
                    {
                        throw new ViperException(ErrorCodes.SpiDeviceLocked, $" OTP Region Die 1 is already protected - Feature Setting 0xB0: 0x{featureOtpSetting0xB0 & 0x80:X2} ");
                    }
                }
                otpTestBit <<= 1;
            }
            //Die 2
            for (int i = 0; i < 2; i++)
            {
                if ((lockBits & otpTestBit) != 0)
                {
                    if ((featureOtpSetting0xB0Die2 & 0x80) != 0)
                    {
                        throw new ViperException(ErrorCodes.SpiDeviceLocked, $" OTP Region Die 2 is already protected - Feature Setting 0xB0: 0x{featureOtpSetting0xB0Die2 & 0x80:X2} ");
                    }
                }
                otpTestBit <<= 1;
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

        public byte[] GetData(byte[] dat) => null;

        public byte[] PutData(byte[] dat) => null;

        public string Get(string msg) => null;

        public string Put(string cmd) => null;
    }
}
