using System;
using System.Collections.Generic;
using AlgoFoundation;
using DataIO.Viper.DriverInterface.Driver;
using DataIO.Viper.Fpga;  // for fpga pins

namespace AlgoSpiNandPhy
{
    /// <summary>
    /// Algo Layer for SPI NAND PHY
    /// </summary>
    public interface IAlgoApi
    {
        /// <summary>
        /// Set/Get Clock speed
        /// </summary>
        ClockFrequency ClockSpeed { get; set; }

        /// <summary>
        /// Set/Get Error to Inject during write
        /// </summary>
        ErrorBits ErrorBitSelection { get; set; }

        /// <summary>
        /// Reset Command Interface
        /// </summary>
        void ResetCommandInterface();

        /// <summary>
        /// Wait for DUT systemin busy and timeout
        /// handle that the DUT sometimes may not be busy when we enter
        /// function.
        /// </summary>
        /// <param name="initTimeoutMs">Max time to wait for busy</param>  
        /// <returns>bool indicating success</returns>
        bool WaitForSmNotBusyStatus(uint initTimeoutMs, out uint statusValue);

        /// <summary>
        /// Execute Single Command SPI Commands
        /// </summary>
        /// <param name="command">Commands Structure</param>
        /// <returns>spiApiResponse</returns>
        spiApiResponse SendCommand(uint command);

        /// <summary>
        /// Get Feature Memory Command
        /// </summary>
        /// <param name="address">Memory address</param>
        /// <param name="data">Command Value to read</param>
        /// <returns>spiApiResponse</returns>
        spiApiResponse GetFeature(uint address, out byte data);

        /// <summary>
        /// Set Feature Memory Command
        /// </summary>
        /// <param name="address">Memory address</param>
        /// <param name="data">Command Value to write</param>
        /// <returns>spiApiResponse</returns>
        spiApiResponse SetFeature(uint address, byte data);

        /// <summary>
        /// Set Reset Pin on DUT
        /// </summary>
        /// <param name="value">Bool value to set</param>
        void ResetPin(bool value);

        /// <summary>
        /// Set a signal toggle on scope for start and stop of the algo
        /// </summary>
        /// <param name="value">bool setting for signal</param>
        void ScopeSignalPin(bool value);

        /// <summary>
        /// Writes a command along with an address and any necessary 
        /// dummy bytes to the CMD_FIFO of the socket.  Must be valid
        /// for all commands Pg to Im as well as Fe
        /// </summary>
        /// <param name="command">Commands Structure</param>
        /// <param name="address">Address for Command</param>
        /// <returns>spiApiResponse Class</returns>
        spiApiResponse WriteCmdFifo(SQspiCommandParameters command, uint address);

        /// <summary>
        /// Writing a command along with an address and any necessary 
        /// dummy bytes to the CMD_FIFO of the socket. Must be a valid
        /// opCode for all COMMAND Fd | Gc only
        /// </summary>
        /// <param name="command">Commands Structure</param>
        /// <param name="address">Address for Command</param>
        /// <param name="data">Data to Write</param>
        /// <returns>spiApiResponse Class</returns>
        spiApiResponse WriteCmdFifoData(SQspiCommandParameters command, uint address, byte[] data);

        /// <summary>
        /// Reads the response bytes queued in the DAT_FIFO after the sending 
        /// of a command that responds.  Must be a valid opCode for all COMMAND Fe only, 
        /// the READ Hb | PageBuffer, AND in Sidewinder only the Read Hq CacheBufferMode
        /// </summary>
        /// <param name="command">Commands Structure for the Read Request</param>
        /// <param name="address">Address for Command</param>
        /// <param name="pageSize">Expected page size read request</param>
        /// <param name="dataBytes">Return Data</param>
        /// <returns>spiApiResponse Class</returns>
        spiApiResponse ReadDataFifo(SQspiCommandParameters command, uint address, uint pageSize, out byte[] dataBytes);

        /// <summary>
        /// Erase Blocks in a sequence
        /// </summary>
        /// <param name="command">Command Structue for the Erase</param>
        /// <param name="blockAddressList">Addresses of the blocks</param>
        /// <returns>spiApiResponse Class</returns>
        spiApiResponse EraseBlocks(SQspiCommandParameters command, uint[] blockAddressList, uint pageCount = 0x40);

        /// <summary>
        /// You must have configured columns, pagecount, etc. as this is just the part
        /// to perform the write command to add data and initiate the DDR DMA transfers
        /// to load the data
        /// </summary>
        /// <param name="command">Return Data</param>
        /// <param name="mappingTable">Return Data</param>
        /// <param name="blockOffset">Return Data</param>
        /// <param name="blockCount">Return Data</param>
        /// <param name="phyPageCount">Return Data</param>
        /// <param name="nandLayout">Return Data</param>
        /// <returns>spiApiResponse Class</returns>
        spiApiResponse BeginWriteData(SQspiCommandParameters command, uint[] mappingTable, uint blockOffset, uint blockCount, uint phyPageCount, uint nandLayout);

