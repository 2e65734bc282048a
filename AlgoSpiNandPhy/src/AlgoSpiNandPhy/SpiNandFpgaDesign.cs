/*
 * Ties one socketed SPI NAND device to the hardware and runs the socket checks on it. InitDut must
 * run first: it creates the AlgoFpgaApi if none is set and stores the DUT and hardware control
 * that both tests then use. DoContinuityTest turns PinResourceFilter into a pin list, or takes
 * every control pin when the filter is empty. It hands that list to the control's continuity check
 * and prints failed pins under readable names from GetRealPinName. DoEmptySocketTest asks the
 * control whether the socket is empty, and FpgaBitStream reads the design image from a resource
 * embedded in this assembly.
 */
using AlgoSpiNandPhy;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;

using AlgoFoundation;
using ViperExceptions;
using DataIO.Viper.Fpga;
using DataIO.Viper.DriverInterface.Driver;
using System;
using System.Linq;

namespace AlgoSpiNandPhy
{
    /// <summary>
    /// Deriving from MarshalByRefObject means callers in another application domain reach this
    /// object through a proxy instead of a copy.
    /// </summary>
    public class SpiNandFpgaDesign : MarshalByRefObject, IDutFpga, IDutDeviceInSocketTests
    {
        /// <summary>
        /// Logger.
        /// </summary>
        protected static readonly DataIO.Logger.DAIOLogger Logger = DataIO.Logger.DAIOLogManager.GetCurrentClassLogger();

        /// <summary>
        /// The SPI NAND PHY API interface
        /// </summary>
        protected IAlgoApi SpiNandApi { get; set; }

        /// <summary>
        /// Gets the fpga bit stream.
        /// </summary>
        /// <value>
        /// fpga resource file.
        /// </value>
        public Stream FpgaBitStream => Assembly.GetExecutingAssembly().GetManifestResourceStream("SdPhy.sdphy.bit");

        /// <summary>
        /// Control and Dut stay null until InitDut, and both tests dereference them, so calling a
        /// test first throws a NullReferenceException.
        /// </summary>
        protected IHardwareControl Control;
        protected IDut Dut;
        private List<IPinResource> _interposerPinResources;

        /// <summary>
        /// Gets or sets the identifier of the DUT
        /// </summary>
        public int DutId { get; set; }

        /// <summary>
        /// Gets the interposer pin resources list.
        /// </summary>
        /// <value>
        /// List of <see cref="IPinResource"/>
        /// </value>
        public List<IPinResource> InterposerPinResources
        {
            get
            {
                // Created on first read, so the getter never returns null and every caller gets
                // the same list to fill.
                if (_interposerPinResources == null)
                {
                    _interposerPinResources = new List<IPinResource>();
                }

                return _interposerPinResources;
            }
        }

        /// <summary>
        /// Each entry is a pin name, or a name and a flag joined by '&amp;'; DoContinuityTest
        /// handles both forms.
        /// </summary>
        public string[] PinResourceFilter { get; protected set; }

        public IHardwareControl ConstructHardwareControl(IHardware controlHardware)
        {
            return null;
        }
        public void InitDut(IHardware dutHardware, IHardwareControl control, IDut dut, IDutData dutData)
        {
            // The API is only built when none is set, so an instance assigned earlier, for example
            // by a derived class, is kept and repeated InitDut calls reuse it.
            if (SpiNandApi == null)
            {
                SpiNandApi = new AlgoFpgaApi(dutHardware, control, dut, dutData);
            }

            this.Dut = dut;
            this.Control = control;

            this.DutId = dut.Id;

            Logger.Info(" *****  DUT{0}  ****   Init DUT ***** ", this.DutId);

            // The check only logs, and InitDut carries on either way.
            if (control is IFeatureDiscovery)
            {
                Logger.Info(" *****  DUT{0}  **** IFeatureDiscovery part of Control ***** ", this.DutId);
            }
            else
            {
                Logger.Info(" *****  DUT{0}  **** ERROR: IFeatureDiscovery not part of Control ***** ", this.DutId);
            }
        }

