/*
 * Builds one OTP memory region whose slice count is the number of OTP pages and whose slice size
 * is one page plus the given spare bytes. It attaches write, read and verify operations plus a
 * blank-check operation, all sharing the same API, parameters, sizes and region name.
 */
using System.Collections.Generic;
using AlgoBase;
using AlgoSpiNandPhy;
using DataIO.Viper.DriverBase.Driver;
using DataIO.Viper.DriverInterface.Driver;

namespace ObroRel
{
    public class VeldeZo_OtpRegion : MemoryRegionV4
    {
        public VeldeZo_OtpRegion(string name, IDictionary<string, string> regionFeature, IAlgoApi api, SpiParameters parameters, long otpPages, long spareSize, SQspiCommandParameters readCommand,
            SQspiCommandParameters writeCommand)
            : base(name, otpPages, parameters.PageSize + spareSize, 0, 0xff, parameters.PageSize + spareSize, false, 0, regionFeature)
        {
            System.Console.WriteLine("  ****   {0} OTP Operation Created **** : OTP Pages: {1}, Page Size: {2} spareSize: {3}", name, otpPages, parameters.PageSize, spareSize);

            // The operations are added in write, read, verify order. Only the writer gets
            // writeCommand; read, verify and blank check all use readCommand.
            Operations.Add(new OtpWriteOperation(api, parameters, spareSize, otpPages, writeCommand, name));
            Operations.Add(new OtpReadOperation(api, parameters, spareSize, otpPages, readCommand, name));
            Operations.Add(new OtpVerifyOperation(api, parameters, spareSize, otpPages, readCommand, name));
            BlankCheckOperation.Add(new OtpBlankCheckOperation(api, parameters, spareSize, otpPages, readCommand, name));

        }
    }
}
