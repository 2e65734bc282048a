/*
 * Puts both dies of a two-die part into a set register state. Run selects each die, writes 0x18 to
 * feature register 0xB0 and reads it back, comparing the two under mask 0x5F. For a register
 * program-and-verify job it then selects each die again, writes 0 to register 0xA0 and checks that
 * bits 0x78 read back as zero. A failed select, read or comparison throws a ViperException and
 * stops the sequence at that point.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using AlgoBase;
using AlgoSpiNandPhy;
using DataIO.Logger;
using DataIO.Viper.DriverInterface.Driver;
using ViperExceptions;
using AlgoFoundation;

namespace ObroRel.W25M
{
    [Serializable]
    public class AlgoW25M_ClearRegisters : IRun, IOperation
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

        public string Name => "W25M Clear Register on Both Dies";
        public bool ModifiesDevice => false;
        public bool RunSerial => true;

        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();



        /// <summary>
        /// Only stores the API and the settings; nothing is sent to the device until Run.
        /// </summary>
        public AlgoW25M_ClearRegisters(IAlgoApi api, SpiParameters parameters)
        {
            _api = api;
            _parms = parameters;
        }

        public void Run()
        {
            // Mask 0x5F leaves bits 0x80 and 0x20 out of the comparison, so the expected value is
            // 0x18 & 0x5F = 0x18; a read-back of 0x38 or 0x98 passes, and 0x19 or 0x08 fails.
            byte mask = 0x5F;

            // Data byte 0x00 selects die 1 and 0x01 selects die 2; each SetFeature and GetFeature
            // call goes to the die selected last.
            SQspiCommandParameters selectDieCommand = new SQspiCommandParameters("Select Die", 0xC2u, 0x1u, Cmd0.OneByte1BitNoAddr, Cmd1.NotInUse, DummyBytes.NoDummyByte, DataTransferWidth.OneBit, 0x060C0300u, 0xc00Fu, 0u);

            //Select Die 1 for Status Registers
            spiApiResponse resp = _api.WriteCmdFifoData(selectDieCommand, 0x00u, new byte[] { 0x00 });
            if (resp.Fail) throw new ViperException(ErrorCodes.SpiWriteFailed, "Failed to Select Die 1 !!! ");
            //Configure ECC and clear BUFF in SR2 (0xB0)
            spiApiResponse response = _api.SetFeature(0xB0u, 0x18);

            if (response.Fail)
                throw new ViperException(ErrorCodes.SpiWriteFailed, "Failed to Set ECC and BUF at address 0xB0 !!! ");

            // Read back right after the write, so the check below compares what die 1 actually
            // holds.
            response = _api.GetFeature(0xB0u, out var statusReg2);

            if (response.Fail)
                throw new ViperException(ErrorCodes.SpiDriverFailed, "Failed to Get Feature at address 0xB0 !!! ");

            Logger.Info($"Feature value from Address 0xB0 Die 1: 0x{statusReg2:X2} ");


            if ((statusReg2 & mask) != (0x18 & mask))
                throw new ViperException(ErrorCodes.InternalCheckFailed, "Failed to Verify ECC and BUF at address 0xB0 Die 1!!! ");

            //Select Die 2 for Status Registers
            resp = _api.WriteCmdFifoData(selectDieCommand, 0x00u, new byte[] { 0x01 });
            if (resp.Fail) throw new ViperException(ErrorCodes.SpiWriteFailed, "Failed to Select Die 2 !!! ");
            //Configure ECC and clear BUFF in SR2 (0xB0)
            response = _api.SetFeature(0xB0u, 0x18);

            if (response.Fail)
                throw new ViperException(ErrorCodes.SpiWriteFailed, "Failed to Set ECC and BUF at address 0xB0 !!! ");

            response = _api.GetFeature(0xB0u, out var statusReg2Die2);

            if (response.Fail)
                throw new ViperException(ErrorCodes.SpiDriverFailed, "Failed to Get Feature at address 0xB0 !!! ");

            Logger.Info($"Feature value from Address 0xB0 Die 2: 0x{statusReg2Die2:X2} ");


            if ((statusReg2Die2 & mask) != (0x18 & mask))
                throw new ViperException(ErrorCodes.InternalCheckFailed, "Failed to Verify ECC and BUF at address 0xB0 Die 2!!! ");

            // The same register address is used for the lock clear on both dies.
            var readSrAddress = 0xA0u;

            // Only RegisterProgAndVerify clears register 0xA0; other jobs end after the 0xB0 setup
            // and leave 0xA0 as it was.
            switch (_parms.JobOperation)
            {
                case JobOperation.RegisterProgAndVerify:
                    //Select die 1
                    resp = _api.WriteCmdFifoData(selectDieCommand, 0x00u, new byte[] { 0x00 });
                    if (resp.Fail) throw new ViperException(ErrorCodes.SpiWriteFailed, "Failed to Select Die 1 !!! ");
                    //Clear SR1 (Locks) on die1
                    response = _api.SetFeature(readSrAddress, 0x00);
                    response = _api.GetFeature(readSrAddress, out var readSr);

                    if (response.Fail)
                        throw new ViperException(ErrorCodes.SpiDriverFailed, "Fail to Read Status Register");

                    // Only bits 0x78 must be zero; for example, 0x82 passes and 0x08 fails, and
                    // the message shows the whole byte.
                    if ((readSr & 0x78) != 0x00u)
                        throw new ViperException(ErrorCodes.InternalCheckFailed, $"Failed to verify Status Register Die 1 - Expected: 0x00 - Actual: {readSr & 0xFF:X2} !!! ");

                    Logger.Info($"Status Register 1 Die 1: 0x{readSr:X2}");
                    //Select die 2
                    resp = _api.WriteCmdFifoData(selectDieCommand, 0x00u, new byte[] { 0x01 });
                    if (resp.Fail) throw new ViperException(ErrorCodes.SpiWriteFailed, "Failed to Select Die 2 !!! ");
                    //Clear SR1 (Locks) on die2
                    response = _api.SetFeature(readSrAddress, 0x00);
                    response = _api.GetFeature(readSrAddress, out var readSrDie2);

                    if (response.Fail)
                        throw new ViperException(ErrorCodes.SpiDriverFailed, "Fail to Read Status Register");

                    if ((readSrDie2 & 0x78) != 0x00u)
                        throw new ViperException(ErrorCodes.InternalCheckFailed, $"Failed to verify Status Register Die 2 - Expected: 0x00 - Actual: {readSrDie2 & 0xFF:X2} !!! ");


                    Logger.Info($"Status Register 1 Die 2: 0x{readSrDie2:X2}");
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

        public byte[] GetData(byte[] dat) => null;

        public byte[] PutData(byte[] dat) => null;

        public string Get(string msg) => null;

        public string Put(string cmd) => null;
    }
}
