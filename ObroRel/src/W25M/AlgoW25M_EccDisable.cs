/*
 * For each die in turn, the code sends the 0xC2 die-select command and reads feature register
 * 0xB0. It writes that value back with bit 4 cleared, then reads the register again and checks the
 * bit. Die 2 repeats these steps with the same variable, so its write starts from its own fresh
 * read rather than from die 1's result. Any failed driver call or failed check throws a
 * ViperException, so a failure on die 1 means die 2 is never touched. The validation and
 * data-exchange members do no work.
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
    /// <summary>
    /// Clears bit 4 of feature register 0xB0 on each die with read-modify-write, keeping every
    /// other bit, and confirms it by reading back.
    /// </summary>
    [Serializable]
    public class AlgoW25M_EccDisable : IRun, IOperation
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

        public string Name => "W25M ECC Disable on Both Dies";
        public bool ModifiesDevice => false;
        public bool RunSerial => true;

        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        public AlgoW25M_EccDisable(IAlgoApi api, SpiParameters parameters)
        {
            _api = api;
            _parms = parameters;
        }

        public void Run()
        {
            // 0x10 is bit 4. It is both the bit removed before the write and the bit tested after
            // the readback.
            var EccEnable = 0x10;

            // Disable ECC only mode
            SQspiCommandParameters selectDieCommand = new SQspiCommandParameters("Select Die", 0xC2u, 0x1u, Cmd0.OneByte1BitNoAddr, Cmd1.NotInUse, DummyBytes.NoDummyByte, DataTransferWidth.OneBit, 0x060C0300u, 0xc00Fu, 0u);


            //Select Die 1 for Status Registers
            spiApiResponse resp = _api.WriteCmdFifoData(selectDieCommand, 0x00u, new byte[] { 0x00 });
            // The feature reads and writes that follow go to the die selected here, so a failed
            // select stops the run before 0xB0 is touched.
            if (resp.Fail) throw new ViperException(ErrorCodes.SpiWriteFailed, "Failed to Select Die 1 !!! ");
            //Get SR2 (0xB0)
            spiApiResponse response = _api.GetFeature(0xB0u, out var statusReg2);

            if (response.Fail)
                throw new ViperException(ErrorCodes.SpiDriverFailed, "Failed to Get Feature at address 0xB0 !!! ");

            // The cast through ulong gives an inverse mask of 0xEF once narrowed to a byte; for
            // example, 0x18 becomes 0x08.
            statusReg2 &= (byte)~(ulong)EccEnable;

            // Only bit 4 differs from what was read, so a register read as 0x1C is written as
            // 0x0C.
            response = _api.SetFeature(0xB0u, statusReg2);

            if (response.Fail)
                throw new ViperException(ErrorCodes.SpiWriteFailed, "Failed to clear feature value at address 0xB0 !!! ");

            // The readback overwrites the computed value, so the log and the check below report
            // what the device returned, not what was written.
            response = _api.GetFeature(0xB0u, out statusReg2);

            if (response.Fail)
                throw new ViperException(ErrorCodes.SpiDriverFailed, "Failed to Get Feature at address 0xB0 !!! ");

            Logger.Info($"Feature value from Address 0xB0 Die 1: 0x{statusReg2:X2} ");

            // For example, a readback of 0x18 gives 0x18 & 0x10 = 0x10 and throws, while 0x08
            // gives 0x00 and passes.
            if ((statusReg2 & EccEnable) != 0x00u)
                throw new ViperException(ErrorCodes.InternalCheckFailed, $"Failed to verify disabling ECC at address 0xB0 (bit 4)- Expected: 0x00 - Actual: {statusReg2 & EccEnable:X2} !!! ");

            //Select Die 2 for Status Registers
            resp = _api.WriteCmdFifoData(selectDieCommand, 0x00u, new byte[] { 0x01 });
            if (resp.Fail) throw new ViperException(ErrorCodes.SpiWriteFailed, "Failed to Select Die 2 !!! ");
            //Get SR2 (0xB0)
            response = _api.GetFeature(0xB0u, out statusReg2);

            if (response.Fail)
                throw new ViperException(ErrorCodes.SpiDriverFailed, "Failed to Get Feature at address 0xB0 !!! ");

            // Die 2 is masked from its own freshly read byte, so its other bits do not depend on
            // die 1's register.
            statusReg2 &= (byte)~(ulong)EccEnable;

            response = _api.SetFeature(0xB0u, statusReg2);

            if (response.Fail)
                throw new ViperException(ErrorCodes.SpiWriteFailed, "Failed to clear feature value at address 0xB0 !!! ");

            response = _api.GetFeature(0xB0u, out statusReg2);

            if (response.Fail)
                throw new ViperException(ErrorCodes.SpiDriverFailed, "Failed to Get Feature at address 0xB0 !!! ");

            Logger.Info($"Feature value from Address 0xB0 Die 2: 0x{statusReg2:X2} ");

            if ((statusReg2 & EccEnable) != 0x00u)
                throw new ViperException(ErrorCodes.InternalCheckFailed, $"Failed to verify disabling ECC at address 0xB0 (bit 4)- Expected: 0x00 - Actual: {statusReg2 & EccEnable:X2} !!! ");
        }

        /// <summary>
        /// Validate and Test return false without adding anything to errors.
        /// </summary>
        public bool Validate(Collection<DriverValidationError> errors)
        {
            return false;
        }

        public virtual bool Test(Collection<DriverValidationError> errors)
        {
            return false;
        }

        /// <summary>
        /// GetData, PutData, Get and Put ignore their argument and return null.
        /// </summary>
        public byte[] GetData(byte[] dat) => null;

        public byte[] PutData(byte[] dat) => null;

        public string Get(string msg) => null;

        public string Put(string cmd) => null;
    }
}
