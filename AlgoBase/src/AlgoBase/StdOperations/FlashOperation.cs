/*
 * Describes one flash region whose slices are blocks of PageCount × (PageSize + spareSize) bytes.
 * For example, 64 pages of 2048 + 64 bytes give 0x21000 bytes. Both constructors pass that size
 * and BlockCount to the base region and register program, read and verify operations, plus a
 * separate blank check. They differ only in the command that verify and blank check use for
 * program-and-verify jobs.
 */
using System;
using System.Collections.Generic;
using AlgoSpiNandPhy;
using DataIO.Viper.DriverBase.Driver;
using DataIO.Viper.DriverInterface.Driver;

namespace AlgoBase.StdOperations
{

    public class FlashOperation : MemoryRegionV4
    {
        /// <summary>
        /// Without a separate program-verify command, readCommand fills both command slots of
        /// verify and blank check.
        /// </summary>
        public FlashOperation(string name,
            IDictionary<string, string> regionFeature,
            IAlgoApi api,
            SpiParameters para,
            long spareSize,
            SQspiCommandParameters readCommand,
            SQspiCommandParameters writeCommand)
            : base(name, para.BlockCount, (para.PageCount * (para.PageSize + spareSize)), (long)0, (byte)0xFF, (para.PageCount * (para.PageSize + spareSize)), false, (long)0, regionFeature)
        {
            // The same size expression as the base call is printed, so the log shows the block
            // size the region was built with.
            Console.WriteLine("  ****   {0} Flash Operation Created **** : Block Count: 0x{1:X}, Block Size: 0x{2:X} ", name, para.BlockCount, (para.PageCount * (para.PageSize + spareSize)));
            Console.WriteLine("  ****   {0} Flash Operation Created **** : Page Size: 0x{1:X}, spareSize: 0x{2:X} ", name, para.PageSize, spareSize);

            // Operations are added in the order write, read, verify.
            Operations.Add(new FlashWriteOperation(api, para, spareSize, writeCommand, name));
            Operations.Add(new FlashReadOperation(api, para, spareSize, readCommand, name));
            Operations.Add(new FlashVerifyOperation(api, para, spareSize, readCommand, readCommand, name));

            // Blank check goes into its own list, apart from Operations.
            BlankCheckOperation.Add(new FlashBlankCheckOperation(api, para, spareSize, readCommand, readCommand, name));
        }

        /// <summary>
        /// progVerifyCommand is given to verify and blank check. FlashVerifyOperation sends it only
        /// when JobOperation is RegisterProgAndVerify and otherwise uses readCommand.
        /// </summary>
        public FlashOperation(string name,
            IDictionary<string, string> regionFeature,
            IAlgoApi api,
            SpiParameters para,
            long spareSize,
            SQspiCommandParameters readCommand,
            SQspiCommandParameters progVerifyCommand,
            SQspiCommandParameters writeCommand)
            : base(name, para.BlockCount, (para.PageCount * (para.PageSize + spareSize)), (long)0, (byte)0xFF, (para.PageCount * (para.PageSize + spareSize)), false, (long)0, regionFeature)
        {
            Console.WriteLine("  ****   {0} Flash Operation Created **** : Block Count: 0x{1:X}, Block Size: 0x{2:X} ", name, para.BlockCount, (para.PageCount * (para.PageSize + spareSize)));
            Console.WriteLine("  ****   {0} Flash Operation Created **** : Page Size: 0x{1:X}, spareSize: 0x{2:X} ", name, para.PageSize, spareSize);

            Operations.Add(new FlashWriteOperation(api, para, spareSize, writeCommand, name));
            Operations.Add(new FlashReadOperation(api, para, spareSize, readCommand, name));
            Operations.Add(new FlashVerifyOperation(api, para, spareSize, readCommand, progVerifyCommand, name));

            BlankCheckOperation.Add(new FlashBlankCheckOperation(api, para, spareSize, readCommand, progVerifyCommand, name));
        }
    }
}
