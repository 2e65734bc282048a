using System;
using DataIO.Viper.DriverInterface.Driver;
using DataIO.Viper.Fpga;
using System.Diagnostics;
using System.Threading;
using System.Text;
using System.Linq;
using AlgoSpiNandPhy;

namespace AlgoSpiNandPhy
{
    public class AlgoFpgaApi : IAlgoApi
    {

        protected readonly IRegister CmdControlReg;		//  0   REG_SQSPI_CmdControl
        protected readonly IRegister BadBlockTableReg;	//  1   REG_SQSPI_CmdBadBlkTable
        protected readonly IRegister ColumnAddressReg;	//  2   REG_SQSPI_ColumnAddress
        protected readonly IRegister PageCountReg;		//  3   REG_SQSPI_CmdPage
        protected readonly IRegister DataPerPageReg;	//  4   REG_SQSPI_CmdDataPerPage
        protected readonly IRegister TransferBlockNumberTableReg;	//  5   REG_SQSPI_BlkNumberReg

        protected readonly IRegister ClockDivisorReg;	//  6   REG_SQSPI_ClockDivider
        protected readonly IRegister ControlReg;		//  7   REG_SQSPI_ControlReg
        protected readonly IRegister CommandReg;		//  8   REG_SQSPI_CommandReg

        protected readonly IRegister BlockCountReg;		//  9   REG_SQSPI_CmdBlkCnt
        //  10			Not used

        protected readonly IRegister ValidErrCntReg;	//  11  REG_SQSPI_ValidDataErrCount
        protected readonly IRegister VerifyExpectedReg;     //  12  Reg_SQSPI_VerifyExpected
        protected readonly IRegister VerifyActualReg;       //  13  Reg_SQSPI_VerifyActatual
        protected readonly IRegister VerifyAddressReg;      //  14  Reg_SQSPI_VerifyErrorAddress

        protected readonly IRegister CoreStatusReg;		//  15  REG_SQSPI_CoreStatus-StateMcStatus
        protected readonly IRegister ManualDirectionReg;	//  16  REG_SQSPI_IoDirectionCtrl
        protected readonly IRegister ManualDataReg;		//  17  REG_SQSPI_IoDataCntrl
        protected readonly IRegister StatusExpectedReg;         //  18  REG_SQSPI_StatusExpected
	    protected readonly IRegister StatusCheckReg;            //  19  REG_SQSPI_StatusCheck
	    //  20, 21		Not used

	    protected readonly IRegister TimeoutReg;            //  22  REG_SQSPI_TimeOut
        protected readonly IRegister DataReadReg;           //  23  REG_SQSPI_MiscDataReg
        protected readonly IRegister WriteFifoReg;          //  24  REG_SQSPI_WriteFifo
        protected readonly IRegister ReadFifoReg;           //  25  REG_SQSPI_ReadFifo
        protected readonly IRegister FifoTransferSizeReg;   //  26  REG_SQSPI_FifoTransferSize
        protected readonly IRegister FifoStatusReg;         //  27  REG_SQSPI_FifoStatus

        protected readonly IRegister CrcLoadValueReg;       //  28  REG_SQSPI_CrcLoadValue
        protected readonly IRegister CrcResultReg;          //  29  REG_SQSPI_CrcResultValue

        protected readonly IDutData _dutData;
        protected readonly IHardwareControl _control;
        protected readonly IDut _dut;
        protected ClockFrequency Clock;
        public ErrorBits ErrorBitSettings;

        public int DmaTimeoutMs { get; set; }
        protected bool SkipBlankPageFlag = false;  // set for GC - BlankCheck test will be skipped if the Block is indicated as Blank Page - no real read done

        protected readonly Stopwatch Timer;
        protected int ThreadSleepcnt;

        // state machine status
        protected const int _smSkipStatusCheck = 30;

        //Control register _smBits
        protected const int _smDmaBypassEnable_25 = 25;

        // FifoStatus of non NAND related commands (Reset, SPGet, SPSet etc)
        protected const int _smReadProvide4kBuffer_24 = 24;

        protected const int _smStallCounterBits_16 = 16;
        protected const int _smClockLatencyBits_8 = 8;

        protected const int _smVerifyResetBit_7 = 7;         // Resets Verification Functionality, set to 0x1, reset to 0x0.
        protected const int _smVerifyEnableBit_6 = 6;        // Enables Verification Functionality, set to 0x1, reset to 0x0

        protected const int _smTransactionTypeCtrlBits = 4;

        protected const int _smTbEbBit_18 = 18;
        protected const int _smBBEnBit_17 = 17;
        protected const int _smBbpEnBit_16 = 16;
        protected const int _smResetBit_2 = 2;
        protected const int _smWrtEnableCmdBit = 1;
        protected const int _smRdWrtBit_0 = 0;

        // Control _smBit length
        protected const int _BitCntOfOne = 1;
        protected const int _BitCntOfTwo = 2;
        protected const int _BitCntOfThree = 3;
        protected const int _BitCntOfSix = 6;
        protected const int _BitCntOfEight = 8;

        protected const uint BitSet = 1;
        protected const uint BitReset = 0;


        // CmdControl Bit defines
        protected const uint StdPageOpMode = 0x0;
        protected const uint ManualWrtMode = 1;
        protected const uint ManualRdMode = 2;
        protected const uint ErasePageMode = 3;
        // manual write with data direction - for Get Feature testing
        protected const uint ManualWriteMode = 0x11;
        protected const uint ManualReadMode = 0x20;

        protected const uint BitsSet0x1 = 0x1;
        protected const uint BitsSet0x2 = 0x2;
        protected const uint BitsSet0x3 = 0x3;
        protected const uint BitsSet0x4 = 0x4;
        protected const uint BitsSet0x5 = 0x5;

