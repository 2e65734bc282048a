/*
 * Programs and verifies per-die protection settings on a two-die SPI NAND device through the
 * IAlgoApi driver, with the work chosen by the job operation in SpiParameters. For each die, Run
 * first sends a 0xC2 select command whose single data byte is the die index (0x00 or 0x01). It
 * then works on feature address 0xB0 (OTP-L, SR1-L and OTP-E bits) and on status register 1 at
 * feature address 0xA0. Writes to 0xB0 are followed by a Program Execute and a readback that
 * compares only masked bits, while 0xA0 is compared whole. In all three operations, die 1 is
 * finished before die 2 is selected. Any failed driver response or mismatch throws ViperException
 * and ends the run at that point.
 */
using System;
using System.Diagnostics;

using DataIO.Viper.DriverInterface;
using System.Collections.ObjectModel;
using AlgoBase;
using DataIO.Viper.DriverInterface.Driver;
using AlgoFoundation;
using Newtonsoft.Json;
using AlgoPluginManager;
using System.Linq;
using System.ComponentModel;
using AlgoSpiNandPhy;
using ViperExceptions;

namespace ObroRel.W25M
{
    [Serializable]
    public class AlgoW25M_Registers : IRun, IOperation
    {
        protected static readonly DataIO.Logger.DAIOLogger Logger = DataIO.Logger.DAIOLogManager.GetCurrentClassLogger();

        #region OTP-L Lock Configuration

        /// <summary>
        /// The enum value is written unchanged to feature address 0xB0, but only bit 0x80 is
        /// verified afterwards. Protected (0xC0) therefore expects 0x80 set in the readback, and
        /// Unprotected (0x00) expects it clear.
        /// </summary>
        public enum OtpProtection
        {
            [Description("0x00: Default OTP Region Unprotected (default)")]
            Unprotected = 0x00,

            [Description("0x80: Select OTP Region Protected (OTP)")]
            Protected = 0xC0
        }

        [Configurable("OTP Data Pages Lock Die 1", ConfigurationAccess.Engineering, "See Notes for more info... ")]
        public OtpProtection OtpLockDie1 { get; set; }

        [Configurable("OTP Data Pages Lock Die 2", ConfigurationAccess.Engineering, "See Notes for more info... ", ConfigurationPresentation.RadioButton)]
        public OtpProtection OtpLockDie2 { get; set; }

        /// <summary>
        /// Locked (0x60) is ORed into the 0xB0 value and then checked through bit 0x20 alone.
        /// Unlocked (0x00) also makes Run take its read-only branch, where bit 0x20 must read
        /// clear.
        /// </summary>
        public enum StatusRegisterProtection
        {
            [Description("0x00: Default Status Register 1 Unlocked (default)")]
            Unlocked = 0x00,

            [Description("0x20: Select Status Register 1 Locked (OTP)")]
            Locked = 0x60
        }

        [Configurable("Status Register 1 Lock Die 1", ConfigurationAccess.Engineering, "See Notes for more info... ")]
        public StatusRegisterProtection Sr1LockDie1 { get; set; }

        [Configurable("Status Register 1 Lock Die 2", ConfigurationAccess.Engineering, "See Notes for more info... ", ConfigurationPresentation.RadioButton)]
        public StatusRegisterProtection Sr1LockDie2 { get; set; }

        /// <summary>
        /// The byte written to feature address 0xA0 when Sr1LockDie1 is Locked. It is also compared
        /// for exact equality with the 0xA0 readback in every mode, so with Unlocked the die must
        /// already read this value, 0x00 by default.
        /// </summary>
        [Configurable("Status Register 1 Die 1", ConfigurationAccess.Engineering, "See Notes for more info... ")]
        [DependentConfigurable("Status Register 1 Lock Die 1", Condition.Equal, StatusRegisterProtection.Locked)]
        public byte StatusRegisterDie1 { get; set; }

        /// <summary>
        /// Die 2 counterpart of StatusRegisterDie1, with the same rules. It is written to 0xA0 only
        /// when Sr1LockDie2 is Locked, and it must match the readback byte exactly in every mode.
        /// </summary>
        [Configurable("Status Register 1 Die 2", ConfigurationAccess.Engineering, "See Notes for more info... ", ConfigurationPresentation.RadioButton)]
        [DependentConfigurable("Status Register 1 Lock Die 2", Condition.Equal, StatusRegisterProtection.Locked)]
        public byte StatusRegisterDie2 { get; set; }

        #endregion

        private bool _enabled = true;

