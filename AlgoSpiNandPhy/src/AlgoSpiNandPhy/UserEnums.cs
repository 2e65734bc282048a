/*
 * Holds the codes and packed bit patterns that the SPI NAND layer hands to the socket: CRC modes,
 * bus modes, job options, data widths, clock codes, error injection, the command and dummy phases
 * used by SQspiCommandParameters, page layouts, voltages and register numbers. In the phase enums
 * a width is coded the same way, 0 to 3 for 1, 2, 4 and 8 bits, so a value can be checked against
 * its name. Each narrower layout enum repeats values from its Option enum, so a cast between them
 * keeps the meaning.
 */
using System.ComponentModel;
using System.Linq;

namespace AlgoSpiNandPhy
{
    public enum DutCrcMode
    {
        /// <summary>
        /// Zero turns the socket CRC engine off; SetCrcLoadValue takes one of these along with its
        /// seed.
        /// </summary>
        DisableSocketCrcEngine = 0,
        CrcOnRead = 1,
        CrcOnWrite = 2,
        CrcOnReadBufferMode = 3,
        CrcOnWriteBufferMode = 4
    }

    public enum SpiInterfaceMode
    {
        /// <summary>
        /// Only the first member has an explicit value and the rest count up from it, so
        /// Octal_1_8_8 is 6.
        /// </summary>
        Spi_1_1_1 = 0x0,
        Dual_1_1_2,
        Dual_1_2_2,
        Quad_1_1_4,
        Quad_1_4_4,
        Octal_1_1_8,
        Octal_1_8_8,
    }

    public enum JobOperation
    {
        DefaultReadLfmSelection = 0x0,
        /// <summary>
        /// The options sit in the upper nibble of the low byte, in steps of 0x10.
        /// </summary>
        IgnoreRegisterSettings = 0x10,
        RegisterProgAndVerify = 0x20,
        RegisterVerifyOnly = 0x30
    }

    public enum DataTransferWidth
    {
        /// <summary>
        /// Each value equals the bus width in bits, so FourBit is 4.
        /// </summary>
        OneBit = 0x00000001,
        TwoBit = 0x00000002,
        FourBit = 0x00000004,
        EightBit = 0x00000008,
    }

    public enum ClockFrequency
    {
        /// <summary>
        /// These are codes, not MHz: the value grows as the named frequency falls, from 0 for Mhz50
        /// to 0x31 for Mhz1.
        /// </summary>
        Mhz50 = 0x00000000,
        Mhz25 = 0x00000001,
        Mhz12 = 0x00000003,
        Mhz8 = 0x00000006,
        Mhz6 = 0x0000000A,
        Mhz4 = 0x0000000C,
        Mhz2 = 0x00000018,
        Mhz1 = 0x00000031,
    }

    public enum ErrorBits
    {
        /// <summary>
        /// All three share the 0x200 part, and the byte above it holds the error bits per 512
        /// bytes, 0, 1 or 2.
        /// </summary>
        [Description("No Error Bits")]
        NoErrorBit = 0x000200,
        [Description("1 Error Bit per 512Bytes")]
        OnePer512Bytes = 0x010200,
        [Description("2 Error Bits per 512Bytes")]
        TwoPer512Bytes = 0x020200,
    }

    public enum DummyBytes
    {
        /// <summary>
        /// The top byte packs two nibbles, with the dummy byte count in the low one and the width
        /// code in the high one, so Dummy3ByteWidth2Bit is 0x13000000.
        /// </summary>
        NoDummyByte = 0x00000000,
        Dummy1ByteWidth1Bit = 0x01000000,
        Dummy2ByteWidth1Bit = 0x02000000,
        Dummy3ByteWidth1Bit = 0x03000000,
        Dummy4ByteWidth1Bit = 0x04000000,
        Dummy5ByteWidth1Bit = 0x05000000,
        Dummy15ByteWidth1Bit = 0x0F000000,
        Dummy1ByteWidth2Bit = 0x11000000,
        Dummy2ByteWidth2Bit = 0x12000000,
        Dummy3ByteWidth2Bit = 0x13000000,
        Dummy4ByteWidth2Bit = 0x14000000,
        Dummy1ByteWidth4Bit = 0x21000000,
        Dummy2ByteWidth4Bit = 0x22000000,
        Dummy3ByteWidth4Bit = 0x23000000,
        Dummy4ByteWidth4Bit = 0x24000000,
        Dummy1ByteWidth8Bit = 0x31000000,
        Dummy2ByteWidth8Bit = 0x32000000,
        Dummy3ByteWidth8Bit = 0x33000000
    }