        public AlgoFpgaApi(IHardware dutHardware, IHardwareControl control, IDut dut, IDutData data)
        {
            CmdControlReg = dutHardware.GetRegister((int)RegDefine.REG_SQSPI_CmdControl);               // Register(0)
            BadBlockTableReg = dutHardware.GetRegister((int)RegDefine.REG_SQSPI_CmdBadBlkTable);        // Register(1)
            ColumnAddressReg = dutHardware.GetRegister((int)RegDefine.REG_SQSPI_ColumnAddress);         // Register(2)
            PageCountReg = dutHardware.GetRegister((int)RegDefine.REG_SQSPI_CmdPage);                   // Register(3)
            DataPerPageReg = dutHardware.GetRegister((int)RegDefine.REG_SQSPI_CmdDataPerPage);          // Register(4)
            TransferBlockNumberTableReg = dutHardware.GetRegister((int)RegDefine.REG_SQSPI_TransferBlockNumberTable); //(5)

            ClockDivisorReg = dutHardware.GetRegister((int)RegDefine.REG_SQSPI_ClockDivider);           // Register(6)
            ControlReg = dutHardware.GetRegister((int)RegDefine.REG_SQSPI_ControlReg);                  // Register(7)
            CommandReg = dutHardware.GetRegister((int)RegDefine.REG_SQSPI_CommandReg);                  // Register(8)

            BlockCountReg = dutHardware.GetRegister((int)RegDefine.REG_SQSPI_CmdBlkCnt);                // Register(9)

            ValidErrCntReg = dutHardware.GetRegister((int)RegDefine.REG_SQSPI_ValidDataErrCount);       // Register(11)
            VerifyExpectedReg = dutHardware.GetRegister((int)RegDefine.REG_SQSPI_VerifyExpected);       // Register(12)
            VerifyActualReg = dutHardware.GetRegister((int)RegDefine.REG_SQSPI_VerifyActual);           // Register(13)
            VerifyAddressReg = dutHardware.GetRegister((int)RegDefine.REG_SQSPI_VerifyErrorAddress);    // Register(14)

            CoreStatusReg = dutHardware.GetRegister((int)RegDefine.REG_SQSPI_CoreStatus);               // Register(15)
            ManualDirectionReg = dutHardware.GetRegister((int)RegDefine.REG_SQSPI_IoDirectionCtrl);     // Register(16)
            ManualDataReg = dutHardware.GetRegister((int)RegDefine.REG_SQSPI_IoDataCntrl);               // Register(17)
            StatusExpectedReg = dutHardware.GetRegister((int)RegDefine.REG_SQSPI_StatusExpected);       // Register(18)
            StatusCheckReg = dutHardware.GetRegister((int)RegDefine.REG_SQSPI_StatusCheck);              // Register(19)
                                                                                                         // Reg 20, 21 not used
            TimeoutReg = dutHardware.GetRegister((int)RegDefine.REG_SQSPI_TimeOut);                     // Register(22)
            DataReadReg = dutHardware.GetRegister((int)RegDefine.REG_SQSPI_MiscDataReg);                // Register(23)
            WriteFifoReg = dutHardware.GetRegister((int)RegDefine.REG_SQSPI_WriteFifo);                 // Register(24)
            ReadFifoReg = dutHardware.GetRegister((int)RegDefine.REG_SQSPI_ReadFifo);                   // Register(25)
            FifoTransferSizeReg = dutHardware.GetRegister((int)RegDefine.REG_SQSPI_FifoTransferSize);   // Register(26)
            FifoStatusReg = dutHardware.GetRegister((int)RegDefine.REG_SQSPI_FifoStatus);               // Register(27)

            CrcLoadValueReg = dutHardware.GetRegister((int)RegDefine.REG_SQSPI_CrcLoadValue);           // Register(28)
            CrcResultReg = dutHardware.GetRegister((int)RegDefine.REG_SQSPI_CrcResultValue);            // Register(29)

            _dutData = data;
            _dut = dut;
            _control = control;
            ErrorBitSettings = ErrorBits.NoErrorBit;
            // Going through the property both writes the divisor and latency registers and sets
            // ThreadSleepcnt, which the reset below depends on.
            ClockSpeed = ClockFrequency.Mhz8;            // setup all register with Clock Speed and Latency Values - sleep for FPGA to configure
            DmaTimeoutMs = 1000;       // set DMA timeout for AES read back
            ThreadSleepcnt = 1;         // sleep after each command to give SM 1 msec for CMD completion at 8M clock
            Timer = new Stopwatch();
            // Leaves the state machine idle with the command timeout loaded before the first
            // command.
            ResetCommandInterface();
        }
        // reserved bits are always 0
        public void ResetCommandInterface()
        {
            /*
             * Control _smBits
             * [18] TB/EB Bit
             *      0x0 - Tag Data with Block Address
             *      0x1 - Translate Block address@ 0xF with block# in Reg(5)
             * [17] Bad Block Enable Bit
             *      0x0 - Disabled Status Checking after Bad Block Table Operation
             *      0x1 - Enables Status Checking after Bad Block Table Operation

             * [16] Bad Block Table Bit (Single Page or BBM Operation)
             *          0x0 - Single Page Read/Write, Erase
             *          0x1 - bad Block Marker Read - two pages at 0xFFFF and 0x0000
             * [2] Reset Bit
             *      1 - Reset sm control and registers -
             *      0 - Bit must be zeroed for non-reset commands.
             * [1]  Write Enable Command Bit
             *      0x0 - Normal command flow
             *      0x1 - Write enable command - sends command, NAND ADDR and NAND DATA:
             *            0x06 -> Cmd0NandInstReg, 0xD1000000 -> NandAddrReg, 0x00000000-> NandDataReg
             * [0]  Read/Write Mode Bit:
             *      0x1 - FIFO Write Page Program commands
             *      0x0 - FIFO Read all other commands
             *
             */
            ControlReg.WriteBitMask(BitReset, _smBbpEnBit_16, _BitCntOfThree);
            // Clears bits 0–7, which also resets the 8-bit clock-latency field.
            // SetupCtrlLatencyValue is not called again here.
            ControlReg.WriteBitMask(BitReset, _smRdWrtBit_0, _BitCntOfEight);
            ControlReg.WriteBitMask(BitReset, _smReadProvide4kBuffer_24, _BitCntOfOne);
            ControlReg.WriteBitMask(BitReset, _smVerifyEnableBit_6, _BitCntOfOne);      // internal 8-bit verification error functionality

            Thread.Sleep(ThreadSleepcnt);                                          // give the state machine time to reset state machine

            ControlReg.WriteBitMask(BitSet, _smResetBit_2, _BitCntOfOne);
            ControlReg.WriteBitMask(BitSet, _smVerifyResetBit_7, _BitCntOfOne);
            Thread.Sleep(1);                                                       // give the state machine 1ms for to reset state machine

            ControlReg.WriteBitMask(BitReset, _smRdWrtBit_0, _BitCntOfEight);           // clear all SM control bits

            Thread.Sleep(ThreadSleepcnt);                                          // give the state machine ThreadSleepcnt for to reset state machine

            // Reloads the state-machine timeout count on every reset.
            TimeoutReg.Write(8000000);
        }

        public bool WaitForSmNotBusyStatus(uint initTimeoutMs, out uint statusValue)
        {
            Timer.Restart();
            while (true)
            {
                statusValue = CoreStatusReg.Read();
                // Bits 0–2 are the busy state, and zero means idle. Bits 3 and 4 are the timeout
                // and device-error flags, which end the wait early because the state machine will
                // not progress.
                if ((statusValue & 0x7) == 0)
                    break;
                if ((statusValue & 0x18) != 0)      // any Timeout of Device Error Value is set
                    break;
                if (Timer.ElapsedMilliseconds > initTimeoutMs)
                {
                    Console.WriteLine("State machine Status: 0x{0:X8} -  Timed Out: {1}ms", statusValue, Timer.ElapsedMilliseconds);
                    Timer.Stop();
                    // The return value is inverted: true means the host-side timeout expired,
                    // false means the state machine stopped. That can include stopping with an
                    // error bit, which the caller must decode from statusValue.
                    return true;  //failure
                }
                // Waits of 10 ms or less spin without sleeping, because one sleep could use up the
                // whole budget.
                if (initTimeoutMs > 10) Thread.Sleep(ThreadSleepcnt);                         // sleep between polls for longer timeouts

            }
            Timer.Stop();
            return false;  //success
        }