        private IAlgoApi _api;
        /// <summary>
        /// Of these parameters, only JobOperation is read in this class, to pick the branch in Run.
        /// </summary>
        private SpiParameters _parms;

        /// <summary>
        /// The defaults request no protection on either die and status bytes of 0x00. Validate
        /// accepts these, since it checks the 0x81 bits only for dies set to Locked.
        /// </summary>
        public AlgoW25M_Registers(IAlgoApi api, SpiParameters parameters)
        {
            _api = api;
            _parms = parameters;

            OtpLockDie1 = OtpProtection.Unprotected;
            OtpLockDie2 = OtpProtection.Unprotected;
            Sr1LockDie1 = StatusRegisterProtection.Unlocked;
            Sr1LockDie2 = StatusRegisterProtection.Unlocked;
            StatusRegisterDie1 = 0x00;
            StatusRegisterDie2 = 0x00;


        }

        #region Driver.ISupply

        public bool Optional { get { return false; } }

        public bool Enabled { get { return _enabled; } set { _enabled = value; } }

        public string Name { get { return "Registers"; } }

        public bool ModifiesDevice { get { return false; } }

        public bool RunSerial { get { return true; } }

        public void Run()
        {

            #region W25M_OTP_Registers Run

            // There is no default case, so any job operation not listed leaves Run without
            // touching the device.
            switch (_parms.JobOperation)
            {
                #region DO operation

                // For each die, the sequence is: select the die, write OTP-L to 0xB0, Program
                // Execute, read 0xB0 back and verify it. After that, the die either has its status
                // register written and locked or only read and compared, depending on its Sr1Lock
                // setting.
                case JobOperation.RegisterProgAndVerify:
                    {
                        // Die select: instruction 0xC2 with one data byte and no address. The data
                        // byte 0x00 picks die 1 here, and 0x01 picks die 2 further down.
                        SQspiCommandParameters par = new SQspiCommandParameters(operation: "Select Die 1", instr: 0xC2, control: 1, cmd0: Cmd0.OneByte1BitNoAddr, cmd1: Cmd1.NotInUse, dummyBytes: DummyBytes.NoDummyByte, dataBusWidth: DataTransferWidth.OneBit, statusReg18: 101450496U, statusReg19: 49167U, cmd1Address: 0U);
                        var response = _api.WriteCmdFifoData(command: par, address: 0, data: new byte[] { 0x00 });
                        // A failed die select is reported with the SET_FEATURE_FAILED code, like
                        // the feature writes that follow.
                        if (response.Fail) throw new ViperException(AlgoFoundation.ErrorCodes.SET_FEATURE_FAILED, "Failed to Select Die 1!!! ");

                        // Writes the raw enum value. Protected sends 0xC0, which per the OTP-E
                        // comment below also sets bit 0x40, while Unprotected sends 0x00.
                        var getResponse = _api.SetFeature(address: 0xB0, data: (byte)OtpLockDie1);
                        if (getResponse.Fail) throw new ViperException(AlgoFoundation.ErrorCodes.SET_FEATURE_FAILED, "Failed to Set OTP-L at address 0xB0 Die 1!!! ");

                        // Program Execute (0x10) is sent with address 0 and no data bytes,
                        // directly after the 0xB0 write and before that register is read back.
                        par = new SQspiCommandParameters(operation: "Program Execute", instr: 0x10, control: 3, cmd0: Cmd0.OneByte1BitAddr3Bytes1Bit, cmd1: Cmd1.NotInUse, dummyBytes: DummyBytes.NoDummyByte, dataBusWidth: DataTransferWidth.OneBit, statusReg18: 101450496U, statusReg19: 49167U, cmd1Address: 0U); ;

                        getResponse = _api.WriteCmdFifoData(command: par, address: 0, data: System.Array.Empty<byte>());
                        if (getResponse.Fail) throw new ViperException(AlgoFoundation.ErrorCodes.SET_FEATURE_FAILED, "Failed to Send Program Execute Die 1!!! ");

                        // regValue is kept for the Locked branch, where it becomes the base that
                        // SR1-L is ORed onto.
                        getResponse = _api.GetFeature(address: 0xB0, data: out byte regValue);
                        if (getResponse.Fail) throw new ViperException(AlgoFoundation.ErrorCodes.GET_FEATURE_FAILED, "Failed to Get Feature at address 0xB0 Die 1!!! ");

                        // Compares bit 0x80 only. With Protected, 0xC0 & 0x80 = 0x80, so a
                        // readback of 0xC2 passes and 0x42 fails. With Unprotected, any readback
                        // that has bit 0x80 clear passes.
                        if (((byte)(regValue & 0x80)) != ((byte)OtpLockDie1 & 0x80)) throw new ViperException(AlgoFoundation.ErrorCodes.VERIFY_FEATURE_FAILED, $"Failed to Verify OTP-L value at address 0xB0 Die 1- Expected: 0x{((byte)OtpLockDie1) & 0x80:X2} - Actual: {regValue & 0x80:X2} !!! ");

                        // If the die already reports bit 0x20 set while Unlocked is configured,
                        // the run stops before 0xA0 is touched. With Locked configured, an
                        // already-set bit is accepted and written again below.
                        if ((regValue & 0x20) == 0x20 && Sr1LockDie1 == StatusRegisterProtection.Unlocked) throw new ViperException(AlgoFoundation.ErrorCodes.VERIFY_FEATURE_FAILED, $"Status Register Die 1 is Locked, but expected to be unlocked");

                        // Locked path: the configured byte is written to 0xA0 and verified first.
                        // Only then is the lock bit set in 0xB0, committed with Program Execute,
                        // verified, and OTP-E cleared.
                        if (Sr1LockDie1 == StatusRegisterProtection.Locked)//Locked 
                        {
                            // The 0xA0 write is checked by an immediate readback, with no Program
                            // Execute in between, unlike the 0xB0 writes.
                            getResponse = _api.SetFeature(address: 0xA0, data: StatusRegisterDie1);
                            if (getResponse.Fail) throw new ViperException(AlgoFoundation.ErrorCodes.SET_FEATURE_FAILED, "Failed to Write Status Register 1 Die 1!!! ");

                            getResponse = _api.GetFeature(address: 0xA0, data: out byte regValue1);
                            if (getResponse.Fail) throw new ViperException(AlgoFoundation.ErrorCodes.GET_FEATURE_FAILED, "Failed to Read Status Register 1 Die 1!!! ");

                            Logger.Info($"Status Register 1 Die 1: 0x{regValue1:X2} ");

                            // All eight bits must match here, not a masked subset.
                            if (regValue1 != StatusRegisterDie1) throw new ViperException(AlgoFoundation.ErrorCodes.VERIFY_FEATURE_FAILED, $"Failed to Verify Status Register 1 Die 1- Expected: 0x{StatusRegisterDie1:X2} - Actual: {regValue1:X2} !!! ");

                            // The enum value is set on top of the bits read above, but afterwards
                            // only bit 0x20 is checked. For example, Locked (0x60) masked gives 0x20.
                            getResponse = _api.SetFeature(address: 0xB0, data: (byte)(regValue | (byte)Sr1LockDie1));
                            if (getResponse.Fail) throw new ViperException(AlgoFoundation.ErrorCodes.SET_FEATURE_FAILED, "Failed to Set SR1-L at address 0xB0 Die 1!!! ");

                            // A second Program Execute commits the SR1-L write before 0xB0 is read
                            // again.
                            par = new SQspiCommandParameters(operation: "Program Execute", instr: 0x10, control: 3, cmd0: Cmd0.OneByte1BitAddr3Bytes1Bit, cmd1: Cmd1.NotInUse, dummyBytes: DummyBytes.NoDummyByte, dataBusWidth: DataTransferWidth.OneBit, statusReg18: 101450496U, statusReg19: 49167U, cmd1Address: 0U);
                            getResponse = _api.WriteCmdFifoData(command: par, address: 0, data: System.Array.Empty<byte>());
                            if (getResponse.Fail) throw new ViperException(AlgoFoundation.ErrorCodes.SET_FEATURE_FAILED, "Failed to Send Program Execute Die 1!!! ");

                            getResponse = _api.GetFeature(address: 0xB0, data: out byte regValue2);
                            if (getResponse.Fail) throw new ViperException(AlgoFoundation.ErrorCodes.GET_FEATURE_FAILED, "Failed to Get Feature at address 0xB0 Die 1!!! ");

                            Logger.Info($"Feature value from Address 0xB0 Die 1: 0x{regValue2:X2} ");

                            // With Locked, the expected value is 0x60 & 0x20 = 0x20. A readback of
                            // 0xA0 passes, and 0x80 fails.
                            if (((byte)(regValue2 & 0x20)) != ((byte)Sr1LockDie1 & 0x20)) throw new ViperException(AlgoFoundation.ErrorCodes.VERIFY_FEATURE_FAILED, $"Failed to Verify Status Register 1 Lock Die 1- Expected: 0x{(byte)Sr1LockDie1 & 0x20:X2} - Actual: {regValue2 & 0x20:X2} !!! ");

                            // OTP-E is cleared again, so later operations address the main array.
                            getResponse = _api.SetFeature(address: 0xB0, data: (byte)(regValue2 & ~0x40));
                            if (getResponse.Fail) throw new ViperException(AlgoFoundation.ErrorCodes.SET_FEATURE_FAILED, "Failed to Set Feature: OTP-E at address 0xB0 Die 1!!! ");
                        }
                        else
                        {
                            //Unlocked
                            getResponse = _api.GetFeature(address: 0xA0, data: out byte regValue1);
                            // Unlocked path: nothing is written. Status register 1 must still
                            // equal StatusRegisterDie1 exactly, so with the 0x00 default any set
                            // bit in 0xA0 fails.
                            if (getResponse.Fail) throw new ViperException(AlgoFoundation.ErrorCodes.GET_FEATURE_FAILED, "Failed to Read Status Register 1 Die 1!!! ");

                            Logger.Info($"Status Register 1 Die 1: 0x{regValue1:X2} ");

                            if (regValue1 != StatusRegisterDie1) throw new ViperException(AlgoFoundation.ErrorCodes.VERIFY_FEATURE_FAILED, $"Failed to Verify Status Register 1 Die 1- Expected: 0x{StatusRegisterDie1:X2} - Actual: {regValue1:X2} !!! ");

                            getResponse = _api.GetFeature(address: 0xB0, data: out byte regValue2);
                            if (getResponse.Fail) throw new ViperException(AlgoFoundation.ErrorCodes.GET_FEATURE_FAILED, "Failed to Get Feature at address 0xB0 Die 1!!! ");
                            
                            Logger.Info($"Feature value from Address 0xB0 Die 1: 0x{regValue2:X2} ");
                            
                            // With Unlocked, the expected value is 0x00 & 0x20 = 0, so this
                            // requires bit 0x20 clear on a fresh read of 0xB0. Feature value 0xB0
                            // is not rewritten in this branch.
                            if (((byte)(regValue2 & 0x20)) != ((byte)Sr1LockDie1 & 0x20)) throw new ViperException(AlgoFoundation.ErrorCodes.VERIFY_FEATURE_FAILED, $"Failed to Verify Status Register 1 Lock Die 1- Expected: 0x{(byte)Sr1LockDie1 & 0x20:X2} - Actual: {regValue2 & 0x20:X2} !!! ");
                        }

                        // Die 2 repeats the die 1 steps with its own settings, after a select
                        // command carrying data byte 0x01.
                        par = new SQspiCommandParameters(operation: "Select Die 2", instr: 0xC2, control: 1, cmd0: Cmd0.OneByte1BitNoAddr, cmd1: Cmd1.NotInUse, dummyBytes: DummyBytes.NoDummyByte, dataBusWidth: DataTransferWidth.OneBit, statusReg18: 101450496U, statusReg19: 49167U, cmd1Address: 0U);
                        response = _api.WriteCmdFifoData(command: par, address: 0, data: new byte[] { 0x01 });
                        if (response.Fail) throw new ViperException(AlgoFoundation.ErrorCodes.SET_FEATURE_FAILED, "Failed to Select Die 2!!! ");

                        // Feature value 0xB0 is written after die 2 is selected, so this write and
                        // the reads below apply to die 2, not die 1.
                        getResponse = _api.SetFeature(address: 0xB0, data: (byte)OtpLockDie2);
                        if (getResponse.Fail) throw new ViperException(AlgoFoundation.ErrorCodes.SET_FEATURE_FAILED, "Failed to Set OTP-L at address 0xB0 Die 2!!! ");

                        par = new SQspiCommandParameters(operation: "Program Execute", instr: 0x10, control: 3, cmd0: Cmd0.OneByte1BitAddr3Bytes1Bit, cmd1: Cmd1.NotInUse, dummyBytes: DummyBytes.NoDummyByte, dataBusWidth: DataTransferWidth.OneBit, statusReg18: 101450496U, statusReg19: 49167U, cmd1Address: 0U); 
                        getResponse = _api.WriteCmdFifoData(command: par, address: 0, data: System.Array.Empty<byte>());
                        if (getResponse.Fail) throw new ViperException(AlgoFoundation.ErrorCodes.SET_FEATURE_FAILED, "Failed to Send Program Execute Die 2!!! ");

                        getResponse = _api.GetFeature(address: 0xB0, data: out byte regValue3);
                        if (getResponse.Fail) throw new ViperException(AlgoFoundation.ErrorCodes.GET_FEATURE_FAILED, "Failed to Get Feature at address 0xB0 Die 2!!! ");

                        // The same bit-0x80 test as die 1, but against OtpLockDie2 and the die 2
                        // readback regValue3.
                        if (((byte)(regValue3 & 0x80)) != ((byte)OtpLockDie2 & 0x80)) throw new ViperException(AlgoFoundation.ErrorCodes.VERIFY_FEATURE_FAILED, $"Failed to Verify OTP-L value at address 0xB0 Die 2- Expected: 0x{((byte)OtpLockDie2) & 0x80:X2} - Actual: {regValue3 & 0x80:X2} !!! ");

                        // This stops die 2 if it reads locked while Unlocked is configured. Die 1
                        // has already been fully processed by this point.
                        if ((regValue3 & 0x20) == 0x20 && Sr1LockDie2 == StatusRegisterProtection.Unlocked) throw new ViperException(AlgoFoundation.ErrorCodes.VERIFY_FEATURE_FAILED, $"Status Register Die 2 is Locked, but expected to be unlocked");

                        if (Sr1LockDie2 == StatusRegisterProtection.Locked)//Locked 
                        {
                            getResponse = _api.SetFeature(address: 0xA0, data: StatusRegisterDie2);
                            if (getResponse.Fail) throw new ViperException(AlgoFoundation.ErrorCodes.SET_FEATURE_FAILED, "Failed to Write Status Register 1 Die 2!!! ");

                            getResponse = _api.GetFeature(address: 0xA0, data: out byte regValue4);
                            if (getResponse.Fail) throw new ViperException(AlgoFoundation.ErrorCodes.GET_FEATURE_FAILED, "Failed to Read Status Register 1 Die 2!!! ");


                            Logger.Info($"Status Register 1 Die 2: 0x{regValue4:X2} ");

                            if (regValue4 != StatusRegisterDie2) throw new ViperException(AlgoFoundation.ErrorCodes.VERIFY_FEATURE_FAILED, $"Failed to Verify Status Register 1 Die 2- Expected: 0x{StatusRegisterDie2:X2} - Actual: {regValue4:X2} !!! ");

                            // The lock value is ORed onto the earlier readback so the other bits
                            // are written back too. For example, regValue3 = 0x80 gives 0x80 |
                            // 0x60 = 0xE0.
                            getResponse = _api.SetFeature(address: 0xB0, data: (byte)(regValue3 | (byte)Sr1LockDie2));
                            if (getResponse.Fail) throw new ViperException(AlgoFoundation.ErrorCodes.SET_FEATURE_FAILED, "Failed to Set SR1-L at address 0xB0 Die 2!!! ");

                            par = new SQspiCommandParameters(operation: "Program Execute", instr: 0x10, control: 3, cmd0: Cmd0.OneByte1BitAddr3Bytes1Bit, cmd1: Cmd1.NotInUse, dummyBytes: DummyBytes.NoDummyByte, dataBusWidth: DataTransferWidth.OneBit, statusReg18: 101450496U, statusReg19: 49167U, cmd1Address: 0U);
                            getResponse = _api.WriteCmdFifoData(command: par, address: 0, data: System.Array.Empty<byte>());
                            if (getResponse.Fail) throw new ViperException(AlgoFoundation.ErrorCodes.SET_FEATURE_FAILED, "Failed to Send Program Execute Die 2!!! ");

                            getResponse = _api.GetFeature(address: 0xB0, data: out byte regValue5);
                            if (getResponse.Fail) throw new ViperException(AlgoFoundation.ErrorCodes.GET_FEATURE_FAILED, "Failed to Get Feature at address 0xB0 Die 2!!! ");

                            Logger.Info($"Feature value from Address 0xB0 Die 2: 0x{regValue5:X2} ");

                            // The lock is confirmed by bit 0x20 of the post-commit readback: for
                            // example, 0xE0 & 0x20 = 0x20 matches Locked.
                            if (((byte)(regValue5 & 0x20)) != ((byte)Sr1LockDie2 & 0x20)) throw new ViperException(AlgoFoundation.ErrorCodes.VERIFY_FEATURE_FAILED, $"Failed to Verify Status Register 1 Lock Die 2- Expected: 0x{(byte)Sr1LockDie2 & 0x20:X2} - Actual: {regValue5 & 0x20:X2} !!! ");

                            // Clears bit 0x40 and keeps the rest. For example, 0xE0 & ~0x40 =
                            // 0xA0, which leaves the OTP-L bit 0x80 and the SR1-L bit 0x20 in
                            // place.
                            getResponse = _api.SetFeature(address: 0xB0, data: (byte)(regValue5 & ~0x40));
                            if (getResponse.Fail) throw new ViperException(AlgoFoundation.ErrorCodes.SET_FEATURE_FAILED, "Failed to Set Feature: OTP-E at address 0xB0 Die 2!!! ");
                        }
                        else
                        {
                            //Unlocked
                            getResponse = _api.GetFeature(address: 0xA0, data: out byte regValue4);
                            // Die 2 unlocked path: it only reads 0xA0 and 0xB0 and compares them,
                            // just like die 1.
                            if (getResponse.Fail) throw new ViperException(AlgoFoundation.ErrorCodes.GET_FEATURE_FAILED, "Failed to Read Status Register 1 Die 2!!! ");

                            Logger.Info($"Status Register 1 Die 2: 0x{regValue4:X2} ");

                            if (regValue4 != StatusRegisterDie2) throw new ViperException(AlgoFoundation.ErrorCodes.VERIFY_FEATURE_FAILED, $"Failed to Verify Status Register 1 Die 2- Expected: 0x{StatusRegisterDie2:X2} - Actual: {regValue4:X2} !!! ");

                            getResponse = _api.GetFeature(address: 0xB0, data: out byte regValue5);
                            if (getResponse.Fail) throw new ViperException(AlgoFoundation.ErrorCodes.GET_FEATURE_FAILED, "Failed to Get Feature at address 0xB0 Die 2!!! ");

                            Logger.Info($"Feature value from Address 0xB0 Die 2: 0x{regValue5:X2} ");

                            if (((byte)(regValue5 & 0x20)) != ((byte)Sr1LockDie2 & 0x20)) throw new ViperException(AlgoFoundation.ErrorCodes.VERIFY_FEATURE_FAILED, $"Failed to Verify Status Register 1 Lock Die 2- Expected: 0x{(byte)Sr1LockDie2 & 0x20:X2} - Actual: {regValue5 & 0x20:X2} !!! ");
                        }
                        break;
                    }

                #endregion DO operation

                #region VERIFY operation

                // Read-only check of both dies against the current settings. An exception from die
                // 1 means die 2 is never selected or checked.
                case JobOperation.RegisterVerifyOnly:

                    VerifyRegisterDie1();
                    VerifyRegisterDie2();

                    break;

                #endregion VERIFY operation

                #region DEBUG operation

                // Logs the raw 0xB0 and 0xA0 values of both dies without comparing them to any
                // setting. Only driver failures throw here.
                case JobOperation.DefaultReadLfmSelection:
                    {
                        SQspiCommandParameters par = new SQspiCommandParameters(operation: "Select Die 1", instr: 0xC2, control: 1, cmd0: Cmd0.OneByte1BitNoAddr, cmd1: Cmd1.NotInUse, dummyBytes: DummyBytes.NoDummyByte, dataBusWidth: DataTransferWidth.OneBit, statusReg18: 101450496U, statusReg19: 49167U, cmd1Address: 0U);
                        var response = _api.WriteCmdFifoData(command: par, address: 0, data: new byte[] { 0x00 });
                        if (response.Fail) throw new ViperException(AlgoFoundation.ErrorCodes.SET_FEATURE_FAILED, "Failed to Select Die 1!!! ");

                        var getResponse = _api.GetFeature(address: 0xB0, data: out byte regValue);
                        if (getResponse.Fail) throw new ViperException(AlgoFoundation.ErrorCodes.GET_FEATURE_FAILED, "Failed to Get Feature at address 0xB0 Die 1!!! ");

                        Logger.Info($"Feature Value from Address 0xB0 Die 1: 0x{regValue:X2} ");

                        // The feature reads in this block each keep their own response variable,
                        // but every one is checked straight after its call.
                        var getResponse1 = _api.GetFeature(address: 0xA0, data: out byte regValue1);
                        if (getResponse1.Fail) throw new ViperException(AlgoFoundation.ErrorCodes.GET_FEATURE_FAILED, "Failed to Read Status Register 1 Die 1!!! ");

                        Logger.Info($"Status Register 1 Die 1: 0x{regValue1:X2} ");

                        par = new SQspiCommandParameters(operation: "Select Die 2", instr: 0xC2, control: 1, cmd0: Cmd0.OneByte1BitNoAddr, cmd1: Cmd1.NotInUse, dummyBytes: DummyBytes.NoDummyByte, dataBusWidth: DataTransferWidth.OneBit, statusReg18: 101450496U, statusReg19: 49167U, cmd1Address: 0U);
                        response = _api.WriteCmdFifoData(command: par, address: 0, data: new byte[] { 0x01 });
                        if (response.Fail) throw new ViperException(AlgoFoundation.ErrorCodes.SET_FEATURE_FAILED, "Failed to Select Die 2!!! ");

                        var getResponse2 = _api.GetFeature(address: 0xB0, data: out byte regValue2);
                        if (getResponse2.Fail) throw new ViperException(AlgoFoundation.ErrorCodes.GET_FEATURE_FAILED, "Failed to Get Feature at address 0xB0 Die 2!!! ");

                        Logger.Info($"Feature Value from Address 0xB0 Die 2: 0x{regValue2:X2} ");

                        var getResponse3 = _api.GetFeature(address: 0xA0, data: out byte regValue3);
                        if (getResponse3.Fail) throw new ViperException(AlgoFoundation.ErrorCodes.GET_FEATURE_FAILED, "Failed to Read Status Register 1 Die 2!!! ");

                        Logger.Info($"Status Register 1 Die 2: 0x{regValue3:X2} ");

                        break;
                    }

                    #endregion DEBUG Operation
            }

            #endregion W25M_OTP_Registers Run
        }

