/*
 * Describes one SPI NAND device family to the driver framework and wires up its memory regions and
 * device steps. The constructor fills in fixed device facts such as geometry, IDs, voltage, layout
 * and foot notes, and derives DriverId from four of them. Init builds the read and program command
 * sets, one shared SpiParameters object, two flash regions, two OTP regions and the ordered pre-
 * and post-region step lists. Validate copies the job selection into Parameters.JobOperation,
 * where VeldeZo_ClearRegisters later reads it. VeldeZo_AlgorithmSettings is a SpiParameters
 * subtype with a typed back-reference and extra bad-block arrays.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using AlgoBase;
using AlgoBase.StdOperations;
using AlgoFoundation;
using AlgoSpiNand;
using AlgoSpiNandPhy;
using DataIO.Viper.DriverBase.Driver;
using DataIO.Viper.DriverInterface.Driver;



namespace ObroRel
{
    public class VeldeZo : BaseAlgo
    {
        public VeldeZo()
        {
            Name = "Winbond support";
            DriverFeature= "W35 - OCTAL Mode";
            AlgoTypeVersion = 0;
            Version = 81;
            AlgoFlavor = 0;
            Keywords = "SPI NAND";
            ClockSpeed = ClockFrequency.Mhz50;
            BbMappingSelection = BadBlockMethodTypes.SkipBadBlocks;
            DeviceId = 43663;
            MemorySize = "4GBit";
            Manufacturer = ManufacturerList.Winbond;

            DeviceMenuName = "W35N04JWBIF";
            PartNamesString = "W35N04JWBIF,W35N04JWBAF,W35N04JWBKF";
            DevicePackage = "TFBGA24";

            AdapterListString = "110122,210122,310122";
            NandLayout = Layout4K128B.Main4096Spare128;
            // The main area is 2048 blocks × 64 pages × 4096 bytes = 536,870,912 bytes, which is
            // 4,294,967,296 bits and matches MemorySize "4GBit".
            BlockCount = 2048;
            PageCount = 64;
            PageSize = 4096;
            SpareSize = 128;
            IoVoltage = VoltageLevel.V18;
            ChipId = new byte[] {0xEF, 0xDF, 0x23};
            HasResetPin = true;
            // An offset of 4096 equals PageSize, so it points at the first byte after the main
            // data of a 4224-byte page.
            BadBlockMarkerOffset = 4096;

            // Generate driver id.
            DriverId = CalculateDriverId(DeviceId, Version, AlgoTypeVersion, AlgoFlavor);

            // BlockCount is built into the text when the constructor runs, so it must be assigned
            // above this line. With 2048 the text ends "indexing from 0 to 2047".
            FootNotes = FootNotes+$"\r\nPlease select the appropriate Bad Block Management Scheme for either a Write-and-Verify operation or a Verify-Only operation.\r\n\r\nFor Write-and-Verify jobs, ensure that the Erase operation is enabled to allow proper block preparation prior to programming.\r\n\r\nThe Read From Master function does not apply any Bad Block Handling method; it performs a raw NAND read and retrieves all data regions, including blocks marked as bad.\r\n\r\nWhen selecting a region variant, read the choice selection carefully for the correct desired image layout.\r\n\r\nThis device has {BlockCount} blocks, indexing from 0 to {BlockCount-1}." ;
            
            PinResourceFilter  = new String[] {"EX1&SKIP", "EX9", "EX10", "EX11", "EX12", "EX13", "EX14", "EX15", "EX16", "EX17", "EX18" };
            
            AlgoVersioning = new AlgoVersioning("spi_NAND_V01");
            JobBceProcessEnum = JobBceProcessEraseOnly.Erase;

        }

        /// <summary>
        /// Init creates this object, and every region and step built there shares it. Values
        /// written to it later, such as JobOperation in Validate, are therefore seen by all of
        /// them.
        /// </summary>
        public SpiParameters Parameters { get; set; }


        [DynamicMemoryRegion("OtpRegion")]
        public VeldeZo_OtpRegion OtpAll { get; set; }

        [DynamicMemoryRegion("OtpRegion")]
        public VeldeZo_OtpRegion OtpAllMoreSpare { get; set; }

        [DynamicMemoryRegion("OtpRegion")]
        public VeldeZo_OtpRegion OtpMain { get; set; }
        
        public override void Init()
        {
            AdapterIds = CreateAdapterListFromAdapterString(AdapterListString);
            PartNames = CreatePartNamesListFromPartNamesString(PartNamesString);

            // Both flash regions and both OTP regions share readCommand and writeCommand. The OTP
            // verify step also uses readCommand as its verify command.
            SQspiCommandParameters readCommand = new SQspiCommandParameters("Read Octal", 0x8B13u,
                0u, Cmd0.OneByte1BitAddr3Bytes1Bit ,
                Cmd1.OneByte1BitAddr2Bytes1Bit, DummyBytes.Dummy1ByteWidth1Bit, DataTransferWidth.EightBit,
                0x8000300u, 0xC00Fu, 0u);

            SQspiCommandParameters writeCommand = new SQspiCommandParameters("Program Octal", 0x1082u,
                3u, Cmd0.OneByte1BitAddr3Bytes1Bit,
                Cmd1.OneByte1BitAddr2Bytes1Bit, DummyBytes.NoDummyByte, DataTransferWidth.EightBit,
                0x80C0300u, 0xC00Fu, 0u);


            // BadBlockMapping gets one entry per block, which is 2048 here.
            Parameters = new SpiParameters(this)
            {
                DutId = DutId,
                ChipId = ChipId,
                BlockCount = BlockCount,
                PageCount = PageCount,
                PageSize = PageSize,
                BadBlockMapping = new uint[BlockCount],
                ClockSpeed = ClockSpeed,
                IoVoltage = IoVoltage,
                HasResetPin = HasResetPin,
                // OTP pages 2..11 as in AlgoW25M; OtpReadOperation reads page 2 + slice offset.
                OtpBlockMap = new uint[10] { 0x02, 0x03, 0x04, 0x05, 0x06, 0x07, 0x08, 0x09, 0x0A, 0x0B },
                UniqueId = new byte[32]
            };





            {


                // Only FlashAll gets this computed DMA limit. The dictionary is then replaced by a
                // second one set to 16777216 bytes (16 × 1024 × 1024), and that one instance is
                // passed to FlashMainOnly and to both OTP regions.
                var maxDmaSize = GetMaxDmaTransferSize(PageSize, SpareSize, PageCount);
                // Add Flash Full Memory Region
                var regionFeature = new Dictionary<string, string>
                {
                    {MemoryRegionV4Features.MaxDmaTransferSize, maxDmaSize}
                };
                FlashAll = new FlashOperation("Flash - Full Memory", regionFeature, SpiNandApi, Parameters, SpareSize, readCommand, writeCommand);
                MemoryRegions.Add(FlashAll);

                regionFeature = new Dictionary<string, string>
                {
                    {MemoryRegionV4Features.MaxDmaTransferSize, 16777216.ToString()}
                };   
                FlashMainOnly = new FlashOperation("Flash - Main Only", regionFeature, SpiNandApi, Parameters, 0, readCommand, writeCommand);
                MemoryRegions.Add(FlashMainOnly);

                // One slice per OTP page, one page per OtpBlockMap entry.
                OtpAll = new VeldeZo_OtpRegion("OTP - Full Memory", regionFeature, SpiNandApi, Parameters, Parameters.OtpBlockMap.Length, SpareSize, readCommand, writeCommand);
                MemoryRegions.Add(OtpAll);
                // OtpMain passes spareSize 0, so its slices are 4096 bytes where those of OtpAll
                // are 4224. Both regions have 10 slices, one per OtpBlockMap entry.
                OtpMain = new VeldeZo_OtpRegion("OTP - Main Only", regionFeature, SpiNandApi, Parameters, Parameters.OtpBlockMap.Length, 0, readCommand, writeCommand);
                MemoryRegions.Add(OtpMain);
            }


            PowerUp = new AlgoSpiNand.StdOperations.PowerUpOperation(SpiNandApi, Parameters);
            PowerDown = new AlgoBase.StdOperations.PowerDownOperation(SpiNandApi, Parameters);



            // The pre-region steps are added in this order: ID check, unique ID, register clear,
            // bad-block marker check, OTP lock check and ECC disable. If they run in list order,
            // ECC disable turns off bit 0x10, which the 0x18 clear value set.
            PreRegionOperations.Add(new AlgoBase.StdOperations.IdCheckOperation(SpiNandApi,Parameters));
            PreRegionOperations.Add(new VeldeZo_UniqueId(SpiNandApi, Parameters));
            // 0x18 = ECC-E + BUF, the value AlgoW25M_ClearRegisters writes to 0xB0.
            PreRegionOperations.Add(new VeldeZo_ClearRegisters(SpiNandApi, Parameters, 0x18));
            PreRegionOperations.Add(new AlgoBase.StdOperations.CheckBadBlockMarker(SpiNandApi, Parameters));
            PreRegionOperations.Add(new VeldeZo_CheckOtpLock(SpiNandApi, Parameters));
            PreRegionOperations.Add(new VeldeZo_EccDisable(SpiNandApi, Parameters));

            // The post-region steps, in order, are the bad-block marker recheck and then
            // VeldeZo_Registers.
            PostRegionOperations.Add(new AlgoBase.StdOperations.ReCheckBadBlockMarker(SpiNandApi, Parameters));
            PostRegionOperations.Add(new VeldeZo_Registers(SpiNandApi, Parameters));

            EraseOperation = new AlgoBase.StdOperations.EraseOperation(SpiNandApi, Parameters);

        }

        /// <summary>
        /// Runs the Validate of every pre- and post-region operation (e.g. the SR1 lock rule of
        /// VeldeZo_Registers).
        /// </summary>
        public override bool Validate(ref Collection<DriverValidationError> errors)
        {
            // The job selection reaches the register steps through Parameters.JobOperation, mapped
            // as AlgoW25M maps it when it builds its queue (0 = program and verify).
            Parameters.JobOperation = Convert.ToInt32(JobProcessEnum) == (int)JobProgVerifyProcess.ProgrammingVerify ? JobOperation.RegisterProgAndVerify : JobOperation.RegisterVerifyOnly;
            // ValidateOperations gets both the pre and post lists and their Set2 counterparts.
            return ValidateOperations(ref errors, PreRegionOperations, PreRegionOperationsSet2,
                                      PostRegionOperations, PostRegionOperationsSet2);
        }
    }

    /// <summary>
    /// Ref gives typed access to the owning VeldeZo instance.
    /// </summary>
    public class VeldeZo_AlgorithmSettings : SpiParameters
    {
        public VeldeZo Ref;
        public W25M.AlgoW25M RefW25M;

        /// <summary>
        /// Gets/Sets the List of Bad Blocks Detected for the device.
        /// </summary>
        public uint[] BadBlockList2 { get; set; }

        /// <summary>
        /// Gets/Sets the BadBlock mapping from the DUT
        /// </summary>
        public uint[] BadBlockMapping2 { get; set; }
        
        /// <summary>
        /// BadBlockList2 and OtpBlockMap start as empty arrays rather than null. BadBlockMapping2
        /// stays null until it is assigned.
        /// </summary>
        public VeldeZo_AlgorithmSettings(VeldeZo classRef) : base(classRef)
        {
            Ref = classRef;
            BadBlockList2 = new uint[0];


            OtpBlockMap = new uint[0];


        }
    }
}