        public spiApiResponse SendCommand(uint command)
        {
            // Every command starts from a reset, so settings left over from a previous operation
            // do not leak into this one.
            ResetCommandInterface();                // reset State Machine and registers
            PageCountReg.Write(0);
            DataPerPageReg.Write(0);
            CommandReg.Write(command);
            FifoTransferSizeReg.Write(0);
            // Sets bit 0, the reset bit at bit 2 and bit 8. This write goes to CmdControlReg, so
            // the bit meanings here follow that register's layout and not ControlReg's.
            uint cmdControl = BitSet << _smResetBit_2 | BitSet | BitSet << 8;  // SQSPI Static Define Values - set Transfer Error Verification Enable

            CmdControlReg.Write(cmdControl);

            spiApiResponse response = EndVerifyData(8000);
            if (response.Fail)
            {
                Console.WriteLine("   DUT{0} - Failed write Command - {1}", _dut, response.ResponseString);
                DumpFpgaRegister();
            }
            return response;
        }

        public spiApiResponse GetFeature(uint address, out byte data)
        {
            SQspiCommandParameters command = new SQspiCommandParameters("Get Feature", 0x0F, ManualReadMode,
                           Cmd0.OneByte1BitAddr1Byte1Bit, Cmd1.NotInUse, DummyBytes.NoDummyByte, DataTransferWidth.OneBit);
            ResetCommandInterface();                // reset State Machine and registers

            // setup the page address meaning setting the Get Feature address
            ColumnAddressReg.Write(address);       // Chip address
            PageCountReg.Write(0x01);
            DataPerPageReg.Write(0x01);
            // Bit 25 bypasses DMA so that the data goes through the FIFO registers. Every
            // manual-mode path clears it again after EndVerifyData.
            ControlReg.WriteBitMask(BitSet, _smDmaBypassEnable_25, _BitCntOfOne);// Manual Mode - setup the Bypass Flag

            CommandReg.Write(command.Instruction);
            FifoTransferSizeReg.Write(1);  // read 1 byte

            Thread.Sleep(ThreadSleepcnt);                                          // give the state machine time to reset state machine

            uint cmdControl = command.Cmd0Setup | command.Cmd1Setup | command.DummyClockSetup | TranslateDataTransferWidth(command.DataSetup) | command.Control;
            CmdControlReg.Write(cmdControl);

            spiApiResponse response = EndVerifyData(8000);

            uint dataValue = 0;

            if (response.Fail == true)
            {
                Console.WriteLine("   DUT{0} - Failed FIFO READ - {1}", _dut, response.ResponseString);
                DumpFpgaRegister();
            }
            else
            {
                // The first FIFO read is thrown away, and only the second read's value is used.
                dataValue = ReadFifoReg.Read();
                dataValue = ReadFifoReg.Read();    // second non blocking read
            }
            ControlReg.WriteBitMask(BitReset, _smDmaBypassEnable_25, _BitCntOfOne);

            // The byte sits in the top 8 bits of the FIFO word, which is why the value is shifted
            // by 24. The constant is used here only for its value.
            data = (byte)(dataValue >> _smReadProvide4kBuffer_24);   // default to Byte read  - so shift the data
            return response;
        }

        public spiApiResponse SetFeature(uint address, byte data)
        {
            // address 0xA0 = OTP value
            SQspiCommandParameters command = new SQspiCommandParameters("Set Feature", 0x1F, 0x21,
                                    Cmd0.OneByte1BitAddr1Byte1Bit, Cmd1.NotInUse, DummyBytes.NoDummyByte, DataTransferWidth.OneBit);

            ResetCommandInterface();                // reset State Machine and registers

            // setup the page address meaning setting the Set Feature address
            ColumnAddressReg.Write(address);       // Chip address
            PageCountReg.Write(0x01);
            DataPerPageReg.Write(0x01);
            ControlReg.WriteBitMask(BitSet, _smDmaBypassEnable_25, _BitCntOfOne);// Manual Mode - setup the Bypass Flag

            CommandReg.Write(command.Instruction);
            FifoTransferSizeReg.Write(1);  // write 1 byte - not part of the NAND STD protocol

            // A single byte is placed in the top 8 bits of the word, matching how GetFeature reads
            // it back.
            WriteFifoReg.Write((uint)data << _smReadProvide4kBuffer_24);  // Fill the FIFO next with write commands that updates the feature register.

            // give the state machine time to reset state machine
            Thread.Sleep(ThreadSleepcnt);

            // setup the command control register - sending one byte data with
            uint cmdControl = command.Cmd0Setup | command.Cmd1Setup | command.DummyClockSetup | TranslateDataTransferWidth(command.DataSetup) | command.Control;
            CmdControlReg.Write(cmdControl);

            spiApiResponse response = EndVerifyData(8000);
            ControlReg.WriteBitMask(BitReset, _smDmaBypassEnable_25, _BitCntOfOne);
            return response;
        }

        public spiApiResponse EraseBlocks(SQspiCommandParameters command, uint[] blockAddresses, uint pageCount = 64)
        {
            ResetCommandInterface();                // reset State Machine and registers

            uint validCount = 0;
            foreach (var blkAddr in blockAddresses)
            {
                // A zero block address is accepted only as the first entry, and later zeros are
                // skipped. A list such as {5, 0, 0} therefore loads a single block, while a list
                // of {0} still loads block 0.
                if (blkAddr == 0 && validCount != 0)
                    continue;
                TransferBlockNumberTableReg.Write(blkAddr);
                validCount++;
            }

            // setup the page address meaning setting the Block Address
            ColumnAddressReg.Write(0x00000000);       // No Cmd1 Addrresses used
            PageCountReg.Write(0x01);                 // at least one block to erase
            DataPerPageReg.Write(0x00);               // no data per page for erase
            CommandReg.Write(command.Instruction);
            StatusExpectedReg.Write(command.StatusCheckExpected);
            StatusCheckReg.Write(command.StatusCheckSetup);

            FifoTransferSizeReg.Write(0);      // erase block - no fifo transfer

            // give the state machine time to reset state machine
            Thread.Sleep(ThreadSleepcnt);

            uint cmdControl = command.Cmd0Setup | command.Cmd1Setup | command.DummyClockSetup | TranslateDataTransferWidth(command.DataSetup) | command.Control;
            CmdControlReg.Write(cmdControl);

            // Erase waits up to 8 s, allowing for several blocks in one table.
            spiApiResponse response = EndVerifyData(8000);   //Timeout set to 8s to allow for 8 bad blocks to erase

            return response;
        }