    public enum Cmd0
    {
        /// <summary>
        /// Every member carries 0x0100; the byte above holds the address byte count in its two low
        /// bits, plus 0x08 for 4-bit or 0x0C for 8-bit addresses, so OneByte1BitAddr2Bytes8Bit is
        /// 0x0E0100.
        /// </summary>
        OneByte1BitNoAddr = 0x000100,
        OneByte1BitAddr1Byte1Bit = 0x010100,
        OneByte1BitAddr2Bytes1Bit = 0x020100,
        OneByte1BitAddr3Bytes1Bit = 0x030100,
        OneByte1BitAddr1Byte4Bit = 0x090100,
        OneByte1BitAddr2Bytes4Bit = 0x0A0100,
        OneByte1BitAddr3Bytes4Bit = 0x0B0100,
        OneByte1BitAddr1Byte8Bit = 0x0D0100,
        OneByte1BitAddr2Bytes8Bit = 0x0E0100,
        OneByte1BitAddr3Bytes8Bit = 0x0F0100,
    }

    public enum Cmd1
    {
        /// <summary>
        /// Zero leaves the second command phase unused; the other members carry 0x1000 and a top
        /// nibble of address count plus 4, 8 or 12 for 2, 4 or 8-bit addresses, so
        /// OneByte1BitAddr3Bytes2Bit is 0x701000.
        /// </summary>
        NotInUse = 0x00000000,
        OneByte1BitAddr0Byte1Bit = 0x001000,
        OneByte1BitAddr1Byte1Bit = 0x101000,
        OneByte1BitAddr2Bytes1Bit = 0x201000,
        OneByte1BitAddr3Bytes1Bit = 0x301000,
        OneByte1BitAddr1Byte2Bit = 0x501000,
        OneByte1BitAddr2Bytes2Bit = 0x601000,
        OneByte1BitAddr3Bytes2Bit = 0x701000,
        OneByte1BitAddr1Byte4Bit = 0x901000,
        OneByte1BitAddr2Bytes4Bit = 0xA01000,
        OneByte1BitAddr3Bytes4Bit = 0xB01000,
        OneByte1BitAddr1Byte8Bit = 0xD01000,
        OneByte1BitAddr2Bytes8Bit = 0xE01000,
        OneByte1BitAddr3Bytes8Bit = 0xF01000,
    }

    public enum Layout2KOption
    {
        /// <summary>
        /// The low byte is the main size as a power of two, with 0xB giving 2048; bits 16 to 19
        /// hold the spare size the same way, and bits 12 to 15 repeat it only when the chip's spare
        /// is used, so Main2048Spare64 is 0x6060B and its DmaOnly form is 0x6000B.
        /// </summary>
        [Description("Main 2k - No Spare")]
        Main2048NoSpare = 0x00b,
        [Description("Main 2k - Image and Chip Spare 128B")]
        Main2048Spare128 = 0x7070B,
        [Description("Main 2k - Spare 128B - Skip spare from chip")]
        Main2048Spare128DmaOnly = 0x7000B,
        [Description("Main 2k - Image and Chip Spare 64B")]
        Main2048Spare64 = 0x6060B,
        [Description("Main 2k - Spare 64B - Skip spare from chip")]
        Main2048Spare64DmaOnly = 0x6000B,
    }

    public enum Layout2K128B
    {
        [Description("Main 2k - No Spare")]
        Main2048NoSpare = 0x00b,
        [Description("Main 2k - Image and Chip Spare 128B")]
        Main2048Spare128 = 0x7070B,
        [Description("Main 2k - Spare 128B - Skip spare from chip")]
        Main2048Spare128DmaOnly = 0x7000B,
    }

