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
    /// held as one slice.
    /// </summary>
    public class AlgoW25M_OtpRegionDie1 : MemoryRegionV4
    {
        public AlgoW25M_OtpRegionDie1(string name, IDictionary<string, string> regionFeature, IAlgoApi api, SpiParameters parameters, long otpPages, long spareSize, SQspiCommandParameters readCommand, SQspiCommandParameters writeCommand) : 
            base(name, 1, (otpPages * (parameters.PageSize + spareSize)), 0, 0xFF, (otpPages * (parameters.PageSize + spareSize)), false, 0, regionFeature)
        {
            System.Console.WriteLine("  ****   {0} OTP Operation Created **** : OTP Pages: {1}, Page Size: {2} spareSize: {3}", name, otpPages, parameters.PageSize, spareSize);

            // Program, read and verify are registered as normal operations; blank check goes in
            // its own list.
            Operations.Add(new OtpWriteOperationDie1(api, parameters, spareSize, otpPages, writeCommand, name));
            Operations.Add(new OtpReadOperationDie1(api, parameters, spareSize, otpPages, readCommand, name));
            Operations.Add(new OtpVerifyOperationDie1(api, parameters, spareSize, otpPages, readCommand, name));
            BlankCheckOperation.Add(new OtpBlankCheckOperationDie1(api, parameters, spareSize, otpPages, readCommand, name));
        }
    }
}
