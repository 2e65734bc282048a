/*
 * Defines die 1's flash as a memory region whose block size includes the spare area. It adds
 * write, read, verify and blank-check operations for that region, each built from the same API,
 * settings and spare size.
 */
using System.Collections.Generic;
using AlgoBase;
using AlgoSpiNandPhy;
using DataIO.Viper.DriverBase.Driver;

namespace ObroRel.W25M
{
    public class AlgoW25M_FlashDie1 : MemoryRegionV4
    {
        /// <summary>
        /// Block size is PageCount * (PageSize + spareSize); for example, 64 pages of 2048 bytes
        /// plus 64 spare bytes give 64 * 2112 = 135168 (0x21000) bytes per block. Read, verify and
        /// blank check all share readCommand.
        /// </summary>
        public AlgoW25M_FlashDie1(string name, IDictionary<string, string> regionFeature, IAlgoApi api, SpiParameters para, long spareSize,
                              SQspiCommandParameters readCommand, SQspiCommandParameters writeCommand)
            : base(name, para.BlockCount, ((para.PageCount * (para.PageSize + spareSize))), 0, 0xff, (para.PageCount * (para.PageSize + spareSize)), false, 0, regionFeature)
        {
            System.Console.WriteLine("  ****   {0} W25M Flash Operation Die 1 Created **** : Block Count: 0x{1:X}, Block Size: 0x{2:X} ",
    name, para.BlockCount, (para.PageCount) * (para.PageSize + spareSize));
            System.Console.WriteLine("  ****   {0} W25M Flash Operation Die 1 Created **** : Page Size: 0x{1:X}, spareSize: 0x{2:X} ", name, para.PageSize, spareSize);

            Operations.Add(new FlashWriteOperationDie1(api, para, spareSize, writeCommand, name));
            Operations.Add(new FlashReadOperationDie1(api, para, spareSize, readCommand, name));
            Operations.Add(new FlashVerifyOperationDie1(api, para, spareSize, readCommand, name));
            BlankCheckOperation.Add(new FlashBlankCheckOperationDie1(api, para, spareSize, readCommand, name));
        }
    }
}