        public spiApiResponse BeginWriteData(SQspiCommandParameters command, uint[] mappingTable, uint blockOffset, uint blockCount, uint phyPageCount, uint nandLayout)
        {
            // Check Mapping Table Length
            var response = new spiApiResponse { Fail = false };
            // The check uses uint addition, so a blockOffset + blockCount that overflows wraps and
            // can pass it. Callers must keep the sum in range.
            if (mappingTable.Length < blockOffset + blockCount)
            {
                response.Fail = true;
                response.ResponseString = string.Format(
                    "BeginWriteData() - Mapping Table length {0} is smaller than requested BlockOffset {1} + BlockCount {2} ",
                    mappingTable.Length, blockOffset, blockCount);
                return response;
            }

            ResetCommandInterface();                // reset State Machine and registers

            uint pageOffset = 0x0;
            // allow CS reload on blank page
            if (SkipBlankPageFlag)
                pageOffset = 0x80000000;

            for (uint index = blockOffset; index < (blockOffset + blockCount); index++)
            {

                var blkData = mappingTable[index];
                // The table holds page addresses rather than block numbers. Block 3 with 64 pages
                // per block is written as 192.
                blkData *= phyPageCount;
                blkData += pageOffset;  // adds the skip bit if set

                TransferBlockNumberTableReg.Write(blkData);
            }

            ColumnAddressReg.Write(0x00000000);

            StatusExpectedReg.Write(command.StatusCheckExpected);
            StatusCheckReg.Write(command.StatusCheckSetup);
            PageCountReg.Write(phyPageCount);
            DataPerPageReg.Write(nandLayout);
            CommandReg.Write(command.Instruction);
            // The FIFO size is the total number of pages across all blocks, for example 4 blocks ×
            // 64 pages = 256. A product that overflows uint wraps.
            FifoTransferSizeReg.Write(blockCount * phyPageCount);

            // give the state machine time to reset state machine
            Thread.Sleep(ThreadSleepcnt);

            uint cmdControl = command.Cmd0Setup | command.Cmd1Setup | command.DummyClockSetup | TranslateDataTransferWidth(command.DataSetup) | command.Control;
            CmdControlReg.Write(cmdControl);

            // state machine is working - caller needs to wait for completion with EndVerifyData()

            return response;      // response expect to succeed for default write

        }

        public spiApiResponse BeginVerifyData(SQspiCommandParameters command, uint[] mappingTable, uint blockOffset, uint blockCount, uint phyPageCount, uint nandLayout)
        {
            // Check Mapping Table Length
            var response = new spiApiResponse { Fail = false };
            if (mappingTable.Length < blockOffset + blockCount)
            {
                response.Fail = true;
                response.ResponseString = string.Format(
                    "BeginVerifyData() - Mapping Table length {0} is smaller than requested BlockOffset {1} + BlockCount {2} ",
                    mappingTable.Length, blockOffset, blockCount);
                return response;
            }

            ResetCommandInterface();                // reset State Machine and registers

            for (uint index = blockOffset; index < (blockOffset + blockCount); index++)
            {
                var blkData = mappingTable[index];
                TransferBlockNumberTableReg.Write(blkData * phyPageCount);
            }
            ColumnAddressReg.Write(0x00000000);

            StatusExpectedReg.Write(command.StatusCheckExpected);
            StatusCheckReg.Write(command.StatusCheckSetup);
            PageCountReg.Write(phyPageCount);
            DataPerPageReg.Write(nandLayout);
            CommandReg.Write(command.Instruction);
            FifoTransferSizeReg.Write(blockCount * phyPageCount);

            // more cleanup
            ControlReg.WriteBitMask(BitReset, _smRdWrtBit_0, _BitCntOfOne);
            // Bit 6 turns on the hardware compare for this transfer. ResetCommandInterface clears
            // it again at the start of the next command.
            ControlReg.WriteBitMask(BitSet, _smVerifyEnableBit_6, _BitCntOfOne);

            // give the state machine time to reset state machine
            Thread.Sleep(ThreadSleepcnt);

            uint cmdControl = command.Cmd0Setup | command.Cmd1Setup | command.DummyClockSetup | TranslateDataTransferWidth(command.DataSetup) | command.Control;
            CmdControlReg.Write(cmdControl);

            // state machine is working - caller needs to wait for completion with EndVerifyData()
            // response expect to succeed for default write
            return response;
        }

        /// <summary>
        /// Turns the final status into a response. A host timeout is checked first, then bit 31 for
        /// a verify compare error, then bit 4 for a device error, then bit 3 for a state-machine
        /// timeout. The raw status is always returned in ResponseValue.
        /// </summary>
        public spiApiResponse EndVerifyData(uint timeout)
        {
            var response = new spiApiResponse { Fail = false };
            uint status;
            bool fail = WaitForSmNotBusyStatus(timeout, out status);
            response.ResponseValue = status;
            if (fail)
            {
                response.Fail = true;
                // The message states 8s no matter what timeout value was passed in.
                response.ResponseString = "Time out ERROR (8s) - reduce the MAX sub-range size in the region definition";
            }
            else if ((status & 0x80000000) == 0x80000000)
            {
                DumpFpgaRegister();
                // Compare Error
                uint compareAddress = VerifyAddressReg.Read();
                uint verifyExpected = VerifyExpectedReg.Read();
                uint verifyActual = VerifyActualReg.Read();

                response.Fail = true;
                response.ResponseString = $"ERROR at Page: 0x{compareAddress:X}, Expected: 0x{verifyExpected:X8}, Actual: 0x{verifyActual:X8} ";
            }
            else if ((status & 0x10) == 0x10)        // Device Error Value is set
            {
                // This read of the misc data register reports the last byte from the chip. It is
                // also done because DMA has stopped and the FPGA cannot otherwise move on.
                uint value = DataReadReg.Read();        // do this because DMA handler calls are halted and FPGA can not DMA
                response.Fail = true;
                response.ResponseString = string.Format("State machine detected Device ERROR Bit is set - " + "Status:{0:X8} - last Data from Chip {1:X} ", status, value);
            }
            else if ((status & 0x8) == 0x8)        // Timeout Value is set
            {
                uint value = DataReadReg.Read();        // do this because DMA handler calls halted and FPGA can not DMA
                response.Fail = true;
                response.ResponseString = string.Format("State machine TimeoutReg ERROR - " + "Status:{0:X8} - last Data from Chip {1:X} ", status, value);

            }
            return response;
        }

        public spiApiResponse ReadData(SQspiCommandParameters command, uint[] mappingTable, uint blockOffset, uint blockCount, uint phyPageCount, byte[] data, uint nandLayout)
        {
            var response = new spiApiResponse { Fail = false };

            ResetCommandInterface();                // reset State Machine and registers

            for (uint index = blockOffset; index < (blockOffset + blockCount); index++)
            {
                // Unlike the write and verify paths, this path loads consecutive block indexes
                // straight from blockOffset. The mapping table argument is not used here.
                TransferBlockNumberTableReg.Write(index * phyPageCount);
            }
            Console.WriteLine("   DUT{0} - ReadData: Setting Block Address Table - Added {1} blocks.", _dut.Id, blockCount);

            ColumnAddressReg.Write(0x00000000);

            StatusExpectedReg.Write(command.StatusCheckExpected);
            StatusCheckReg.Write(command.StatusCheckSetup);
            PageCountReg.Write(phyPageCount);
            DataPerPageReg.Write(nandLayout);
            CommandReg.Write(command.Instruction);
            FifoTransferSizeReg.Write(blockCount * phyPageCount);

            // give the state machine time to reset state machine
            Thread.Sleep(ThreadSleepcnt);

            uint cmdControl = command.Cmd0Setup | command.Cmd1Setup | command.DummyClockSetup | TranslateDataTransferWidth(command.DataSetup) | command.Control;
            CmdControlReg.Write(cmdControl);

            // before EndVerifyData() call DMA read - else FPGA blocks on a DMA write and cannot do the verification step
            _dutData.ReadFromDut(_dut.Id, data);

            // The response is always success. Completion and errors have to be collected by the
            // caller with EndVerifyData().
            return response;
        }

