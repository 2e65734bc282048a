/*
 * Shuts the device down at the end of a job. Run drives the reset pin low when the device has one
 * and resets the command interface. It then powers down VCC and then VIO, and drives a fixed set
 * of control pins low. It returns no status and does not check the results of the calls it makes.
 */
using System;
using System.Collections.ObjectModel;
using AlgoFoundation;
using AlgoSpiNandPhy;
using DataIO.Viper.DriverInterface.Driver;
using ViperExceptions;

namespace AlgoBase.StdOperations
{
    [Serializable]
    public class PowerDownOperation : IRun
    {
        private readonly IAlgoApi _api;
        private SpiParameters _parms;


        public bool DeviceProgrammingSuccessful { get; set; }

        public bool Optional => false;
        public bool Enabled { get { return _enabled; } set { _enabled = value; } }
        public string Name => "Power Down";

        public bool ModifiesDevice => false;

        public bool RunSerial => false;

        private bool _enabled = true;


        public PowerDownOperation(IAlgoApi api, SpiParameters parameters)
        {

            _api = api;
            _parms = parameters;
        }

        public void Run()
        {
            // Need to remove regulator overrides as per Dut Algorithm diagram.
            if (_parms.HasResetPin)
                _api.SetPin("EX17", false);
            // The command interface is reset while the supplies are still on, before VccPowerDown
            // and VioPowerDown remove them.
            _api.ResetCommandInterface();
            _api.VccPowerDown();
            _api.VioPowerDown();
            _api.SetPin("EX18", false);    // EN_VCC1 signal
            _api.SetPin("EX12", false);    // VIO_SEL1 signal
            _api.SetPin("EX11", false);    // V_SRC1 signal
            _api.SetPin("EX9", false);     // VCC_SEL1 signal
            _api.SetPin("EX1", false);     // CSDL_DIV1 signal
        }

        /// <summary>
        /// Validate and Test report false, and the data and message members return null.
        /// </summary>
        public bool Validate(Collection<DriverValidationError> errors)
        {
            return false;
        }

        public virtual bool Test(Collection<DriverValidationError> errors)
        {
            return false; // Test operation not yet supported
        }

        public byte[] GetData(byte[] dat) { return null; }
        public byte[] PutData(byte[] dat) { return null; }
        public string Get(string msg) { return null; }
        public string Put(string cmd) { return null; }
    }
}