        /// <summary>
        /// You must have configured columns, pagecount, etc. as this is just the part
        /// to perform the write command to add data and initiate the DDR DMA transfers
        /// to load the data
        /// </summary>
        /// <param name="command">Return Data</param>
        /// <param name="mappingTable">Return Data</param>
        /// <param name="blockOffset">Return Data</param>
        /// <param name="blockCount">Return Data</param>
        /// <param name="phyPageCount">Return Data</param>
        /// <param name="nandLayout">Return Data</param>
        /// <returns>spiApiResponse Class</returns>
        spiApiResponse BeginVerifyData(SQspiCommandParameters command, uint[] mappingTable, uint blockOffset, uint blockCount, uint phyPageCount, uint nandLayout);

        /// <summary>
        /// You must have configured columns, pagecount, etc. as this is just the part
        /// to perform the Read command to read data and initiate the DDR DMA transfers
        /// to load the data into memory.   Note that rest of SOC will do unloading the data.
        /// </summary>
        /// <param name="command">Return Data</param>
        /// <param name="mappingTable">Return Data</param>
        /// <param name="blockOffset">Return Data</param>
        /// <param name="blockCount">Return Data</param>
        /// <param name="phyPageCount">Return Data</param>
        /// <param name="data">Return Data</param>
        /// <param name="nandLayout">Return Data</param>
        /// <returns>spiApiResponse Class</returns>
        spiApiResponse ReadData(SQspiCommandParameters command, uint[] mappingTable, uint blockOffset, uint blockCount, uint phyPageCount, byte[] data, uint nandLayout);

        /// <summary>
        /// If only one algo , i.e. verify during read , can use BlockingFn = true.
        ///  If two algos, i.e. CocNandBlockVerify, CocBlockRemap, for now use false, do waiting externally
        /// </summary>
        /// <param name="timeout"></param>
        /// <returns></returns>
        spiApiResponse EndVerifyData(uint timeout = 9000);

        /// <summary>
        /// Read Bad Block Marker and Determine BB List
        /// </summary>
        /// <param name="command">Return Data</param>
        /// <param name="blockCount">Return Data</param>
        /// <param name="pageCount">Return Data</param>
        /// <param name="badBlockList">Return Data</param>
        /// <returns>spiApiResponse Class</returns>
        spiApiResponse ReadBbMarker(SQspiCommandParameters command, uint blockCount, uint pageCount, out uint[] badBlockList);

        /// <summary>
        /// Upon initial power up, the CRC engines will be initialized off.
        /// </summary>
        /// <param name="value">Seed Value for CRC Engine</param>
        /// <param name="mode">Mode to Run the CRC Engine</param>
        uint SetCrcLoadValue(uint value, DutCrcMode mode);

        /// <summary>
        /// Read the CRC SocRead CRC value
        /// </summary>
        /// <returns>Return spiApiResponse</returns>
        long GetCrcResultRegisterValue();

        /// <summary>
        /// Control unique pins on the socket for misc things
        /// </summary>
        void SetPin(string pinName, bool pinValue);

        /// <summary>
        /// Read unique pins on the socket for misc things
        /// </summary>
        bool ReadPin(string pinName);

        /// <summary>
        /// Implements Ramp up voltage to the requested level
        /// Handles Vcc and Vio requests individually but generically
        /// All levels are in mV
        /// </summary>
        /// <param name="vccVoltage">in mV to set Vcc</param>
        void VccPowerUp(float vccVoltage);

        /// <summary>
        /// Implements Ramp up voltage to the requested level
        /// Handles Vcc and Vio requests individually but generically
        /// All levels are in mV
        /// </summary>
        /// <param name="vioVoltage">in mV to set VIO</param>
        void VioPowerUp(float vioVoltage);

        /// <summary>
        /// Implements Ramp down voltage to the requested level
        /// Handles Vcc and Vio requests individually but generically
        /// All levels are in mV
        /// </summary>
        void VccPowerDown();

        /// <summary>
        /// Implements Ramp down voltage to the requested level
        /// Handles Vcc and Vio requests individually but generically
        /// All levels are in mV
        /// </summary>
        void VioPowerDown();

        /// <summary>
        /// Set Over Current Level for Vcc and Vio
        /// </summary>
        /// <param name="mAVccLimit"></param>
        /// <param name="mAVioLimit"></param>
        void SetOcLevel(int mAVccLimit, int mAVioLimit);

        /// <summary>
        /// Set a flag to skip empty pages in cached mode.   Used to debug for ADB
        /// header page corruption
        /// </summary>
        /// <param name="flag"> Default is False. True will enable ADB Header Page Bug
        /// Work Around</param>
        void SetSkipBlankPageFlag(bool flag);

        /// <summary>
        /// Helper methods for printing out data during debug that is byte based to a string
        /// </summary>
        /// <param name="startText">string as a preamble</param>
        /// <param name="buffer">byte array to convert</param>
        /// <returns>string for printing</returns>
        string CreateStringFromBuffer(string startText, byte[] buffer);

        /// <summary>
        /// Helper methods for printing out data during debug that is byte based to a string
        /// </summary>
        /// <param name="startText">string as a preamble</param>
        /// <param name="buffer">uint array to convert</param>
        /// <returns>string for printing</returns>
        string CreateStringFromBuffer(string startText, uint[] buffer);

        /// <summary>
        /// When you run in Cont mode , you need to also set the handshaking core to be cont
        /// </summary>
        void SetPinContMode();

        /// <summary>
        /// Test Register so that a read can verify that we are in the correct mode
        /// as we switch between pin and opencore
        /// </summary>
        void DebugTestRegister();

    }
}