        public void SetTargetData(long dataLength, byte[] data)
        {
            _dutData.WriteToDuts(new int[] { _dut.Id }, data, (int)dataLength);
        }

        public spiApiResponse ReadBbMarker(SQspiCommandParameters command, uint blockCount, uint pageCount, out uint[] badBlockList)
        {
            uint[] badBlocks = Array.Empty<uint>();
            ResetCommandInterface();                // reset State Machine and registers

            ColumnAddressReg.Write(command.Cmd1Address);

            // FIRMWARE Rev 0x313C conroller bits added for block read of pageCount for BlockCount = 1 only
            PageCountReg.Write(0x00000002);  //  two pages - one at 0xFFFF for Samsung and one at 0x0000 for GigaDevice
            DataPerPageReg.Write(0);

            // Packs the bad-block scan setup into one word: block count in the low bits, the last
            // page index from bit 16, the page count from bit 24. With blockCount 1024 and
            // pageCount 64, this gives 0x400 + (63 << 16) + (64 << 24) = 0x403F0400.
            uint blockTable = blockCount + ((pageCount - 1) << 16) + (pageCount << 24);   // Block Count
            BlockCountReg.Write(blockTable);
            ControlReg.WriteBitMask(BitSet, _smBbpEnBit_16, _BitCntOfOne); // Bad Block Operation

            CommandReg.Write(command.Instruction);
            StatusExpectedReg.Write(command.StatusCheckExpected);
            StatusCheckReg.Write(command.StatusCheckSetup);
            FifoTransferSizeReg.Write(0);

            // give the state machine time to reset state machine
            Thread.Sleep(ThreadSleepcnt);

            uint cmdControl = command.Cmd0Setup | command.Cmd1Setup | command.DummyClockSetup | TranslateDataTransferWidth(command.DataSetup) | command.Control;
            CmdControlReg.Write(cmdControl);

            spiApiResponse response = EndVerifyData(8000);

            // Bit 16 and the block count are cleared whether or not the scan failed, so that a
            // later page operation does not run in bad-block mode.
            ControlReg.WriteBitMask(BitReset, _smBbpEnBit_16, _BitCntOfOne);
            BlockCountReg.Write(0x0);

            if (response.Fail)
            {
                Console.WriteLine("   DUT{0} - Failed Reading the Bad Block Marker - {1}", _dut, response.ResponseString);
            }
            else
            {
                // Bit 17 must be set before BadBlockTableReg is read and cleared after the loop.
                // Here it is left set only on the path where the table holds entries.
                ControlReg.WriteBitMask(BitSet, _smBBEnBit_17, _BitCntOfOne);
                uint value = BadBlockTableReg.Read();

                // check if table is empty
                if (value == 0x0)
                {
                    badBlockList = badBlocks;
                    return response;
                }
                // allocate array based on size from index number - top 16 bits are size
                badBlocks = new uint[(value & 0xFFFF) + 1];

                var readMore = true;
                uint badBlockCnt = 0;
                uint invalidBadBlockCnt = 0;
                uint invalidBadBlockBlkNum = 0;
                do
                {
                    // Each table entry carries a block number in its upper 16 bits. Bit 15 of that
                    // half flags an invalid marker, and the low 16 bits of the word say how many
                    // entries remain.
                    var data = value >> 16;
                    badBlocks[badBlockCnt++] = (data & 0x7FFF);                    // BadBlockListArray
                    if ((data & 0x8000) == 0x8000)
                    {
                        // Any invalid marker fails the whole call, but scanning continues so that
                        // every entry is still collected. Only the first invalid block number is
                        // reported in the message, together with the total count.
                        response.Fail = true;
                        invalidBadBlockCnt++;
                        if (invalidBadBlockCnt == 1) invalidBadBlockBlkNum = (data & 0x7FFF);
                        Console.WriteLine("   DUT{0} - ERROR - Invalid Bad Block Marker detected at Block Number: 0x{1:X8}  ", _dut.Id, (data));
                        response.ResponseString = string.Format("ERROR - {0} Invalid Bad Block Marker detected first one at Block Number: 0x{1:X8} ", invalidBadBlockCnt, (invalidBadBlockBlkNum));
                    }

                    // if no block has failed, then the block count value is 0, so read once more
                    // and exit the loop if a zero value is read (bad block counter & good block counter) to exit
                    if ((value & 0xFFFF) == 0x0)
                        readMore = false;
                    else
                        value = BadBlockTableReg.Read();

                } while (readMore == true);
                ControlReg.WriteBitMask(BitReset, _smBBEnBit_17, _BitCntOfOne);
                badBlockList = badBlocks;
                return response;
            }
            badBlockList = badBlocks;
            return response;
        }

        public spiApiResponse WriteCmdFifo(SQspiCommandParameters command, uint address)
        {
            ResetCommandInterface();                // reset State Machine and registers
            // setup the page address meaning setting the Get Feature address
            ColumnAddressReg.Write(address);       // Chip address
            PageCountReg.Write(0x01);               // setup the FIFO read for 1 Unit
            DataPerPageReg.Write(0x00);             // clear Reg4

            //Manual Mode - Setup the Bypass Flag
            ControlReg.WriteBitMask(BitSet, _smDmaBypassEnable_25, _BitCntOfOne);// Manual Mode - setup the Bypass Flag

            CommandReg.Write(command.Instruction);
            FifoTransferSizeReg.Write(0);  // no write to fifo

            // give the state machine time to reset state machine
            Thread.Sleep(ThreadSleepcnt);

            uint cmdControl = command.Cmd0Setup | command.Cmd1Setup | command.DummyClockSetup | TranslateDataTransferWidth(command.DataSetup) | command.Control;
            CmdControlReg.Write(cmdControl);

            // Manual FIFO commands allow up to 20 s before timing out.
            spiApiResponse response = EndVerifyData(20000);

            ControlReg.WriteBitMask(BitReset, _smDmaBypassEnable_25, _BitCntOfOne);

            return response;  //used to communicate the SetFeature.
        }

