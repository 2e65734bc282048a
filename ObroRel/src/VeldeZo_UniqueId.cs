/*
 * Reads the device's unique ID inside one Run call. It reads feature register 0xB0, writes it back
 * with bit 0x40 set, and reads it again to confirm. It then reads as many bytes as
 * Parameters.UniqueId holds and logs them. Finally it clears the bit the same way and confirms
 * again. Every driver response is checked, and any failing or mismatched step throws a
 * ViperException whose error code names the kind of failure. The other IRun members return fixed
 * values.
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
    /// <summary>
    /// Reads the Unique ID page (OTP page 0) into Parameters.UniqueId. OTP-E (bit 6 of feature
    /// 0xB0) is set for the read and cleared again afterwards.
    /// </summary>
    [Serializable]
    public class VeldeZo_UniqueId : IRun
    {
        /// <summary>
        /// Driver API through which every feature and FIFO command in Run is issued.
        /// </summary>
        private IAlgoApi _api;
        /// <summary>
        /// Shared parameters: the length of UniqueId sets how many bytes are read, and the same
        /// array receives them.
        /// </summary>
        private SpiParameters _parms;
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();
        public bool Optional => false;

        private bool _enabled = true;
        public bool Enabled
        {
            get => _enabled;
            set => _enabled = value;
        }

        public string Name => "Unique ID";
        public bool ModifiesDevice => false;

        public bool RunSerial => true;

        /// <summary>
        /// Only stores the references; nothing reaches the device until Run.
        /// </summary>
        public VeldeZo_UniqueId(IAlgoApi api, SpiParameters parameters)
        {
            _api = api;
            _parms = parameters;
        }

        public void Run()
        {
            spiApiResponse spir;

            // Enter OTP mode
            spir = _api.GetFeature(0xB0, out byte regVal);
            if (spir.Fail)
                throw new ViperException(ErrorCodes.DriverRegionProtocolError, "Failed to Get Feature at address 0xB0 !!! ");

            // OR keeps the register's other bits, so a read of 0x10 is written back as 0x50.
            spir = _api.SetFeature(0xB0, (byte)(regVal | 0x40));
            if (spir.Fail)
                throw new ViperException(ErrorCodes.DriverRegionWriteFailure, "Failed to Set Feature: OTP-E at address 0xB0 !!! ");

            // Verify
            spir = _api.GetFeature(0xB0, out byte regReadback);
            if (spir.Fail)
                throw new ViperException(ErrorCodes.DriverRegionProtocolError, "Failed to Get Feature at address 0xB0 !!! ");
            // The whole byte is compared, so a change in any other bit also counts as a failed
            // entry.
            if (regReadback != (regVal | 0x40))
                throw new ViperException(ErrorCodes.DriverRegionVerifyFailure, "Failed to Enter OTP Mode - OTP-E bit not set !!! ");

            // Page Data Read (13h) of page 0, then Read (03h) from column 0 with 8 dummy clocks.
            SQspiCommandParameters readUid = new SQspiCommandParameters("Read Unique ID", 0x0313u, 0x20u,
                Cmd0.OneByte1BitAddr3Bytes1Bit, Cmd1.OneByte1BitAddr2Bytes1Bit, DummyBytes.Dummy1ByteWidth1Bit,
                DataTransferWidth.OneBit, 0x09000100u, 0xC00Fu, 0u);
            // Reads from FIFO offset 0 for exactly UniqueId.Length bytes.
            spir = _api.ReadDataFifo(readUid, 0, (uint)_parms.UniqueId.Length, out byte[] uid);
            if (spir.Fail)
                throw new ViperException(ErrorCodes.DriverRegionReadFailure, "Failed to Read Unique ID - " + spir.ResponseString);
            // Copies into the existing array instead of replacing it, so every holder of
            // _parms.UniqueId sees the new ID.
            Array.Copy(uid, _parms.UniqueId, _parms.UniqueId.Length);
            Logger.Info(_api.CreateStringFromBuffer("Unique ID: ", _parms.UniqueId));

            // Exit OTP mode
            spir = _api.GetFeature(0xB0, out regVal);
            // The register is read again rather than reusing the earlier value, so only bit 0x40
            // is removed from its current contents.
            if (spir.Fail)
                throw new ViperException(ErrorCodes.DriverRegionProtocolError, "Failed to Get Feature at address 0xB0 !!! ");

            // Masking clears just bit 0x40, so 0x50 becomes 0x10.
            spir = _api.SetFeature(0xB0, (byte)(regVal & ~0x40));
            if (spir.Fail)
                throw new ViperException(ErrorCodes.DriverRegionWriteFailure, "Failed to Set Feature: OTP-E at address 0xB0 !!! ");

            // Verify
            spir = _api.GetFeature(0xB0, out regReadback);
            if (spir.Fail)
                throw new ViperException(ErrorCodes.DriverRegionProtocolError, "Failed to Get Feature at address 0xB0 !!! ");
            // As on entry, the full byte must match the value that was written.
            if (regReadback != (regVal & ~0x40))
                throw new ViperException(ErrorCodes.DriverRegionVerifyFailure, "Failed to Exit OTP Mode - OTP-E bit not cleared !!! ");
        }

        /// <summary>
        /// Adds nothing to errors and returns false.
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
        /// These data and string hooks return null and ignore their argument.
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
    }
}
