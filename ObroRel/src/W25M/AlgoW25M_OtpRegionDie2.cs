/*
 * Builds the memory region for the die 2 OTP pages and registers its program, read and verify
 * operations plus a blank check, all sharing the same API, parameters and page geometry.
 */
using System;
using System.Collections.Generic;
using AlgoBase;
using AlgoFoundation;
using AlgoSpiNandPhy;
using DataIO.Logger;
using DataIO.Viper.DriverBase.Driver;
using DataIO.Viper.DriverInterface.Driver;
using ViperExceptions;

namespace ObroRel.W25M
{
    /// <summary>
    /// Region for the OTP pages of die 2; the operations it registers all select die 2. It derives
    /// from MemoryRegionV4, as the die 1 region does.
    /// </summary>
    public class AlgoW25M_OtpRegionDie2 : MemoryRegionV4
    {
        public AlgoW25M_OtpRegionDie2(string name, IDictionary<string, string> regionFeature, IAlgoApi api, SpiParameters parameters, long otpPages, long spareSize, SQspiCommandParameters readCommand, SQspiCommandParameters writeCommand)
            : base(name, 1, otpPages * (parameters.PageSize + spareSize), 0, 0xff, otpPages * (parameters.PageSize + spareSize), false, 0, regionFeature)
        {
            Console.WriteLine("  ****   {0} OTP Operation Created **** : OTP Pages: {1}, Page Size: {2} spareSize: {3}", name, otpPages, parameters.PageSize, spareSize);
            this.Operations.Add(new OtpWriteOperationDie2(api, parameters, spareSize, otpPages, writeCommand, name));
            this.Operations.Add(new OtpReadOperationDie2(api, parameters, spareSize, otpPages, readCommand, name));
            this.Operations.Add(new OtpVerifyOperationDie2(api, parameters, spareSize, otpPages, readCommand, name));
            // The blank check goes into its own list and is given the read command, since it
            // verifies data read back from the pages.
            this.BlankCheckOperation.Add(new OtpBlankCheckOperationDie2(api, parameters, spareSize, otpPages, readCommand, name));
        }
    }
}