        public spiApiResponse WriteCmdFifoData(SQspiCommandParameters command, uint address, byte[] data)
        {
            uint dataCnt = (uint)data.Length;
            ResetCommandInterface();                // reset State Machine and registers

            uint fifoData;
            uint cdx = 0;
            // Bytes are packed four to a word with the first byte ending up lowest. For example,
            // {0x11, 0x22, 0x33, 0x44} becomes 0x44332211. A tail shorter than four is shifted
            // fewer times and stays in the upper bytes: {0xAA} gives 0xAA000000.
            while (cdx < dataCnt)
            {
                fifoData = 0;
                for (uint index = 0; index < 4; index++)
                {
                    if (cdx < data.Length)
                    {
                        fifoData = fifoData >> 8;
                        fifoData += (uint)data[cdx++] << _smReadProvide4kBuffer_24;
                    }
                }

                WriteFifoReg.Write(fifoData);
            }

            // setup the page address meaning setting the Get Feature address
            ColumnAddressReg.Write(address);       // Chip address
            PageCountReg.Write(0x01);               // one unit
            DataPerPageReg.Write(dataCnt);
            ControlReg.WriteBitMask(BitSet, _smDmaBypassEnable_25, _BitCntOfOne);// Manual Mode - setup the Bypass Flag

            CommandReg.Write(command.Instruction);
            FifoTransferSizeReg.Write(dataCnt);  // transfer the bytes to the NAND - setup in the WriteFifo

            // give the state machine time to reset state machine
            Thread.Sleep(ThreadSleepcnt);

            uint cmdControl = command.Cmd0Setup | command.Cmd1Setup | command.DummyClockSetup | TranslateDataTransferWidth(command.DataSetup) | command.Control;
            CmdControlReg.Write(cmdControl);

            spiApiResponse response = EndVerifyData(20000);

            ControlReg.WriteBitMask(BitReset, _smDmaBypassEnable_25, _BitCntOfOne);

            return response;
        }

        public spiApiResponse ReadDataFifo(SQspiCommandParameters command, uint address, uint pageSize, out byte[] dataBytes)
        {
            var dataByteLocal = new byte[pageSize];

            ResetCommandInterface();                            // reset State Machine and registers

            // setup the page address meaning setting the Cmd1 Address
            if (command.Cmd1Setup == 0x0)
            {
                ColumnAddressReg.Write(address);                // Chip address only
            }
            else
            {
                TransferBlockNumberTableReg.Write(address);        // Block address
                ColumnAddressReg.Write(command.Cmd1Address);       // Additional Cmd1 address

                StatusExpectedReg.Write(command.StatusCheckExpected);
                StatusCheckReg.Write(command.StatusCheckSetup);
            }

            PageCountReg.Write(0x01);                           // setup the FIFO read for 1 Unit
            DataPerPageReg.Write(pageSize);                     // Reg 4 = pageSize
            ControlReg.WriteBitMask(BitSet, _smDmaBypassEnable_25, _BitCntOfOne);// Manual Mode - setup the Bypass Flag

            CommandReg.Write(command.Instruction);
            FifoTransferSizeReg.Write(pageSize);

            Thread.Sleep(ThreadSleepcnt);                       // give the state machine time to reset state machine

            uint cmdControl = command.Cmd0Setup | command.Cmd1Setup | command.DummyClockSetup | TranslateDataTransferWidth(command.DataSetup) | command.Control;
            CmdControlReg.Write(cmdControl);

            spiApiResponse response = EndVerifyData(8000);

            ControlReg.WriteBitMask(BitReset, _smDmaBypassEnable_25, _BitCntOfOne);

            if (response.Fail == true)
            {
                // return garbage value for failure case but log the error
                Console.WriteLine("   DUT{0} - Failed FIFO READ - {1:X8}", _dut, response.ResponseString);
            }
            else
            {
                // The first FIFO word is dropped, as in GetFeature.
                uint dataValue = ReadFifoReg.Read();
                uint cdx = 0;
                while (cdx < pageSize)
                {
                    dataValue = ReadFifoReg.Read();
                    // A final partial word holds its bytes in the high end. Shifting it down lines
                    // the remaining bytes up with index 0 of the unpack loop. For example, with
                    // one byte left, 0xAB000000 becomes 0xAB.
                    if (pageSize - cdx == 1)
                        dataValue = dataValue >> 24;  // FIRST BYTE
                    if (pageSize - cdx == 2)
                        dataValue = dataValue >> 16;  // SECOND BYTE
                    if (pageSize - cdx == 3)
                        dataValue = dataValue >> 8;  // THIRD BYTE

                    for (uint index = 0; index < 4; index++)
                    {
                        if (cdx < pageSize)
                        {
                            if (index == 0)
                                dataByteLocal[cdx++] = (byte)(dataValue & 0xFF);
                            if (index == 1)
                                dataByteLocal[cdx++] = (byte)((dataValue >> 8) & 0xFF);
                            if (index == 2)
                                dataByteLocal[cdx++] = (byte)((dataValue >> 16) & 0xFF);
                            if (index == 3)
                                dataByteLocal[cdx++] = (byte)(dataValue >> 24);
                        }
                    }
                }
            }
            dataBytes = dataByteLocal;
            return response;
        }

        public uint SetCrcLoadValue(uint value, DutCrcMode mode)
        {
            CrcLoadValueReg.Write(value);                               // update the CRC Load Reg Value
            // Pulsing bit 26 high and then low clears the CRC count, so that the newly loaded
            // start value takes effect.
            ControlReg.WriteBitMask(BitSet, 26, _BitCntOfOne);          // clear CRC Count bit
            ControlReg.WriteBitMask(BitReset, 26, _BitCntOfOne);

            // Sets the CRC mode
            switch (mode)
            {
                // Bits 27–29 select the CRC mode. Bit 0 of the field is write and bit 1 is read,
                // and the buffer modes add bit 2 (0x5 and 0x6). A mode not listed leaves the field
                // unchanged.
                case DutCrcMode.DisableSocketCrcEngine: ControlReg.WriteBitMask(BitReset, 27, _BitCntOfThree);
                    break;
                case DutCrcMode.CrcOnRead: ControlReg.WriteBitMask(BitsSet0x2, 27, _BitCntOfThree);
                    break;
                case DutCrcMode.CrcOnWrite: ControlReg.WriteBitMask(BitsSet0x1, 27, _BitCntOfThree);
                    break;
                case DutCrcMode.CrcOnReadBufferMode: ControlReg.WriteBitMask(0x6, 27, _BitCntOfThree);
                    break;
                case DutCrcMode.CrcOnWriteBufferMode: ControlReg.WriteBitMask(BitsSet0x5, 27, _BitCntOfThree);
                    break;
            }

            // Returns the whole ControlReg value, so callers can check which mode was applied.
            return ControlReg.Read();
        }

        public long GetCrcResultRegisterValue()
        {
            // The 32-bit result widens to a long without sign extension.
            return CrcResultReg.Read();
        }

        public void SetPin(string pinName, bool pinValue)
        {
            IPinResource pin = _control.PinResources.Find(x => x.PinName == pinName);
            if( pin != null)
            {
                pin.SetPin(_dut, _control, pinValue);
            }else
            {
                Console.WriteLine("DUT{0} - Pin does not exist - Value:{1} can not be set.", _dut.Id, pinValue);
            }  
        }

        public bool ReadPin(string pinName)
        {
            IPinResource pin = _control.PinResources.Find(x => x.PinName == pinName);
            if (pin != null)
            {
                return pin.ReadPin(_dut, _control);
            }
            else
            {
                Console.WriteLine("DUT{0} - Pin does not exist", _dut.Id);
                return false;
            }
        }

