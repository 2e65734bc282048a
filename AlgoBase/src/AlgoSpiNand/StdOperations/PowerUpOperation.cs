/*
 * Powers up the target device as one IRun step built from SpiParameters. The constructor picks one
 * voltage for both Vcc and Vio from the I/O voltage. Run sets a fixed set of pins high, turns on
 * both supplies, waits, resets the command interface, applies the clock speed and, when the part
 * has a reset pin, releases it. The other IRun members give fixed answers.
 */
namespace AlgoSpiNand.StdOperations
{
    using System;
    using System.Collections.ObjectModel;
    using DataIO.Viper.DriverInterface.Driver;
    using System.Threading;
    using AlgoSpiNandPhy;
    using AlgoBase;

    [Serializable]
    public class PowerUpOperation : IRun
    {
        private readonly IAlgoApi _api;
        private readonly SpiParameters _parms;

        public float VccVoltage { get; set; }
        public float VioVoltage { get; set; }

        private bool _enabled = true;
        

        public PowerUpOperation(IAlgoApi api, SpiParameters parameters)
        {
            this._api = api;
            this._parms = parameters;

           // Vcc and Vio are always set to the same level, in mV as the API takes it. A
           // VoltageLevel that is not listed leaves both at 0.
           switch (_parms.IoVoltage)
             {
                case VoltageLevel.V12:
                {
                    VccVoltage = 1200f;
                    VioVoltage = 1200f;
                    break;
                }
                case VoltageLevel.V18:
                {
                    VccVoltage = 1800f;
                    VioVoltage = 1800f;
                    break;
                }
                case VoltageLevel.V250:
                {
                    VccVoltage = 2500f;
                    VioVoltage = 2500f;
                    break;
                }
                case VoltageLevel.V33:
                {
                    VccVoltage = 3300f;
                    VioVoltage = 3300f;
                    break;
                }
            }

        }




    
        /// <summary>
        /// Uses the voltages chosen in the constructor, so an unlisted VoltageLevel means both
        /// supplies are powered up with 0 mV.
        /// </summary>
        public void Run()
        {


            _api.SetPin("EX1", true);
            _api.SetPin("EX9", true);
            _api.SetPin("EX11", true);
            _api.SetPin("EX12", true);
            _api.SetPin("EX18", true);

            _api.VccPowerUp(VccVoltage);
            _api.VioPowerUp(VioVoltage);
            // Blocks the calling thread for 5 ms with both supplies on, before the interface reset
            // and the clock setting.
            Thread.Sleep(5);

            _api.ResetCommandInterface();

            _api.ClockSpeed = _parms.ClockSpeed;

            // Release reset pin after Power up
            if (_parms.HasResetPin)  _api.SetPin("EX17", true);
         }




        /// <summary>
        /// Always answers false and adds nothing to errors; the data and command members below
        /// always return null.
        /// </summary>
        public bool Validate(Collection<DriverValidationError> errors)
        {
            return false;
        }

        public virtual bool Test(Collection<DriverValidationError> errors)
        {
            return false;
        }

        public Byte[] GetData(Byte[] dat)
        {
            return null;
        }

        public Byte[] PutData(Byte[] dat)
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


        /// <summary>
        /// Optional is fixed at false; Enabled starts true and is the only flag here that callers
        /// can change.
        /// </summary>
        public Boolean Optional
        {
            get { return false; }
        }

        public Boolean Enabled
        {
            get { return this._enabled; }
            set { this._enabled = value; }
        }
        public string Name { get { return "Power Up"; } }

        public bool ModifiesDevice { get { return false; } }

        public bool RunSerial { get { return false; } }

    }
}
