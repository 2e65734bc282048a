/*
 * Describes a two-die serial NAND part to the programming framework and turns a job selection into
 * a queue of driver operations. The constructor sets device facts, geometry and user footnotes.
 * Init must run before the other methods because it creates the shared Parameters object. It also
 * builds eight memory regions, full and main-only flash and OTP for each die, plus the pre- and
 * post-region operations, all holding that one settings object. Validate derives OtpDataFlags and
 * flags region choices that disagree with NandLayout. ConstructOperationQueue picks operations by
 * list position and region index, so Init's Add order is part of its contract.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using AlgoBase;
using AlgoFoundation;
using AlgoSpiNand;
using AlgoSpiNand.StdOperations;
using AlgoSpiNandPhy;
using DataIO.Viper.DriverBase;
using DataIO.Viper.DriverInterface.Driver;
using Newtonsoft.Json;
using ViperExceptions;

namespace ObroRel.W25M
{
    /// <summary>
    /// Serial NAND algorithm plugin for operation upon a single Winbond W25M flash device.
    /// </summary>
    public class AlgoW25M : VeldeZo, IDriverOperationQueue
    {
        /// <summary>
        /// Each die gets two flash properties tagged with the same region name: one for pages with
        /// spare bytes, one for main data only. They stay null until Init assigns them, and the
        /// queue builder refers to their positions in MemoryRegions rather than to these
        /// properties.
        /// </summary>
        [DynamicMemoryRegion("MainMemoryDie1")]
        public AlgoW25M_FlashDie1 FlashDie1All { get; set; }
        [DynamicMemoryRegion("MainMemoryDie1")]
        public AlgoW25M_FlashDie1 FlashDie1MainOnly { get; set; }
        [DynamicMemoryRegion("FlashDie2")]
        public AlgoW25M_FlashDie2 FlashDie2All { get; set; }
        [DynamicMemoryRegion("FlashDie2")]
        public AlgoW25M_FlashDie2 FlashDie2MainOnly { get; set; }
        /// <summary>
        /// The one settings object built in Init and handed to every region and operation, so bad
        /// block maps, the unique ID buffer and JobOperation written by one step are visible to the
        /// others. It is null before Init, so CollectDeviceInfo, Validate's helpers and
        /// ConstructOperationQueue depend on Init having run.
        /// </summary>
        public VeldeZo_AlgorithmSettings Parameters { get; set; }

        /// <summary>
        /// OTP counterparts of the flash pairs above, again full and main-only per die, assigned in
        /// Init after the four flash regions.
        /// </summary>
        [DynamicMemoryRegion("OtpRegionDie1")]
        public AlgoW25M_OtpRegionDie1 OtpDie1All { get; set; }
        [DynamicMemoryRegion("OtpRegionDie1")]
        public AlgoW25M_OtpRegionDie1 OtpDie1Main { get; set; }
        [DynamicMemoryRegion("OtpDie2")]
        public AlgoW25M_OtpRegionDie2 OtpDie2All { get; set; }
        [DynamicMemoryRegion("OtpDie2")]
        public AlgoW25M_OtpRegionDie2 OtpDie2Main { get; set; }

        /// <summary>
        /// Initializes a new instance of AlgoW25M
        /// </summary>
        public AlgoW25M()
        {
            // Algorithm/device info shown by the Viper GUI:            
            Name = "Winbond W25 support";
            DriverFeature = "W25M";
            // AlgoTypeVersion, Version and AlgoFlavor feed CalculateDriverId below together with
            // DeviceId.
            AlgoTypeVersion = 1;
            Version = 0;
            AlgoFlavor = 0;
            Keywords = "Serial NAND Flash";

            // Device deatils

            ClockSpeed = AlgoSpiNandPhy.ClockFrequency.Mhz25;
            DeviceId = 0x10109;
            MemorySize = "2GBit";
            Manufacturer = ManufacturerList.Winbond;
            DeviceMenuName = "W25M02GVSFIT";
            PartNamesString = "W25M02GVSFIT";
            DevicePackage = "SO16";       
            AdapterListString = "130106";
            NandLayout = AlgoSpiNandPhy.Layout2K64B.Main2048Spare64;
            // Geometry is per die, as the last footnote states: 1024 blocks × 64 pages × 2048
            // bytes = 134,217,728 bytes, or 1 Gbit, per die, and two dies give the 2 Gbit in
            // MemorySize.
            BlockCount = 1024;
            PageCount = 64;
            PageSize = 2048;
            SpareSize = 64;
            IoVoltage = AlgoSpiNandPhy.VoltageLevel.V33;
            ChipId = new byte[3] { 0xEF,0xAB,0x21 };
            // These values are only for customer important data. SA doesnt modify.
            BadBlockMarkerOffset = (uint) PageSize;
            // DriverId is computed once here from the values assigned above, so this line must
            // stay after them; changing any of them later in the constructor would not be
            // reflected in DriverId.
            DriverId = CalculateDriverId(DeviceId, Version, AlgoTypeVersion, AlgoFlavor);

            // The footnote text is assembled in several appends; the last one interpolates
            // BlockCount, so it must follow the geometry assignments, and with 1024 blocks it
            // reads "indexing from 0 to 1023".
            FootNotes = "Device Register description:\r\nStatus Register (Address 0xA0):" +
                        "\r\n  Bit        Name                           Settings:    " +
                        "\r\n   7         Status Register Protect 0      See Software & Hardware Protection table" +
                        "\r\n  6-3        Block Protect Bits[3:0]        See Protected Area table" +
                        "\r\n   2         Top/Bottom Protect Bits        See Protected Area table" +
                        "\r\n   1         Write Protection Enable Bit    See Software & Hardware Protection table" +
                        "\r\n   0         Status Register Protect 1      See Software & Hardware Protection table" +
                        "\r\n\r\nConfiguration Register (Address 0xB0):" +
                        "\r\n  Bit        Name                           Settings:    " +
                        "\r\n   5         Status Register 1 Lock         0: Unlocked Status Register 1, 1: Locks Status " +
                        "Register 1 Values as new default values (OTP)\r\n";
            FootNotes += "\r\nWhen Status Register 1 is locked with values that may protect portions of memory, " +
                         "device is unable to re-program flash memory.\r\n";
            FootNotes += "\r\nThis device has 2 dies with settings applicable for each die.\r\n";
            FootNotes += $"\r\nPlease select the appropriate Bad Block Management Scheme for " +
                         $"either a Write-and-Verify operation or a Verify-Only operation." +
                         $"\r\n\r\nFor Write-and-Verify jobs, ensure that the Erase operation is enabled to allow " +
                         $"proper block preparation prior to programming." +
                         $"\r\n\r\nThe Read From Master function does not apply any Bad Block Handling method; it performs a raw NAND read and retrieves all data regions, including blocks marked as bad." +
                         $"\r\n\r\nWhen selecting a region variant, read the choice selection carefully for the correct desired image layout." +
                         $"\r\n\r\nThis device has {BlockCount} blocks in each die, indexing from 0 to {BlockCount - 1}.";
            
            PinResourceFilter = new[] { "EX1&SKIP", "EX9&SKIP", "EX10", "EX11", "EX12", "EX18" };

            AlgoVersioning = new AlgoVersioning("spi_NAND_V01");
            
            // ConstructOperationQueue converts this setting to an integer to decide which backup,
            // erase and bad block read steps to queue.
            JobBceProcessEnum = JobBceProcess.Erase;
        }

        /// <summary>
        /// Initializes data structures in preparation to run the algorithm.
        /// Execution Framework calls this. Create all memory regions and specific functionality to device support
        /// </summary>
        public override void Init()
        {
            // Both lists are parsed from the strings set in the constructor, so they reflect those
            // strings as they are when Init runs.
            AdapterIds = CreateAdapterListFromAdapterString(AdapterListString);
            PartNames = CreatePartNamesListFromPartNamesString(PartNamesString);

            //
            // Initialize memory regions:
            //
            // Read Cache x4 Fast = 0x6B (8 clocks) and dummy (8 bits)
            SQspiCommandParameters readQuadOp = new SQspiCommandParameters(
                "Read QUAD",  // Name for read operation
                0x6B13, // Linear Array Operation Parameters
                0x00, // Offset to Address within command sequence
                Cmd0.OneByte1BitAddr3Bytes1Bit, // Cmd0 
                Cmd1.OneByte1BitAddr2Bytes1Bit, // Cmd1
                DummyBytes.Dummy1ByteWidth1Bit, //  "Read Cache x4 8*Dummy clocks"
                DataTransferWidth.FourBit, 150995200, 0xC00F, 0x00
            );
            // Program counterpart of the read descriptor; it has no dummy bytes, while the read
            // descriptor has one.
            SQspiCommandParameters programQuadOp = new SQspiCommandParameters(
                "Program QUAD",  // Name for program operation
                0x1032, // Linear Array Operation Parameters
                0x03, // Offset to Address within command sequence
                Cmd0.OneByte1BitAddr3Bytes1Bit, // command bytes to go over the line -- not muxed
                Cmd1.OneByte1BitAddr2Bytes1Bit, //address bytes -- muxed
                DummyBytes.NoDummyByte, //dummies
                DataTransferWidth.FourBit, 202113792, 0xC00F, 0x00              
            );

            // BadBlockMapping and BadBlockMapping2 hold one entry per block, 1024 each. The OTP
            // regions receive OtpBlockMap.Length, ten here, as their size argument. UniqueId is a
            // 32-byte buffer that CollectDeviceInfo later formats and then zeroes.
            Parameters = new VeldeZo_AlgorithmSettings(this)
            {
                DutId = DutId,
                ChipId = ChipId,
                BlockCount = BlockCount,
                PageCount = PageCount,
                PageSize = PageSize,
                BadBlockMapping = new UInt32[BlockCount],
                BadBlockMapping2 = new UInt32[BlockCount],
                OtpBlockMap = new UInt32[10] { 0x02, 0x03, 0x04, 0x05, 0x06, 0x07, 0x08, 0x09, 0x0A, 0x0B },
                ClockSpeed = ClockSpeed,
                IoVoltage = IoVoltage,
                HasResetPin = false,
                UniqueId = new byte[32],
            };

            // The limit computed from page, spare and page count is used only by the regions that
            // carry spare bytes. The main-only regions below use the fixed 16777216, which is
            // 2^24.
            string maxDmaTransferSize = GetMaxDmaTransferSize(PageSize, SpareSize, PageCount);

            // These four option dictionaries are reused for the OTP regions of the same die and
            // layout, so each instance is shared by a flash region and an OTP region.
            var die1FullOptions = new Dictionary<string, string> { { MemoryRegionV4Features.MaxDmaTransferSize, maxDmaTransferSize } };
            FlashDie1All = new AlgoW25M_FlashDie1(
                $"Flash Die 1 - Full Memory - Spare {SpareSize} (ECC Disabled)", die1FullOptions,
                SpiNandApi, Parameters, SpareSize, readQuadOp, programQuadOp);
            // Add order fixes the region index used elsewhere: 0 is die 1 full, 1 is die 1 main
            // only, 2 is die 2 full, 3 is die 2 main only.
            MemoryRegions.Add(FlashDie1All);

            var die1MainOptions = new Dictionary<string, string> { { MemoryRegionV4Features.MaxDmaTransferSize, "16777216" } };
            // A spare size of 0 is what makes this a main-only region, in contrast to SpareSize in
            // the full region above.
            FlashDie1MainOnly = new AlgoW25M_FlashDie1(
                "Flash Die 1 - Main Only (ECC Enabled)", die1MainOptions, SpiNandApi,
                Parameters, 0, readQuadOp, programQuadOp);
            MemoryRegions.Add(FlashDie1MainOnly);

            var die2FullOptions = new Dictionary<string, string> { { MemoryRegionV4Features.MaxDmaTransferSize, maxDmaTransferSize } };
            FlashDie2All = new AlgoW25M_FlashDie2(
                $"Flash Die 2 - Full Memory - Spare {SpareSize} (ECC Disabled)", die2FullOptions,
                SpiNandApi, Parameters, SpareSize, readQuadOp, programQuadOp);
            MemoryRegions.Add(FlashDie2All);

            var die2MainOptions = new Dictionary<string, string> { { MemoryRegionV4Features.MaxDmaTransferSize, "16777216" } };
            FlashDie2MainOnly = new AlgoW25M_FlashDie2(
                "Flash Die 2 - Main Only (ECC Enabled)", die2MainOptions, SpiNandApi,
                Parameters, 0, readQuadOp, programQuadOp);
            MemoryRegions.Add(FlashDie2MainOnly);

            // The OTP regions follow as indices 4 to 7 in the order CheckForOtpData and
            // AlgoW25M_CheckOtpLock expect: 4 and 6 are die 1, 5 and 7 are die 2. Each spans the
            // OtpBlockMap pages and uses the same DMA limits as the flash regions above.
            OtpDie1All = new AlgoW25M_OtpRegionDie1(
                $"OTP Die 1 - Full Memory - Spare {SpareSize}", die1FullOptions, SpiNandApi,
                Parameters, Parameters.OtpBlockMap.Length, SpareSize, readQuadOp, programQuadOp);
            MemoryRegions.Add(OtpDie1All);
            OtpDie2All = new AlgoW25M_OtpRegionDie2(
                $"OTP Die 2 - Full Memory - Spare {SpareSize}", die2FullOptions, SpiNandApi,
                Parameters, Parameters.OtpBlockMap.Length, SpareSize, readQuadOp, programQuadOp);
            MemoryRegions.Add(OtpDie2All);
            OtpDie1Main = new AlgoW25M_OtpRegionDie1(
                "OTP Die 1 - Main Only", die1MainOptions, SpiNandApi,
                Parameters, Parameters.OtpBlockMap.Length, 0, readQuadOp, programQuadOp);
            MemoryRegions.Add(OtpDie1Main);
            OtpDie2Main = new AlgoW25M_OtpRegionDie2(
                "OTP Die 2 - Main Only", die2MainOptions, SpiNandApi,
                Parameters, Parameters.OtpBlockMap.Length, 0, readQuadOp, programQuadOp);
            MemoryRegions.Add(OtpDie2Main);

            // PowerUp and PowerDown are kept separate from the pre- and post-region lists, so the
            // queue builder below never enqueues them.
            PowerUp = new AlgoSpiNand.StdOperations.PowerUpOperation(SpiNandApi, Parameters);
            PowerDown = new AlgoBase.StdOperations.PowerDownOperation(SpiNandApi, Parameters);

            // ConstructOperationQueue reads this list by position: 0 ID check, 1 unique ID, 2
            // clear registers, 3 bad block marker check, 4 OTP lock check, 5 ECC disable.
            // Inserting or reordering entries changes what those indices run.
            PreRegionOperations.Add(new AlgoBase.StdOperations.IdCheckOperation(SpiNandApi, Parameters));
            PreRegionOperations.Add(new VeldeZo_UniqueId(SpiNandApi, Parameters));
            PreRegionOperations.Add(new AlgoW25M_ClearRegisters(SpiNandApi, Parameters));
            PreRegionOperations.Add(new AlgoW25M_CheckBadBlockMarker(SpiNandApi, Parameters));
            PreRegionOperations.Add(new AlgoW25M_CheckOtpLock(SpiNandApi,Parameters));
            PreRegionOperations.Add(new AlgoW25M_EccDisable(SpiNandApi, Parameters));
            
            // Position 0 is queued only in the primary flow, while position 1 is appended at the
            // end of every queue.
            PostRegionOperations.Add(new AlgoW25M_ReCheckBadBlock(SpiNandApi, Parameters));
            PostRegionOperations.Add(new AlgoW25M_Registers(SpiNandApi, Parameters));

            // Run by the EraseCurrentRegion step that the primary flow queues for erase-type job
            // settings.
            EraseOperation = new AlgoW25M_Erase(SpiNandApi, Parameters);
        }

        /// <summary>
        /// Builds a JSON description of the connected device from DutId, the chip ID bytes and the
        /// unique ID buffer filled in Parameters.
        /// </summary>
        public override String CollectDeviceInfo()
        {
            // Two-digit uppercase hex, so a DutId of 5 becomes "05".
            var dutId = $"{DutId:X2}";
            var manufacturerId = $"{Parameters.ChipId[0]:X2}";
            // Bytes 1 and 2 of ChipId form the device ID and byte 0 the manufacturer ID; with the
            // constructor's ChipId, the fields read "EF" and "AB 21".
            var deviceId = $"{Parameters.ChipId[1]:X2} {Parameters.ChipId[2]:X2}";
            var uniqueId = SpiNandApi.CreateStringFromBuffer("", Parameters.UniqueId);

            // Substring(0, 24) requires the formatted unique ID to have at least 24 characters,
            // otherwise .NET throws ArgumentOutOfRangeException before any JSON is produced.
            var p = new
            {
                DutId = dutId.TrimEnd(' '),
                ManufacturerId = manufacturerId.TrimEnd(' '),
                DeviceId = deviceId.TrimEnd(' '),
                UniqueId = uniqueId.Substring(0, 24).TrimEnd(' ')
            };
            // The resulting shape is
            // {"Version":1,"Parameters":{"DutId":..,"ManufacturerId":..,"DeviceId":..,"UniqueId":..},"MemoryInformation":{}}.
            var di = new { Version = 1, Parameters = p, MemoryInformation = new { } };
            string jsonString = JsonConvert.SerializeObject(di);
            // The buffer is zeroed only after serialization, so a second call without a fresh
            // unique ID read reports the formatting of zero bytes.
            Array.Clear(Parameters.UniqueId, 0, Parameters.UniqueId.Length);
            return jsonString;
        }


        /// <summary>
        /// Builds the ordered operation list for one run. The primary flow programs or verifies,
        /// and the auxiliary flow reads from the master. Any other flow type yields a queue holding
        /// only the final register step.
        /// </summary>
        public virtual Queue<DriverOperation> ConstructOperationQueue(ExecutionFlowType type, int[] enabledRegions)
        {
            Queue<DriverOperation> operationQueue = new Queue<DriverOperation>();
            
            // JobProcessEnum as an integer: 0 queues program plus verify per region, 1 queues
            // verify only, and any other value adds no region steps while the pre and post steps
            // are still queued.
            int jobProcess = Convert.ToInt32(JobProcessEnum);

            // Before the pre steps, JobOperation in the shared Parameters is set from jobProcess:
            // 0 selects program-and-verify, every other value selects verify only.
            if (type == ExecutionFlowType.PrimaryFlow)
            {
                // Set the internal job selection
                Parameters.JobOperation = (jobProcess == 0) ? JobOperation.RegisterProgAndVerify : JobOperation.RegisterVerifyOnly;

                // Pre Steps
                operationQueue.Enqueue(new DriverOperation(DriverOperationType.Sequence, PreRegionOperations[0])); // Check ID
                operationQueue.Enqueue(new DriverOperation(DriverOperationType.Sequence, PreRegionOperations[1])); // UniqueID
                operationQueue.Enqueue(new DriverOperation(DriverOperationType.Sequence, PreRegionOperations[2])); // ClearRegisters
                // A null enabledRegions skips this step and all region steps below without
                // throwing. Index 5 is the ECC disable operation, queued only for the full-memory
                // regions 0 and 2.
                if (enabledRegions != null && (enabledRegions.Contains(0) || enabledRegions.Contains(2)))
                {
                    operationQueue.Enqueue(new DriverOperation(DriverOperationType.Sequence, PreRegionOperations[5])); // Set Bad Block Mapping 
                }
                operationQueue.Enqueue(new DriverOperation(DriverOperationType.Sequence, PreRegionOperations[3])); // Check Bad Block Marker
                operationQueue.Enqueue(new DriverOperation(DriverOperationType.Sequence, PreRegionOperations[4])); // Check OTP Lock
                // JobBceProcessEnum as an integer selects the block steps: 1 erase only, 2 bad
                // block read only, 3 erase then bad block read, 4 backup, erase, then bad block
                // read, and 0 none of them.
                int jobEnum = Convert.ToInt32(JobBceProcessEnum);
                // The backup is queued before the erase so it runs while the blocks are still
                // unerased.
                if (jobEnum == 4) operationQueue.Enqueue(new DriverOperation(DriverOperationType.BackupBbm, null, enabledRegions));

                if (jobEnum == 4 || jobEnum == 3 || jobEnum == 1)
                {
                     operationQueue.Enqueue(new DriverOperation(DriverOperationType.EraseCurrentRegion, EraseOperation));
                }

                // Queued after any erase, so for setting 3 the order is erase then ReadBbm, and
                // for 2 ReadBbm runs with no erase at all.
                if (jobEnum == 4 || jobEnum == 3 || jobEnum == 2) operationQueue.Enqueue(new DriverOperation(DriverOperationType.ReadBbm, null, enabledRegions));

                // Regions are handled in fixed index order 0, 1, 2, 3, then 4 to 7, regardless of
                // the order in enabledRegions. With {2, 0} and jobProcess 0, the queue gets
                // program 0, verify 0, program 2, verify 2.
                if (enabledRegions != null && enabledRegions.Contains(0)) // Transmit included memory regions only
                {
                    if (jobProcess == 0)
                    {
                        Console.WriteLine(" -->> Add Programming & Verify to the Queue");               
                        operationQueue.Enqueue(new DriverOperation(DriverOperationType.ProgramCurrentImage, null, new int[] { 0 }));
                        operationQueue.Enqueue(new DriverOperation(DriverOperationType.VerifyCurrentImage, null, new int[] { 0 }));
                    }
                    else if (jobProcess == 1)
                    {
                        Console.WriteLine(" -->> Add Verify only to the Queue");
                        operationQueue.Enqueue(new DriverOperation(DriverOperationType.VerifyCurrentImage, null, new int[] { 0 }));
                    }
                }

                // Die 1 main-only region; the steps match region 0 but carry index 1.
                if (enabledRegions != null && (enabledRegions.Contains(1)))
                {
                    if (jobProcess == 0)
                    {
                        Console.WriteLine(" -->> Add Programming & Verify to the Queue");
                        operationQueue.Enqueue(new DriverOperation(DriverOperationType.ProgramCurrentImage, null, new int[] { 1 }));
                        operationQueue.Enqueue(new DriverOperation(DriverOperationType.VerifyCurrentImage, null, new int[] { 1 }));
                    }
                    else if (jobProcess == 1)
                    {
                        Console.WriteLine(" -->> Add Verify only to the Queue");
                        operationQueue.Enqueue(new DriverOperation(DriverOperationType.VerifyCurrentImage, null, new int[] { 1 }));
                    }
                }

                // Die 2 full region, index 2.
                if (enabledRegions != null && (enabledRegions.Contains(2)))
                {
                    if (jobProcess == 0)
                    {
                        Console.WriteLine(" -->> Add Programming & Verify to the Queue");
                        operationQueue.Enqueue(new DriverOperation(DriverOperationType.ProgramCurrentImage, null, new int[] { 2 }));
                        operationQueue.Enqueue(new DriverOperation(DriverOperationType.VerifyCurrentImage, null, new int[] { 2 }));
                    }
                    else if (jobProcess == 1)
                    {
                        Console.WriteLine(" -->> Add Verify only to the Queue");
                        operationQueue.Enqueue(new DriverOperation(DriverOperationType.VerifyCurrentImage, null, new int[] { 2 }));
                    }
                }

                // Die 2 main-only region, index 3.
                if (enabledRegions != null && (enabledRegions.Contains(3)))
                {
                    if (jobProcess == 0)
                    {
                        Console.WriteLine(" -->> Add Programming & Verify to the Queue");
                        operationQueue.Enqueue(new DriverOperation(DriverOperationType.ProgramCurrentImage, null, new int[] { 3 }));
                        operationQueue.Enqueue(new DriverOperation(DriverOperationType.VerifyCurrentImage, null, new int[] { 3 }));
                    }
                    else if (jobProcess == 1)
                    {
                        Console.WriteLine(" -->> Add Verify only to the Queue");
                        operationQueue.Enqueue(new DriverOperation(DriverOperationType.VerifyCurrentImage, null, new int[] { 3 }));
                    }
                }

                // The OTP regions 4 to 7 get the same program and verify steps, in index order.
                foreach (int otpRegion in new[] { 4, 5, 6, 7 }.Where(r => enabledRegions != null && enabledRegions.Contains(r)))
                {
                    if (jobProcess == 0)
                    {
                        Console.WriteLine(" -->> Add Programming & Verify to the Queue");
                        operationQueue.Enqueue(new DriverOperation(DriverOperationType.ProgramCurrentImage, null, new int[] { otpRegion }));
                        operationQueue.Enqueue(new DriverOperation(DriverOperationType.VerifyCurrentImage, null, new int[] { otpRegion }));
                    }
                    else if (jobProcess == 1)
                    {
                        Console.WriteLine(" -->> Add Verify only to the Queue");
                        operationQueue.Enqueue(new DriverOperation(DriverOperationType.VerifyCurrentImage, null, new int[] { otpRegion }));
                    }
                }

                // Post Steps
                operationQueue.Enqueue(new DriverOperation(DriverOperationType.Sequence, PostRegionOperations[0])); //re-Check Bad Block Marker
            }
            else if (type == ExecutionFlowType.AuxiliaryFlow)

            {

                // This JobOperation tells the shared operations that the run is a read from master
                // rather than a program or verify job.
                Parameters.JobOperation = JobOperation.DefaultReadLfmSelection;
                // The auxiliary flow always uses no bad block mapping (a raw read, see FootNotes),
                // whatever the user selected.
                BbMappingSelection = BadBlockMethodTypes.None;
                // This Read From Master is only for MemorySubRegion.Whole type.
                // Jobs with Vendor bad block use MemorySubRegion.MainOnly now.
              

                operationQueue.Enqueue(new DriverOperation(DriverOperationType.Sequence, PreRegionOperations[0])); // Check ID
                operationQueue.Enqueue(new DriverOperation(DriverOperationType.Sequence, PreRegionOperations[1])); // UniqueID
                operationQueue.Enqueue(new DriverOperation(DriverOperationType.Sequence, PreRegionOperations[2])); // ClearRegisters
                if (enabledRegions != null && (enabledRegions.Contains(0) || enabledRegions.Contains(2)))
                {
                    operationQueue.Enqueue(new DriverOperation(DriverOperationType.Sequence, PreRegionOperations[5])); // Set Bad Block Mapping 
                }
                
                // The auxiliary flow requires at least one region. A null or empty array reaches
                // the exception below after the first pre steps have been enqueued.
                if (enabledRegions != null && enabledRegions.Length > 0)
                {
                    if (enabledRegions.Contains(0)) // Transmit included memory regions only          
                    {
                        
                        // The region change is queued, but NandLayout is reassigned at once, while
                        // the queue is being built. With several regions enabled, the last one
                        // handled in index order decides the layout left behind; for example, {0,
                        // 1} ends at the main-only variant.
                        operationQueue.Enqueue(new DriverOperation(DriverOperationType.ChangeCurrentRegion, null, new[] { 0 }));
                        Console.WriteLine(" NandLayout Type: {0} ", NandLayout.GetType().Name);
                        // The case is chosen by the layout's runtime type name, so the page and
                        // spare geometry family is kept and only the variant changes. Region 0
                        // takes the variant that includes the spare bytes.
                        switch (NandLayout.GetType().Name)
                        {
                            case "Layout2K64B":
                                NandLayout = AlgoSpiNandPhy.Layout2K64B.Main2048Spare64;
                                break;
                            case "Layout2K128B":
                                NandLayout = AlgoSpiNandPhy.Layout2K128B.Main2048Spare128;
                                break;
                            case "Layout4K128B":
                                NandLayout = AlgoSpiNandPhy.Layout4K128B.Main4096Spare128;
                                break;
                            case "Layout4K256B":
                                NandLayout = AlgoSpiNandPhy.Layout4K256B.Main4096Spare256;
                                break;
                            default:
                                // Any layout type outside the four known families stops queue
                                // construction with FeatureNotSupported.
                                throw new ViperException(ErrorCodes.FeatureNotSupported,
                                    "Unknown or new type of NandLayout");
                        }
                    }
                    if (enabledRegions.Contains(1)) // Transmit included memory regions only          
                    {
                        operationQueue.Enqueue(new DriverOperation(DriverOperationType.ChangeCurrentRegion, null, new[] { 1 }));
                        Console.WriteLine(" NandLayout Type: {0} ", NandLayout.GetType().Name);
                        // Region 1 is main only, so the same family switches to its NoSpare
                        // variant.
                        switch (NandLayout.GetType().Name)
                        {
                            case "Layout2K64B":
                                NandLayout = AlgoSpiNandPhy.Layout2K64B.Main2048NoSpare;
                                break;
                            case "Layout2K128B":
                                NandLayout = AlgoSpiNandPhy.Layout2K128B.Main2048NoSpare;
                                break;
                            case "Layout4K128B":
                                NandLayout = AlgoSpiNandPhy.Layout4K128B.Main4096NoSpare;
                                break;
                            case "Layout4K256B":
                                NandLayout = AlgoSpiNandPhy.Layout4K256B.Main4096NoSpare;
                                break;
                            default:
                                throw new ViperException(ErrorCodes.FeatureNotSupported,
                                    "Unknown or new type of NandLayout");
                        }
                    }
                    if (enabledRegions.Contains(2)) // Transmit included memory regions only          
                    {
                        operationQueue.Enqueue(new DriverOperation(DriverOperationType.ChangeCurrentRegion, null, new[] { 2 }));
                        Console.WriteLine(" NandLayout Type: {0} ", NandLayout.GetType().Name);
                        // Region 2 mirrors region 0 for the second die and takes the
                        // spare-carrying variant.
                        switch (NandLayout.GetType().Name)
                        {
                            case "Layout2K64B":
                                NandLayout = AlgoSpiNandPhy.Layout2K64B.Main2048Spare64;
                                break;
                            case "Layout2K128B":
                                NandLayout = AlgoSpiNandPhy.Layout2K128B.Main2048Spare128;
                                break;
                            case "Layout4K128B":
                                NandLayout = AlgoSpiNandPhy.Layout4K128B.Main4096Spare128;
                                break;
                            case "Layout4K256B":
                                NandLayout = AlgoSpiNandPhy.Layout4K256B.Main4096Spare256;
                                break;
                            default:
                                throw new ViperException(ErrorCodes.FeatureNotSupported,
                                    "Unknown or new type of NandLayout");
                        }
                    }
                    if (enabledRegions.Contains(3)) // Transmit included memory regions only          
                    {
                        operationQueue.Enqueue(new DriverOperation(DriverOperationType.ChangeCurrentRegion, null, new[] { 3 }));
                        Console.WriteLine(" NandLayout Type: {0} ", NandLayout.GetType().Name);
                        // Region 3 mirrors region 1 and takes the NoSpare variant.
                        switch (NandLayout.GetType().Name)
                        {
                            case "Layout2K64B":
                                NandLayout = AlgoSpiNandPhy.Layout2K64B.Main2048NoSpare;
                                break;
                            case "Layout2K128B":
                                NandLayout = AlgoSpiNandPhy.Layout2K128B.Main2048NoSpare;
                                break;
                            case "Layout4K128B":
                                NandLayout = AlgoSpiNandPhy.Layout4K128B.Main4096NoSpare;
                                break;
                            case "Layout4K256B":
                                NandLayout = AlgoSpiNandPhy.Layout4K256B.Main4096NoSpare;
                                break;
                            default:
                                throw new ViperException(ErrorCodes.FeatureNotSupported,
                                    "Unknown or new type of NandLayout");
                        }
                    }
                    // The OTP operations hand NandLayout to the chip as their sector map too, so the
                    // OTP regions switch it in the same way: 4 and 5 carry the spare bytes like 0
                    // and 2, and 6 and 7 are main only like 1 and 3.
                    foreach (int otpRegion in new[] { 4, 5, 6, 7 }.Where(enabledRegions.Contains))
                    {
                        operationQueue.Enqueue(new DriverOperation(DriverOperationType.ChangeCurrentRegion, null, new[] { otpRegion }));
                        Console.WriteLine(" NandLayout Type: {0} ", NandLayout.GetType().Name);
                        // otpRegion < 6 selects the spare variant for regions 4 and 5; regions 6
                        // and 7 get NoSpare. Under Layout2K128B, region 5 gives Main2048Spare128
                        // and region 7 gives Main2048NoSpare.
                        NandLayout = NandLayout.GetType().Name switch
                        {
                            "Layout2K64B" => otpRegion < 6 ? AlgoSpiNandPhy.Layout2K64B.Main2048Spare64 : AlgoSpiNandPhy.Layout2K64B.Main2048NoSpare,
                            "Layout2K128B" => otpRegion < 6 ? AlgoSpiNandPhy.Layout2K128B.Main2048Spare128 : AlgoSpiNandPhy.Layout2K128B.Main2048NoSpare,
                            "Layout4K128B" => otpRegion < 6 ? AlgoSpiNandPhy.Layout4K128B.Main4096Spare128 : AlgoSpiNandPhy.Layout4K128B.Main4096NoSpare,
                            "Layout4K256B" => otpRegion < 6 ? AlgoSpiNandPhy.Layout4K256B.Main4096Spare256 : AlgoSpiNandPhy.Layout4K256B.Main4096NoSpare,
                            _ => throw new ViperException(ErrorCodes.FeatureNotSupported, "Unknown or new type of NandLayout")
                        };
                    }
                }
                else
                {
                    // The same exception type as the unknown-layout case, with a message naming
                    // the missing region selection.
                    throw new ViperException(ErrorCodes.FeatureNotSupported,
                        "ConstructOperationQueue has been called without a region enabled.");
                }

            }

            // Shared tail of both flows, and the only step when the flow type matches neither
            // branch.
            operationQueue.Enqueue(new DriverOperation(DriverOperationType.Sequence, PostRegionOperations[1])); // Read Registers

            return operationQueue;
        }


        /// <summary>
        /// validate job before job start.
        /// </summary>
        /// <param name="errors"></param>
        /// <returns></returns>
        public override bool Validate(ref Collection<DriverValidationError> errors)
        {
            // The return value comes from this call alone. The later spare-size check only appends
            // to errors and does not change isValid.
            bool isValid = ValidateOperations(ref errors, PreRegionOperations, PreRegionOperationsSet2,
                                              PostRegionOperations, PostRegionOperationsSet2);

            // Sets OtpDataFlags from the selected OTP regions (4 to 7) for AlgoW25M_CheckOtpLock.
            CheckForOtpData(MemoryRanges);

            // Adds error 162 when a selected flash region's spare setting disagrees with the
            // current NandLayout variant, as worked out in
            // ErrorCheckImageSelectionAndMemoryRegion.
            if (ErrorCheckImageSelectionAndMemoryRegion(MemoryRanges))
            {
                errors.Add(new DriverValidationError(162,
                    $"Chip and Image Selection does NOT correspond to selected Region Variant based on spare sizes"));
            }

            return isValid;
        }



        /// <summary>
        /// To find enabled region Otp region and set corresponding OTP flag.
        /// </summary>
        /// <param name="currentRange">Region selected by user.</param>
        public void CheckForOtpData(IList<MemoryRange> currentRange)
        {
            // Reset first so flags from an earlier selection never survive. A null range throws on
            // the foreach, and duplicate entries are harmless because the bits are ORed.
            OtpDataFlags = 0x00;
            foreach (var element in currentRange) // Transmit included memory regions only
            {
                if (element.MemoryRegionIndex == 4)
                {
                    // Region 4 is bit 0 and region 6 bit 1, both die 1; region 5 is bit 2 and
                    // region 7 bit 3, both die 2. Selecting 4 and 7 gives 0x01 | 0x08 = 0x09.
                    OtpDataFlags |= 1 << 0;
                }

                if (element.MemoryRegionIndex == 6)
                {
                    OtpDataFlags |= 1 << 1;
                }

                if (element.MemoryRegionIndex == 5)
                {
                    OtpDataFlags |= 1 << 2;
                }

                if (element.MemoryRegionIndex == 7)
                {
                    OtpDataFlags |= 1 << 3;
                }

            }
            // Logged as two hex digits, so the example above prints "0x09".
            SpiNandFpgaDesign.Logger.Info(" Otp Region Flag = 0x{0:X2}", OtpDataFlags);
        }

        /// <summary>
        /// error conditions with memory region
        /// </summary>
        /// <param name="currentRange">Regions selected by user.</param>
        /// <returns>true when a selected region does not match the current layout's spare size.</returns>
        public bool ErrorCheckImageSelectionAndMemoryRegion(IList<MemoryRange> currentRange)
        {
            string layoutName = NandLayout.ToString();
            // "NoSpare" is tested first because it also contains "Spare". A main-only layout marks
            // the full regions 0 and 2 invalid, a spare layout marks 1 and 3, and text with
            // neither word marks none. With a layout text containing Main2048Spare64, selecting
            // region 1 returns true.
            int[] InvalidRegions = layoutName.Contains("NoSpare") ? new int[]{0,2} :
                                 layoutName.Contains("Spare") ? new int[]{1,3} : Array.Empty<int>();
            return currentRange.Any(r => InvalidRegions.Contains(r.MemoryRegionIndex));
        }
    }
}