        public void ResetPin(bool value)
        {
            // Looks the pin up by a fixed name. If the pin does not exist, Find returns null and
            // the next line throws.
            IPinResource pin = _control.PinResources.Find(x => x.PinName == "EX5");
            pin.SetPin(_dut, _control, value);
        }

        public void ScopeSignalPin(bool value)
        {
            IPinResource pin = _control.PinResources.Find(x => x.PinName == "EX8");

            pin.SetPin(_dut, _control, value);
        }

        public ClockFrequency ClockSpeed
        {
            get { return Clock; }
            set
            {
                // Each case writes a divisor and a post-command sleep. Slower clocks wait 5 ms,
                // because a command takes longer to finish. An unsupported value throws before any
                // register changes, so Clock keeps its old value.
                switch (value)
                {
                    case ClockFrequency.Mhz1:
                        ClockDivisorReg.Write(0x31);
                        ThreadSleepcnt = 5;
                        break;
                    case ClockFrequency.Mhz2:
                        ClockDivisorReg.Write(0x18);
                        ThreadSleepcnt = 5;
                        break;
                    case ClockFrequency.Mhz4:
                        ClockDivisorReg.Write(0x0C);
                        ThreadSleepcnt = 5;
                        break;
                    case ClockFrequency.Mhz6:
                        ClockDivisorReg.Write(0x0A);
                        ThreadSleepcnt = 5;
                        break;
                    case ClockFrequency.Mhz8:
                        ClockDivisorReg.Write(0x06);
                        ThreadSleepcnt = 1;
                        break;
                    case ClockFrequency.Mhz12:
                        ClockDivisorReg.Write(0x03);
                        ThreadSleepcnt = 1;
                        break;
                    case ClockFrequency.Mhz25:
                        ClockDivisorReg.Write(0x01);
                        ThreadSleepcnt = 1;
                        break;
                    case ClockFrequency.Mhz50:
                        ClockDivisorReg.Write(0x00);    //SL-now each byte takes 85ns, PE Cycle: 3K * 85ns + SM overhead * 660K
                        ThreadSleepcnt = 1;
                        break;
                    default:
                        throw new ArgumentException("Unsupported Clock Speed");
                }
                // Latency is written after the divisor, and the sleep lets the FPGA settle before
                // the next command.
                SetupCtrlLatencyValue(value);
                Thread.Sleep(ThreadSleepcnt);
                Clock = value;
            }
        }

        public ErrorBits ErrorBitSelection
        {
            get
            {
                return ErrorBitSettings;
            }
            set
            {
                // The setting is written to the hardware before the cached copy is updated. If the
                // write throws, the cached value does not change.
                ValidErrCntReg.Write((uint)value);
                ErrorBitSettings = value;
            }
        }

        public void VccPowerUp(float vccVoltage)
        {
            _control.VccPowerUp(_dut, vccVoltage);
        }

        public void VioPowerUp(float vioVoltage)
        {
            _control.VioPowerUp(_dut, vioVoltage);
        }

        public void VccPowerDown()
        {
            _control.VccPowerDown(_dut);
        }

        public void VioPowerDown()
        {
            _control.VioPowerDown(_dut);
        }

        public void SetOcLevel(int mAVccLimit, int mAVioLimit)
        {
            _control.SetOCLimits(mAVccLimit, mAVioLimit);
        }

        public void SetSkipBlankPageFlag(bool flag)
        {
            Console.WriteLine("Skip Blank Page Flag: {0}", flag);
            SkipBlankPageFlag = flag;
        }

        // helper function to translate the details data width bits to the correct control register bit mask
        private uint TranslateDataTransferWidth(uint width)
        {
            uint retVal = 0;
            switch (width)
            {
                case 1:
                    retVal = 0;
                    break;
                case 2:
                    retVal = (uint)_BitCntOfOne << 30;
                    break;
                case 4:
                    retVal = (uint)_BitCntOfTwo << 30;
                    break;
                case 8:
                    retVal = (uint)_BitCntOfThree << 30;
                    break;
                default:
                    throw new ArgumentException("Unsupported Data Transfer Width");
            }
            return retVal;
        }

        public void SetPinContMode()
        {
            // debugging manual registers
            Console.WriteLine(" Reg(16): ManualDirectionReg - Value:{0:X8} ", ManualDirectionReg.Read());
            Console.WriteLine(" Reg(17): ManualDataReg - Value:{0:X8} ", ManualDataReg.Read());

            ManualDataReg.Write(0x0);
            ManualDirectionReg.Write(0x0);
            Console.WriteLine(" Reg(17): ManualDataReg - Value:{0:X8} ", ManualDataReg.Read());
        }

        public void DebugTestRegister()
        {
            Console.WriteLine(" *********** Reg5 Test - Write and Read back **************************");

            TransferBlockNumberTableReg.Write(ManualWriteMode);
            Console.WriteLine("   DUT{0} - Write Reg5: 0x00000011 ", _dut.Id);
            TransferBlockNumberTableReg.Write(0x22);
            Console.WriteLine("   DUT{0} - Write Reg5: 0x00000022 ", _dut.Id);
            TransferBlockNumberTableReg.Write(0x33);
            Console.WriteLine("   DUT{0} - Write Reg5: 0x00000033 ", _dut.Id);
            TransferBlockNumberTableReg.Write(0x44);
            Console.WriteLine("   DUT{0} - Write Reg5: 0x00000044 ", _dut.Id);
            TransferBlockNumberTableReg.Write(0x55);
            Console.WriteLine("   DUT{0} - Write Reg5: 0x00000055 ", _dut.Id);
            ControlReg.WriteBitMask(BitSet, _smTbEbBit_18, _BitCntOfOne);

            Console.WriteLine("   DUT{0} - Read Reg7: 0x{1:X8} ", _dut.Id, ControlReg.Read());
            Console.WriteLine("   DUT{0} - Read Reg5: 0x{1:X8} ", _dut.Id, TransferBlockNumberTableReg.Read());
            Console.WriteLine("   DUT{0} - Read Reg7: 0x{1:X8} ", _dut.Id, ControlReg.Read());
            Console.WriteLine("   DUT{0} - Read Reg5: 0x{1:X8} ", _dut.Id, TransferBlockNumberTableReg.Read());
            Console.WriteLine("   DUT{0} - Read Reg7: 0x{1:X8} ", _dut.Id, ControlReg.Read());
            Console.WriteLine("   DUT{0} - Read Reg5: 0x{1:X8} ", _dut.Id, TransferBlockNumberTableReg.Read());
            Console.WriteLine("   DUT{0} - Read Reg7: 0x{1:X8} ", _dut.Id, ControlReg.Read());
            Console.WriteLine("   DUT{0} - Read Reg5: 0x{1:X8} ", _dut.Id, TransferBlockNumberTableReg.Read());
            Console.WriteLine("   DUT{0} - Read Reg7: 0x{1:X8} ", _dut.Id, ControlReg.Read());
            Console.WriteLine("   DUT{0} - Read Reg5: 0x{1:X8} ", _dut.Id, TransferBlockNumberTableReg.Read());
            Console.WriteLine("   DUT{0} - Read Reg7: 0x{1:X8} ", _dut.Id, ControlReg.Read());
            Console.WriteLine("   DUT{0} - Read Reg5: 0x{1:X8} ", _dut.Id, TransferBlockNumberTableReg.Read());
            Console.WriteLine("   DUT{0} - Read Reg7: 0x{1:X8} ", _dut.Id, ControlReg.Read());

            ControlReg.WriteBitMask(BitReset, _smTbEbBit_18, _BitCntOfOne);
            Console.WriteLine("   DUT{0} - Read Reg7: 0x{1:X8} ", _dut.Id, ControlReg.Read());
        }
        public string CreateStringFromBuffer(string startText, byte[] buffer)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append(startText);
            if (buffer != null)
            {
                foreach (byte bData in buffer)
                {
                    sb.Append(string.Format("{0:X2} ", bData));
                }
            }
            return sb.ToString();
        }

