/*
 * Gathers what one SPI NAND command needs into a value type that IAlgoApi methods such as
 * WriteCmdFifo, ReadDataFifo, EraseBlocks and BeginWriteData take as their command: a text label,
 * the instruction and control words, and the raw bit patterns of the Cmd0, Cmd1, DummyBytes and
 * DataTransferWidth enums. The short constructor zeroes the status-check fields and Cmd1Address,
 * while the long one fills them.
 */
namespace AlgoSpiNandPhy
{
    /// <summary>
    /// Being a struct, it is copied when passed, so a callee that changes a field leaves the
    /// caller's copy as it was.
    /// </summary>
    public struct SQspiCommandParameters
    {
        public string AlgoOpCommand;
        public uint Control;
        public uint Instruction;
        public uint Cmd0Setup;
        public uint Cmd1Setup;
        public uint DummyClockSetup;
        public uint DataSetup;
        public uint Cmd1Address;
        public uint StatusCheckExpected;
        public uint StatusCheckSetup;

        /// <summary>
        /// SQspiCommand with Max Parameters --- Mostly Used for Read
        /// </summary>
        /// <param name="operation"></param>
        /// <param name="instr"></param>
        /// <param name="control"></param>
        /// <param name="cmd0"></param>
        /// <param name="cmd1"></param>
        /// <param name="dummyBytes"></param>
        /// <param name="dataBusWidth"></param>
        public SQspiCommandParameters(string operation, uint instr, uint control, Cmd0 cmd0, Cmd1 cmd1,
            DummyBytes dummyBytes, DataTransferWidth dataBusWidth)
        {
            this.AlgoOpCommand = operation;
            this.Instruction = instr;
            this.Control = control;
            // The cast keeps the enum's bit pattern, so Cmd0.OneByte1BitAddr3Bytes1Bit is stored
            // as 0x030100.
            this.Cmd0Setup = (uint)cmd0;
            this.Cmd1Setup = (uint)cmd1;
            this.DummyClockSetup = (uint)dummyBytes;
            this.DataSetup = (uint)dataBusWidth;
            // A struct constructor must assign every field, so the fields this overload has no
            // parameter for are set to zero.
            this.Cmd1Address = 0;
            this.StatusCheckExpected = 0;
            this.StatusCheckSetup = 0;
        }

        /// <summary>
        /// The status pair fills StatusCheckExpected and StatusCheckSetup in that order, and
        /// cmd1Address is 0 when left out.
        /// </summary>
        public SQspiCommandParameters(string operation, uint instr, uint control, Cmd0 cmd0, Cmd1 cmd1,
            DummyBytes dummyBytes, DataTransferWidth dataBusWidth, uint statusReg18, uint statusReg19,
            uint cmd1Address = 0u)
        {
            this.AlgoOpCommand = operation;
            this.Instruction = instr;
            this.Control = control;
            this.Cmd0Setup = (uint)cmd0;
            this.Cmd1Setup = (uint)cmd1;
            this.DummyClockSetup = (uint)dummyBytes;
            this.DataSetup = (uint)dataBusWidth;
            this.Cmd1Address = cmd1Address;
            this.StatusCheckExpected = statusReg18;
            this.StatusCheckSetup = statusReg19;
        }
    }
}
