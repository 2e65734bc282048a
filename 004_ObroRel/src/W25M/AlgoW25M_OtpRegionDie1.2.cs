using System;
using System.Collections.Generic;
using DataIO.LumenX.Utilities;
using AlgoBase;
using AlgoFoundation;
using AlgoSpiMpc.Win_MD9_use;
using AlgoSpiNandPhy;
using DataIO.Logger;
using DataIO.Viper.DriverBase.Driver;
using DataIO.Viper.DriverInterface.Driver;
using ViperExceptions;

namespace ObroRel.W25M
{
    using MemoryRegion = MemoryRegionV3;

    /// <summary>
    /// Region covering the OTP pages of die 1, wiring up program, read, verify and blank-check
    /// operations that each select die 1 before touching the chip.
    /// </summary>
    [Serializable]
    public class AlgoW25M_OtpRegionDie1 : MemoryRegion
    {
        /// <summary>
        /// Region size is otpPages * (PageSize + spareSize); for example 10 pages of 2048 + 64
        /// bytes give 21120 bytes. The same product is used as the slice size, so the whole OTP
        /// area is one slice.
        /// </summary>
        public AlgoW25M_OtpRegionDie1(string name, IDictionary<string, string> regionFeature, IAlgoApi api, SpiParameters parameters, long otpPages, long spareSize, SQspiCommandParameters readCommand, SQspiCommandParameters writeCommand)
            : base(name, 1, otpPages * (parameters.PageSize + spareSize), 0, 0xff, otpPages * (parameters.PageSize + spareSize), false, 0, regionFeature)
        {
            Console.WriteLine("  ****   {0} OTP Operation Created **** : OTP Pages: {1}, Page Size: {2} spareSize: {3}",name,otpPages,parameters.PageSize,spareSize);
            // Every operation gets the same page count and spare size, so all of them agree on the
            // slice length.
            this.Operations.Add(new OtpWriteOperationDie1(api, parameters, spareSize, otpPages, writeCommand,name));
            this.Operations.Add(new OtpReadOperationDie1(api, parameters, spareSize, otpPages, readCommand,name));
            this.Operations.Add(new OtpVerifyOperationDie1(api, parameters, spareSize, otpPages, readCommand,name));
            this.BlankCheckOperation.Add(new OtpBlankCheckOperationDie1(api, parameters, spareSize, otpPages, readCommand, name));
        }

    }
}