        /// <summary>
        /// Executes the continuity test for the algo
        /// </summary>
        /// <returns>
        /// Returns a boolean indicating failure or pass
        /// </returns>
        public virtual bool DoContinuityTest()
        {
            List<IPinResource> checkContinuityList;

            // A null or empty filter means every pin the control reports is checked.
            if (PinResourceFilter == null || PinResourceFilter.Length == 0)
            {
                Console.WriteLine(" *** Empty Pin List for Continuity Test *** ");
                checkContinuityList = Control.PinResources;
            }
            else
            {
                checkContinuityList = new List<IPinResource>();

                foreach (string pin in PinResourceFilter)
                {
                    // For "CLK&SKIP", split[1] is "SKIP", so the pin is left out and logged; any
                    // other text after '&' throws a ViperException with ERROR_INVALID_PARAMETER.
                    var split = pin.Split('&');
                    if (split.Length > 1)
                    {
                        if (split[1].Contains("SKIP"))
                            Console.WriteLine("   Skip pin: '{0}' for continuity test ", split[0]);
                        else
                            throw new ViperException(ErrorCodes.ERROR_INVALID_PARAMETER, $"Pin '{pin}' not found");
                    }
                    else
                    {
                        // A name with no matching control pin is dropped without a message, and a
                        // name listed twice adds the pin twice.
                        if (Control.PinResources.Any(x => x.PinName == split[0]))
                        {
                            checkContinuityList.Add(Control.PinResources.Find(x => x.PinName == split[0]));
                        }
                    }
                }
            }

            var failedPins =Control.DutContinuityCheck(Dut, checkContinuityList);

            // Any failed pin marks the DUT display as failed before the list is printed.
            if (failedPins.Count != 0)
            {
                StringBuilder continuityFailList = new StringBuilder();
                Control.SetDutDisplay(Dut, DutState.Failed);
                continuityFailList.AppendLine(string.Format("DUT {0} Continuity FAIL, on following pins:", Dut.Id));
                foreach (IPinResource pinResource in failedPins)
                {
                    continuityFailList.AppendLine(string.Format("    DUT {0}:{1}", Dut.Id, GetRealPinName(pinResource.PinName)));
                }
                Console.WriteLine(continuityFailList.ToString());
                return true; // for fail
            }
            return false;
        }

        /// <summary>
        /// Executes the empty socket test for the algo
        /// </summary>
        /// <returns>
        /// Returns a boolean indicating whether the socket is empty
        /// </returns>
        public virtual bool DoEmptySocketTest()
        {
            // The result comes straight from the control, true when it finds the socket empty.
            return Control.IsDutEmpty(Dut);
        }

        /// <summary>
        /// Adds the socket signal to the extension pin names EX1, EX2 and EX9 to EX18, so "EX18"
        /// becomes "EX18 - CLK"; any other name comes back unchanged.
        /// </summary>
        private string GetRealPinName(string inPin)
        {
            var fixedPinName = inPin;  // default to original name.
            switch (inPin)
            {
                case "EX1": fixedPinName = "EX1 - CS1"; break;
                case "EX2": fixedPinName = "EX2 - CS2"; break;
                case "EX9": fixedPinName = "EX9 - D0"; break;
                case "EX10": fixedPinName = "EX10 - D1"; break;
                case "EX11": fixedPinName = "EX11 - D2"; break;
                case "EX12": fixedPinName = "EX12 - D3"; break;
                case "EX13": fixedPinName = "EX13 - D4"; break;
                case "EX14": fixedPinName = "EX14 - D5"; break;
                case "EX15": fixedPinName = "EX15 - D6"; break;
                case "EX16": fixedPinName = "EX16 - D7"; break;
                case "EX17": fixedPinName = "EX17 - RST"; break;
                case "EX18": fixedPinName = "EX18 - CLK"; break;
            }

            return fixedPinName;
        }
    }
}
