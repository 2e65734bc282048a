/*
 * Holds one device's settings and results, shared by reference between the operations.
 * CheckBadBlockMarker writes BadBlockList and BadBlockMapping into it. EraseOperation reads
 * BadBlockList. The write and verify steps read BadBlockMapping, PageCount and PageSize, and
 * verify adds to ProgrammedBytes and Failures. The constructor leaves BadBlockMapping, OtpBlockMap
 * and UniqueId null, so write or verify can only follow a run that fills BadBlockMapping.
 */
using System;

namespace AlgoBase
{
    [Serializable]
    public class SpiParameters
    {
        public AlgoSpiNand.BaseAlgo Ref;

        /// <summary>
        /// Sets defaults. BadBlockList starts as an empty array rather than null, so
        /// EraseOperation's Contains check and the plugin call work even when no markers were read.
        /// </summary>
        public SpiParameters(AlgoSpiNand.BaseAlgo classRef)
        {
            Ref = classRef;
            IsDebug = false;
            BlockCount = 0x0000;
            PageCount = 0;
            PageSize = 32;
            BadBlockList = new uint[] { };
            IoVoltage = AlgoSpiNandPhy.VoltageLevel.V33;
            ClockSpeed = AlgoSpiNandPhy.ClockFrequency.Mhz1;
            MfgId = 0;
            ChipId = new byte[] { 0xDE, 0xAD };
            DutId = 0;
            JobOperation = AlgoSpiNandPhy.JobOperation.DefaultReadLfmSelection;
            HasResetPin = false;
        }

        public bool IsDebug { get; set; }
        public Int32 DutId { get; set; }
        public AlgoSpiNandPhy.JobOperation JobOperation { get; set; }
        public long BlockCount { get; set; }
        public long PageCount { get; set; }
        public long PageSize { get; set; }
        public uint[] BadBlockList { get; set; }
        public uint[] BadBlockMapping { get; set; } // New bad block mapping
        public uint[] OtpBlockMap { get; set; } // knows where OTP pages are located
        public AlgoSpiNandPhy.ClockFrequency ClockSpeed { get; set; }
        public AlgoSpiNandPhy.VoltageLevel IoVoltage { get; set; }
        public byte MfgId { get; set; }
        public byte[] ChipId { get; set; }
        public byte[] UniqueId { get; set; }
        public bool HasResetPin { get; set; }
        public bool EnableQuadMode { get; set; }
        public long ProgrammedBytes { get; set; }
        public string Failures { get; set; }
    }
}

// END OF FILE
