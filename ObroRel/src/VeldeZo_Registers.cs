/*
 * Programs or checks the lock on Status Register 1 of a SPI NAND device, as selected by the job
 * operation in the parameters. Run reads feature register 0xB0 to find the current lock bit (0x20)
 * and compares it with the configured Sr1Lock. When locking, it writes and verifies register 0xA0,
 * sets bits 0x60 in 0xB0, issues a Program Execute command, checks the lock bit and clears OTP-E
 * again. Validate checks beforehand that a value meant for locking has both bits of mask 0x81 set.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using DataIO.Logger;
using DataIO.Viper.DriverInterface.Driver;
using AlgoFoundation;
using AlgoBase;
using AlgoSpiNandPhy;
using System.Runtime.Serialization.Formatters;

namespace ObroRel
{   
    [Serializable]
    public class VeldeZo_Registers : IRun
    {
      protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();
        #region private fields
        private  IAlgoApi _api;
        private SpiParameters _parms;
        #endregion
        
        #region IOperation interface implementation
        public bool Optional => false;
        private bool _enabled = true;
        public bool Enabled
        {
            get => _enabled;
            set => _enabled = value;
        }
        public string Name => "Registers";
        public bool ModifiesDevice => false;

        /// <summary>
        /// The chosen lock state decides which branch Run takes. Its enum value is also ORed
        /// directly into register 0xB0.
        /// </summary>
        [Configurable("Status Register 1 Lock", access: ConfigurationAccess.ReadWriteContinuous,
            help: "See Notes for more info... ")]
        public StatusRegisterProtection Sr1Lock { get; set; }
        /// <summary>
        /// The value expected in, or written to, register 0xA0. It is declared dependent on Sr1Lock
        /// being Locked.
        /// </summary>
        [Configurable("Status Register 1", access: ConfigurationAccess.ReadWriteContinuous,
            help: "See Notes for more info... ")]
        [DependentConfigurable("Status Register 1 Lock", Condition.Equal, StatusRegisterProtection.Locked)]
        public Byte StatusRegister { get; set; }

        public bool RunSerial=> true;

        /// <summary>
        /// Locked is 0x60, the bits set in feature register 0xB0. Only bit 0x20 of it is compared
        /// when the lock state is verified.
        /// </summary>
        public enum StatusRegisterProtection
        {
            [Description("0x00: Default Status Register 1 Unlocked (default)")]
            Unlocked = 0,
            [Description("0x20: Select Status Register 1 Locked (OTP)")]
            Locked = 0x60
        }

        public VeldeZo_Registers(IAlgoApi api, SpiParameters parameters)
        {
            _api = api;
            _parms = parameters;

          Sr1Lock = StatusRegisterProtection.Unlocked;
            StatusRegister = 0b00000000;
        }
        #endregion

        #region IRun interface implementation
        /// <summary>
        /// Dispatches on _parms.JobOperation. Any value other than the three cases handled here
        /// leaves the switch with no access to the device.
        /// </summary>
        public void Run()
        {
            spiApiResponse r;
            switch (_parms.JobOperation)
            {
                case JobOperation.RegisterProgAndVerify:
                {
                    r = _api.GetFeature(0xB0, out byte regVal);
                    if (r.Fail)
                        throw new ViperExceptions.ViperException(ErrorCodes.ReadError, "Failed to Get Feature at address 0xB0 !!! ");

                    // Once the lock bit is set on the device, an Unlocked configuration cannot be
                    // satisfied, so the job fails before anything is written.
                    if ((regVal & 0x20) == 0x20 && Sr1Lock == StatusRegisterProtection.Unlocked)
                        throw new ViperExceptions.ViperException(ErrorCodes.VerificationError,
                            $"Status Register is Locked, but expected to be unlocked");
            
                    if (Sr1Lock==StatusRegisterProtection.Locked)
                    {
                      // The status register value is written and read back before the lock is
                      // applied, so the lock is never committed over a value that failed to
                      // verify.
                      r = _api.SetFeature(0xA0, StatusRegister);
                      if (r.Fail)
                        throw new ViperExceptions.ViperException(ErrorCodes.WriteError, "Failed to Write Status Register 1 !!! ");
              
                      r = _api.GetFeature(0xA0, out byte srVal);
                      if (r.Fail)
                        throw new ViperExceptions.ViperException(ErrorCodes.ReadError, $"Failed to Read Status Register 1 !!! ");
                      Logger.Info($"Status Register 1 : 0x{srVal:X2} ");
                     
                      if (!(srVal == StatusRegister))
                        throw new ViperExceptions.ViperException(ErrorCodes.VerificationError,$"Failed to Verify Status Register 1 - Expected: 0x{StatusRegister:X2} - Actual: 0x{srVal:X2} !!! ");

                      // SR1-L and OTP-E (0x60) are set on top of the bits read earlier, so ECC-E
                      // and BUF are kept.
                      r = _api.SetFeature(0xB0, (byte) (regVal | (byte) Sr1Lock));
                      if (r.Fail)
                          throw new ViperExceptions.ViperException(ErrorCodes.WriteError, "Failed to Set SR1-L at address 0xB0 !!! ");
              
                      // The Program Execute command is built inline and sent with no data bytes.
                      // It is issued after the bits in 0xB0 are set and before the lock bit is
                      // read back.
                      SQspiCommandParameters exec = new SQspiCommandParameters("Program Execute", 16, 3, Cmd0.OneByte1BitAddr3Bytes1Bit, Cmd1.NotInUse,
                          DummyBytes.NoDummyByte, DataTransferWidth.OneBit, 0x60C0300, 0xc00f, 0);
                      r = _api.WriteCmdFifoData(exec, 0, new byte[0] );
                      if(r.Fail)
                          throw new ViperExceptions.ViperException(ErrorCodes.WriteError, "Failed to Send Program Execute !!! ");

                      r = _api.GetFeature(0xB0, out regVal);
                      if (r.Fail)
                        throw new ViperExceptions.ViperException(ErrorCodes.ReadError, "Failed to Get Feature at address 0xB0 !!! ");
                      Logger.Info($"Feature value from Address 0xB0 : 0x{regVal:X2} ");
                      // Only bit 0x20 is compared. With Locked, (0x60 & 0x20) gives 0x20, so a
                      // readback such as 0x70 passes.
                      if (!((regVal & 0x20) == ((byte)Sr1Lock & 0x20)))
                        throw new ViperExceptions.ViperException(ErrorCodes.VerificationError,
                            $"Failed to Verify Status Register 1 Lock - Expected: 0x{((byte) Sr1Lock & 0x20)&0x20:X2} - Actual: 0x{regVal & 0x20:X2} !!! ");

                      // OTP-E is cleared again, so later operations address the main array.
                      r = _api.SetFeature(0xB0, (byte) (regVal & ~0x40));
                      if (r.Fail)
                          throw new ViperExceptions.ViperException(ErrorCodes.WriteError, "Failed to Set Feature: OTP-E at address 0xB0 !!! ");
                    }
                    else
                    {
                        // Unlocked path: nothing is written. The register value must equal
                        // StatusRegister (0 by default), and the lock bit must read 0, because
                        // (0x00 & 0x20) is 0.
                        r = _api.GetFeature(0xA0, out byte srVal);
                        if (r.Fail)
                            throw new ViperExceptions.ViperException(ErrorCodes.ReadError, $"Failed to Read Status Register 1 !!! ");
                        Logger.Info($"Status Register 1 : 0x{srVal:X2} ");
                     
                        if (!(srVal == StatusRegister))
                            throw new ViperExceptions.ViperException(ErrorCodes.VerificationError,$"Failed to Verify Status Register 1 - Expected: 0x{StatusRegister:X2} - Actual: 0x{srVal:X2} !!! ");

                        r = _api.GetFeature(0xB0, out regVal);
                        if (r.Fail)
                            throw new ViperExceptions.ViperException(ErrorCodes.ReadError, "Failed to Get Feature at address 0xB0 !!! ");
                        Logger.Info($"Feature value from Address 0xB0 : 0x{regVal:X2} ");
                        if (!((regVal & 0x20) == ((byte)Sr1Lock & 0x20)))
                            throw new ViperExceptions.ViperException(ErrorCodes.VerificationError,
                                $"Failed to Verify Status Register 1 Lock - Expected: 0x{((byte) Sr1Lock & 0x20):X2} - Actual: 0x{regVal & 0x20:X2} !!! ");
                    }

                    break;
                }
                case JobOperation.RegisterVerifyOnly:
                {
                    VerifyRegister();

                    break;
                }
                // Only reads both registers and logs their values. It fails only if a read itself
                // fails.
                case JobOperation.DefaultReadLfmSelection:
                {
                    r = _api.GetFeature(0xB0, out byte regVal);
                    if (r.Fail)
                        throw new ViperExceptions.ViperException(ErrorCodes.ReadError, "Failed to Get Feature at address 0xB0 !!! ");
                    Logger.Info($"Feature Value from Address 0xB0 : 0x{regVal:X2} ");

                    r = _api.GetFeature(0xA0, out byte srVal);
                    if (r.Fail)
                        throw new ViperExceptions.ViperException(ErrorCodes.ReadError, $"Failed to Read Status Register 1 !!! ");
                    Logger.Info($"Status Register 1 : 0x{srVal:X2} ");
                    break;
                }
            }
        }

        /// <summary>
        /// The lock bit is always checked. Register 0xA0 is compared with StatusRegister only when
        /// Sr1Lock is Locked, so with Unlocked any value in the status register passes.
        /// </summary>
        private void VerifyRegister()
        {
            spiApiResponse r = _api.GetFeature(0xB0, out byte regVal);
            if (r.Fail)
                throw new ViperExceptions.ViperException(ErrorCodes.ReadError, "Failed to Get Feature at address 0xB0 !!! ");
            Logger.Info($"Feature value from Address 0xB0 : 0x{regVal:X2} ");
            if (!((regVal & 0x20) == ((byte)Sr1Lock & 0x20)))
                throw new ViperExceptions.ViperException(ErrorCodes.VerificationError,
                    $"Failed to Verify Status Register 1 Lock - Expected: 0x{((byte) Sr1Lock & 0x20):X2} - Actual: 0x{regVal & 0x20:X2} !!! ");

            if (Sr1Lock == StatusRegisterProtection.Locked)
            {

              r = _api.GetFeature(0xA0, out byte srVal);
              if (r.Fail)
                throw new ViperExceptions.ViperException(ErrorCodes.ReadError, $"Failed to Read Status Register 1 !!! ");
              Logger.Info($"Status Register 1 : 0x{srVal:X2} ");
                   
              if (!(srVal == StatusRegister))
                throw new ViperExceptions.ViperException(ErrorCodes.VerificationError,$"Failed to Verify Status Register 1 - Expected: 0x{StatusRegister:X2} - Actual: 0x{srVal:X2} !!! ");

            }

        }
        #endregion
        
        #region IValidate interface implementation
        /// <summary>
        /// Only a Locked configuration is checked. StatusRegister must have both bits of mask 0x81
        /// set. For example, 0x80 &amp; 0x81 gives 0x80, which is not 0x81, so an error is added
        /// and the method returns true. With Unlocked it always returns false.
        /// </summary>
        public bool Validate(Collection<DriverValidationError> errors)
        {
            bool errorFound = false;
            if (Sr1Lock == StatusRegisterProtection.Locked)
            {
                if ((StatusRegister & 0x81) != 0x81)
                {
                    errors.Add(new DriverValidationError((int) ErrorCodes.ConfigError,
                        $"Invalid value in Status Register - SRP1 and SRP0 must both be 1 to lock Status Register 1 - Value:0x{StatusRegister:X2} "));
                    errorFound = true;
                }
            }

            return errorFound;
        }
        public virtual bool Test(Collection<DriverValidationError> errors)
        {
            return false;
        }
        #endregion

        #region IData interface implementation
        public byte[] GetData(byte[] dat)
        {
            return null;
        }
        public byte[] PutData(byte[] dat)
        {
            return null;
        }
        #endregion

        #region IConfig interface implementation
        public string Get(string msg)
        {
            return null;
        }
        public string Put(string cmd)
        {
            return null;
        }
        #endregion
    }
}