        /// <summary>
        /// Selects die 1 and checks three things: bit 0x80 of 0xB0 against OtpLockDie1, bit 0x20
        /// against Sr1LockDie1, and the whole 0xA0 byte against StatusRegisterDie1. For example,
        /// Protected with Locked expects 0xB0 to read with both 0x80 and 0x20 set, such as 0xA0.
        /// </summary>
        private void VerifyRegisterDie1()
        {
            SQspiCommandParameters par = new SQspiCommandParameters(operation: "Select Die 1", instr: 0xC2, control: 1, cmd0: Cmd0.OneByte1BitNoAddr, cmd1: Cmd1.NotInUse, dummyBytes: DummyBytes.NoDummyByte, dataBusWidth: DataTransferWidth.OneBit, statusReg18: 101450496U, statusReg19: 49167U, cmd1Address: 0U);
            var response = _api.WriteCmdFifoData(command: par, address: 0, data: new byte[] { 0x00 });
            if (response.Fail) throw new ViperException(AlgoFoundation.ErrorCodes.SET_FEATURE_FAILED, "Failed to Select Die 1!!! ");

            var getResponse = _api.GetFeature(address: 0xB0, data: out byte regValue);
            if (getResponse.Fail) throw new ViperException(AlgoFoundation.ErrorCodes.GET_FEATURE_FAILED, "Failed to Get Feature at address 0xB0 Die 1 !!! ");

            Logger.Info($"Feature value from Address 0xB0 Die 1: 0x{regValue:X2} ");

            if (((byte)(regValue & 0x80)) != ((byte)OtpLockDie1 & 0x80)) throw new ViperException(AlgoFoundation.ErrorCodes.VERIFY_FEATURE_FAILED, $"Failed to Verify OTP-L value Die 1 at address 0xB0 - Expected: 0x{((byte)OtpLockDie1) & 0x80:X2} - Actual: {regValue:X2} !!! ");

            // Unlike Run's Locked check, this one also fails when the die reads 0x20 set while
            // Unlocked is configured, since the expected value is 0.
            if (((byte)(regValue & 0x20)) != ((byte)Sr1LockDie1 & 0x20)) throw new ViperException(AlgoFoundation.ErrorCodes.VERIFY_FEATURE_FAILED, $"Failed to Verify Status Register 1 Lock Die 1 - Expected: 0x{(byte)Sr1LockDie1 & 0x20 & 0x20:X2} - Actual: {regValue & 0x20:X2} !!! ");

            getResponse = _api.GetFeature(address: 0xA0, data: out byte regValue1);
            if (getResponse.Fail) throw new ViperException(AlgoFoundation.ErrorCodes.GET_FEATURE_FAILED, "Failed to Read Status Register 1 Die 1!!! ");

            Logger.Info($"Status Register 1 Die 1: 0x{regValue1:X2} ");

            if (regValue1 != StatusRegisterDie1) throw new ViperException(AlgoFoundation.ErrorCodes.VERIFY_FEATURE_FAILED, $"Failed to Verify Status Register 1 Die 1 - Expected: 0x{StatusRegisterDie1:X2} - Actual: {regValue1:X2} !!! ");
        }