    public enum Layout2K64B
    {
        [Description("Main 2k - No Spare")]
        Main2048NoSpare = 0x00b,
        [Description("Main 2k - Image and Chip Spare 64B")]
        Main2048Spare64 = 0x6060B,
        [Description("Main 2k - Spare 64B - Skip spare from chip")]
        Main2048Spare64DmaOnly = 0x6000B,
    }

    public enum Layout4KOption
    {
        /// <summary>
        /// Same packing as the 2K layouts, with 0xC (4096) as the main size and 8 in a spare nibble
        /// giving 256 bytes.
        /// </summary>
        [Description("Main 4k - No Spare")]
        Main4096NoSpare = 0x00c,
        [Description("Main 4k - Image and Chip Spare 256B")]
        Main4096Spare256 = 0x8080C,
        [Description("Main 4k - Spare 256B - Skip spare from chip")]
        Main4096Spare256DmaOnly = 0x8000C,
        [Description("Main 4k - Image and Chip Spare 128B")]
        Main4096Spare128 = 0x7070C,
        [Description("Main 4k - Spare 128B - Skip spare from chip")]
        Main4096Spare128DmaOnly = 0x7000C,
    }

    public enum Layout4K256B
    {
        [Description("Main 4k - No Spare")]
        Main4096NoSpare = 0x00c,
        [Description("Main 4k - Image and Chip Spare 256B")]
        Main4096Spare256 = 0x8080C,
        [Description("Main 4k - Spare 256B - Skip spare from chip")]
        Main4096Spare256DmaOnly = 0x8000C,
    }

    public enum Layout4K128B
    {
        [Description("Main 4k - No Spare")]
        Main4096NoSpare = 0x00c,
        [Description("Main 4k - Image and Chip Spare 128B")]
        Main4096Spare128 = 0x7070C,
        [Description("Main 4k - Spare 128B - Skip spare from chip")]
        Main4096Spare128DmaOnly = 0x7000C,
    }

    public enum VoltageLevel
    {
        /// <summary>
        /// Each value is the named voltage times 100, so V18 is 180.
        /// </summary>
        V33 = 330,
        V250 = 250,
        V18 = 180,
        V12 = 120
    }

    /// <summary>
    /// Register numbers of the SPI NAND design in the socket FPGA, as AlgoFpgaApi maps them.
    /// </summary>
    public enum RegDefine
    {
        /// <summary>
        /// Numbering is not contiguous: 10, 20 and 21 have no name.
        /// </summary>
        REG_SQSPI_CmdControl = 0,
        REG_SQSPI_CmdBadBlkTable = 1,
        REG_SQSPI_ColumnAddress = 2,
        REG_SQSPI_CmdPage = 3,
        REG_SQSPI_CmdDataPerPage = 4,
        REG_SQSPI_TransferBlockNumberTable = 5,
        REG_SQSPI_ClockDivider = 6,
        REG_SQSPI_ControlReg = 7,
        REG_SQSPI_CommandReg = 8,
        REG_SQSPI_CmdBlkCnt = 9,
        REG_SQSPI_ValidDataErrCount = 11,
        REG_SQSPI_VerifyExpected = 12,
        REG_SQSPI_VerifyActual = 13,
        REG_SQSPI_VerifyErrorAddress = 14,
        REG_SQSPI_CoreStatus = 15,
        REG_SQSPI_IoDirectionCtrl = 16,
        REG_SQSPI_IoDataCntrl = 17,
        /// <summary>
        /// These numbers match the statusReg18 and statusReg19 parameters of
        /// SQspiCommandParameters.
        /// </summary>
        REG_SQSPI_StatusExpected = 18,
        REG_SQSPI_StatusCheck = 19,
        REG_SQSPI_TimeOut = 22,
        REG_SQSPI_MiscDataReg = 23,
        REG_SQSPI_WriteFifo = 24,
        REG_SQSPI_ReadFifo = 25,
        REG_SQSPI_FifoTransferSize = 26,
        REG_SQSPI_FifoStatus = 27,
        REG_SQSPI_CrcLoadValue = 28,
        /// <summary>
        /// The CRC seed and result registers, 28 and 29, close the list, and nothing is numbered
        /// above 29.
        /// </summary>
        REG_SQSPI_CrcResultValue = 29
    }
}