        public string CreateStringFromBuffer(string startText, uint[] buffer)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append(startText);
            if (buffer != null)
            {
                foreach (uint bData in buffer)
                {
                    sb.Append(string.Format("{0:D}, ", bData));
                }
            }
            return sb.ToString();
        }
        private void SetupCtrlLatencyValue(ClockFrequency clkFreq)
        {
            /*
             * Latency cycles from the FPGA to the  NAND.
             * Level shifters are 1 cycle currently. Additional sample
             * stages can be added after potentially to adjust 2 data
             */
            uint ctrlLatencyValue = 3;      // 2 cycle was adjusted to 3 cycle

            /*
             * Sample Stages adjustment required for the higher clock speeds. Sample stages 1 delays the DQ sample by 1 cycle
             * And 2 delays the DQ sample by 2 cycles
             */
            if (clkFreq == ClockFrequency.Mhz50)
            {
                // Four cycles of latency gives one extra sample stage at the top clock speed.
                ctrlLatencyValue = 4;
            }
            ControlReg.WriteBitMask(ctrlLatencyValue, _smClockLatencyBits_8, _BitCntOfEight);
            Thread.Sleep(ThreadSleepcnt);
        }
        //signal high pulse pulse .25us low 10.2us
        private void applyScopeSignal(int cnt)
        {
            if (cnt == 0)
                ScopeSignalPin(true);
            else
            {
                for (int i = 0; i < cnt; i++)
                {
                    ScopeSignalPin(false);
                    DelayUs(9472);
                    ScopeSignalPin(true);
                }
            }
        }

        private static byte[] ToArray(uint val)
        {
            byte[] arrbyteVal = new byte[4];

            arrbyteVal[0] = (byte)((val >> 24) & 0xFF);
            arrbyteVal[1] = (byte)((val >> 16) & 0xFF);
            arrbyteVal[2] = (byte)((val >> 8) & 0xFF);
            arrbyteVal[3] = (byte)(val & 0xFF);
            return arrbyteVal;
        }

        /// <summary>
        /// A busy loop of val iterations, whose length depends on CPU speed rather than on
        /// microseconds.
        /// </summary>
        private static void DelayUs(uint val)
        {
            uint uint32BigEndianValue = ((val & 0x000000ff) << 24) +
                                        ((val & 0x0000ff00) << 8) +
                                        ((val & 0x00ff0000) >> 8) +
                                        ((val & 0xff000000) >> 24);

            for (int i = 0; i < val; i++)       // busy loop on the big endian value
            {
                if ((val & 0x1) == 0x1)
                    uint32BigEndianValue = uint32BigEndianValue >> 2;
                else
                    ++uint32BigEndianValue;
            }
        }

        private void DumpFpgaRegister()
        {
            // debugging manual registers
            Console.WriteLine(" Reg(0): CmdControlReg - Value:{0:X8} ", CmdControlReg.Read());
            Console.WriteLine(" Reg(1): BadBlockTableReg - Value:{0:X8} ", BadBlockTableReg.Read());
            Console.WriteLine(" Reg(2): ColumnAddressReg - Value:{0:X8} ", ColumnAddressReg.Read());
            Console.WriteLine(" Reg(3): PageCountReg - Value:{0:X8} ", PageCountReg.Read());
            Console.WriteLine(" Reg(4): DataPerPageReg - Value:{0:X8} ", DataPerPageReg.Read());
            Console.WriteLine(" Reg(5): TransferBlockNumberTableReg - Value:{0:X8} ", TransferBlockNumberTableReg.Read());
            Console.WriteLine(" Reg(6): ClockDivisorReg - Value:{0:X8} ", ClockDivisorReg.Read());
            Console.WriteLine(" Reg(7): ControlReg - Value:{0:X8} ", ControlReg.Read());
            Console.WriteLine(" Reg(8): CommandReg - Value:{0:X8} ", CommandReg.Read());
            Console.WriteLine(" Reg(9): Block Count - Value:{0:X8} ", BlockCountReg.Read());
            Console.WriteLine(" Reg(10): NOT IN USE ");
            Console.WriteLine(" Reg(11):ValidErrCntReg - Value:{0:X8} ", ValidErrCntReg.Read());
            Console.WriteLine(" Reg(12):VerifyExpectedReg - Value:{0:X8} ", VerifyExpectedReg.Read());
            Console.WriteLine(" Reg(13):VerifyActualReg - Value:{0:X8} ", VerifyActualReg.Read());
            Console.WriteLine(" Reg(14):VerifyAddressReg - Value:{0:X8} ", VerifyAddressReg.Read());
            Console.WriteLine(" Reg(15):CoreStatusReg - Value:{0:X8} ", CoreStatusReg.Read());
            Console.WriteLine(" Reg(16):ManualDirectionReg - Value:{0:X8} ", ManualDirectionReg.Read());
            Console.WriteLine(" Reg(17):ManualDataReg - Value:{0:X8} ", ManualDataReg.Read());
            Console.WriteLine(" Reg(18):StatusExpectedReg - Value:{0:X8} ", StatusExpectedReg.Read());
            Console.WriteLine(" Reg(19):StatusCheckReg - Value:{0:X8} ", StatusCheckReg.Read());
            Console.WriteLine(" Reg(20) - Reg(21): NOT IN USE ");
            Console.WriteLine(" Reg(22):TimeoutReg - Value:{0:X8} ", TimeoutReg.Read());
            Console.WriteLine(" Reg(23):DataReadReg - Value:{0:X8} ", DataReadReg.Read());
            // The FIFO registers are skipped, because reading them would pop data from them.
            Console.WriteLine(" Reg(24) - Reg(25): not reading the FIFO registers ");
            Console.WriteLine(" Reg(26):FifoTransferSizeReg - Value:{0:X8} ", FifoTransferSizeReg.Read());
            Console.WriteLine(" Reg(27):FifoStatusReg - Value:{0:X8} ", FifoStatusReg.Read());
            Console.WriteLine(" Reg(28):CrcLoadValueReg - Value:{0:X8} ", CrcLoadValueReg.Read());
            Console.WriteLine(" Reg(29):CrcResultReg - Value:{0:X8} ", CrcResultReg.Read());
        }
    }
}