        /// <summary>
        /// Same checks as VerifyRegisterDie1, run against die 2's settings after a select command
        /// with data byte 0x01.
        /// </summary>
        private void VerifyRegisterDie2()
        {
            SQspiCommandParameters par = new SQspiCommandParameters(operation: "Select Die 2", instr: 0xC2, control: 1, cmd0: Cmd0.OneByte1BitNoAddr, cmd1: Cmd1.NotInUse, dummyBytes: DummyBytes.NoDummyByte, dataBusWidth: DataTransferWidth.OneBit, statusReg18: 101450496U, statusReg19: 49167U, cmd1Address: 0U);
            var response = _api.WriteCmdFifoData(command: par, address: 0, data: new byte[] { 0x01 });
            if (response.Fail) throw new ViperException(AlgoFoundation.ErrorCodes.SET_FEATURE_FAILED, "Failed to Select Die 2!!! ");

            var getResponse = _api.GetFeature(address: 0xB0, data: out byte regValue);
            if (getResponse.Fail) throw new ViperException(AlgoFoundation.ErrorCodes.GET_FEATURE_FAILED, "Failed to Get Feature at address 0xB0 Die 2 !!! ");

            Logger.Info($"Feature value from Address 0xB0 Die 2: 0x{regValue:X2} ");

            if (((byte)(regValue & 0x80)) != ((byte)OtpLockDie2 & 0x80)) throw new ViperException(AlgoFoundation.ErrorCodes.VERIFY_FEATURE_FAILED, $"Failed to Verify OTP-L value Die 2 at address 0xB0 - Expected: 0x{((byte)OtpLockDie2) & 0x80:X2} - Actual: {regValue:X2} !!! ");

            if (((byte)(regValue & 0x20)) != ((byte)Sr1LockDie2 & 0x20)) throw new ViperException(AlgoFoundation.ErrorCodes.VERIFY_FEATURE_FAILED, $"Failed to Verify Status Register 1 Lock Die 2 - Expected: 0x{(byte)Sr1LockDie2 & 0x20 & 0x20:X2} - Actual: {regValue & 0x20:X2} !!! ");

            getResponse = _api.GetFeature(address: 0xA0, data: out byte regValue1);
            if (getResponse.Fail) throw new ViperException(AlgoFoundation.ErrorCodes.GET_FEATURE_FAILED, "Failed to Read Status Register 1 Die 2 !!! ");

            Logger.Info($"Status Register 1 Die 2: 0x{regValue1:X2} ");

            if (regValue1 != StatusRegisterDie2) throw new ViperException(AlgoFoundation.ErrorCodes.VERIFY_FEATURE_FAILED, $"Failed to Verify Status Register 1 Die 2 - Expected: 0x{StatusRegisterDie2:X2} - Actual: {regValue1:X2} !!! ");
        }

