using AlgoSpiNandPhy;
using DataIO.Viper.DriverBase.Driver;
using ViperExceptions;
using System.Collections.Generic;
using AlgoBase;
using DataIO.Viper.DriverInterface.Driver;
using AlgoFoundation;

namespace ObroRel.W25M
{

    /// <summary>
    /// OTP region on die 1, sized otpPages * (PageSize + spare) with 0xFF as the blank value and
    /// held as one slice. It covers the OTP pages of die 1, wiring up program, read, verify and
    /// blank-check operations that each select die 1 before touching the chip.
    /// </summary>
    public class AlgoW25M_OtpRegionDie1 : MemoryRegionV4
    {
        /// <summary>
        /// Region size is otpPages * (PageSize + spareSize); for example 10 pages of 2048 + 64
        /// bytes give 21120 bytes. The same product is used as the slice size, so the whole OTP
        /// area is one slice.
        /// </summary>
        public AlgoW25M_OtpRegionDie1(string name, IDictionary<string, string> regionFeature, IAlgoApi api, SpiParameters parameters, long otpPages, long spareSize, SQspiCommandParameters readCommand, SQspiCommandParameters writeCommand) : 
            base(name, 1, (otpPages * (parameters.PageSize + spareSize)), 0, 0xFF, (otpPages * (parameters.PageSize + spareSize)), false, 0, regionFeature)
        {
            System.Console.WriteLine("  ****   {0} OTP Operation Created **** : OTP Pages: {1}, Page Size: {2} spareSize: {3}", name, otpPages, parameters.PageSize, spareSize);
            // Every operation gets the same page count and spare size, so all of them agree on the
            // slice length.

            // Program, read and verify are registered as normal operations; blank check goes in
            // its own list.
            Operations.Add(new OtpWriteOperationDie1(api, parameters, spareSize, otpPages, writeCommand, name));
            Operations.Add(new OtpReadOperationDie1(api, parameters, spareSize, otpPages, readCommand, name));
            Operations.Add(new OtpVerifyOperationDie1(api, parameters, spareSize, otpPages, readCommand, name));
            BlankCheckOperation.Add(new OtpBlankCheckOperationDie1(api, parameters, spareSize, otpPages, readCommand, name));
        }
    }
}