        /// <summary>
        /// Returns true when at least one error was added and false otherwise. Each die is checked
        /// separately, so one call can report errors for both dies.
        /// </summary>
        public bool Validate(Collection<DriverValidationError> errors)
        {
            bool rval = false;

            #region Write Operation Validation 

            // Only a Locked request is checked; with Unlocked, any status byte is accepted here.
            if (Sr1LockDie1 == StatusRegisterProtection.Locked)
            {
                // Both bits 0x80 and 0x01 must be set: 0x81 and 0xFF pass, while 0x80 & 0x81 =
                // 0x80 fails.
                if ((StatusRegisterDie1 & 0x81) != 0x81)
                {
                    errors.Add(new DriverValidationError((int)ErrorCodes.INVALID_PARAMS, $"Invalid value in Status Register Die 1 - SRP1 and SRP0 must both be 1 to lock Status Register 1 Die 1 - Value:0x{StatusRegisterDie1:X2} "));
                    rval = true;
                }
            }

            if (Sr1LockDie2 == StatusRegisterProtection.Locked)
            {

                if ((StatusRegisterDie2 & 0x81) != 0x81)
                {
                    errors.Add(new DriverValidationError((int)ErrorCodes.INVALID_PARAMS, $"Invalid value in Status Register Die 2 - SRP1 and SRP0 must both be 1 to lock Status Register 1 Die 2 - Value:0x{StatusRegisterDie2:X2} "));
                    rval = true;
                }
            }
            #endregion Write Operation Validation

            return rval;
        }

        /// <summary>
        /// Always returns false and adds no errors; being virtual, a derived class can replace it.
        /// </summary>
        public virtual bool Test(Collection<DriverValidationError> errors)
        {
            return false;
        }

        /// <summary>
        /// This method and the three below return null whatever their input, and none of them
        /// touches the device or the settings.
        /// </summary>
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

        #endregion Driver.Driver
    }
}
