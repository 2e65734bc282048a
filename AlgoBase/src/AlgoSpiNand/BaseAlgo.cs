/*
 * Holds the settings of a SPI NAND programming algorithm and the helpers that work on them. The
 * constructor fills every setting with defaults and derives DriverId from the device and version
 * numbers. Init then turns the comma-separated adapter and part-name strings into lists.
 * ValidateOperations and HandDownStringCommand take four operation lists and visit them in the
 * same order: pre, pre set 2, post, post set 2. GetAlgorithmPackageFileName and
 * GetMaxDmaTransferSize derive a package file name and a DMA size from the same settings.
 */
namespace AlgoSpiNand
{
    using AlgoBase;
    using AlgoBase.StdOperations;
    using AlgoFoundation;
    using AlgoSpiNandPhy;
    using DataIO.Viper.DriverInterface.Driver;
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.ComponentModel;
    using System.Linq;
    using System.Xml.Serialization;

    /// <summary>
    /// Properties marked XmlIgnore are skipped by XmlSerializer. After loading, AdapterIds and
    /// PartNames stay unset until Init rebuilds them from their string forms, and the operation
    /// lists are whatever the constructor or later code put there.
    /// </summary>
    [Serializable]
    public class BaseAlgo : SpiNandFpgaDesign, IDriverV3, IDriverV2, IDriver, IDutFpga
    {
        /// <summary>
        /// These backing fields may hold null, but the Name and Keywords getters turn null into an
        /// empty string, so readers never see null.
        /// </summary>
        private string _name;
        private string _keywords;
        /// <summary>
        /// Numbering starts at 1, so default(BadBlockMethodTypes), which is 0, names no member.
        /// This is why the constructor sets BbMappingSelection to None explicitly.
        /// </summary>
        public enum BadBlockMethodTypes
        {
            [Description("No Bad Block Block Mapping")]
            None = 0x01,
            [Description("Skip Bad Block")]
            SkipBadBlocks = 0x02,
            [Description("Skip Bad Block - Multiple Partitions")]
            SkipBadBlocksMp = 0x03
        }
        
        
        [Configurable("Name ", ConfigurationAccess.ReadWrite, "A name for this support - standard or project specific")]
        public string Name
        {
            get { return _name ?? string.Empty; }
            set { _name = value; }
        }

        [Configurable("Key words for this support ", ConfigurationAccess.ReadWrite, "Add all keyword tags here for easier searching")]
        public string Keywords
        {
            get { return _keywords ?? string.Empty; }
            set { _keywords = value; }
        }

        [Configurable("Device Foot Notes", ConfigurationAccess.ReadWrite, "Support Information")]
        public string FootNotes { get; set; }

        [Configurable("AlneZo DID ", ConfigurationAccess.ReadWrite, "Unique AlneZo device ID")]
        public uint DeviceId { get; set; }

        /// <summary>
        /// Computed once in the constructor by CalculateDriverId. Changing DeviceId, Version,
        /// AlgoTypeVersion or AlgoFlavor afterwards leaves this value as it was until it is
        /// assigned again.
        /// </summary>
        [Configurable("Unique ID for this Algo", ConfigurationAccess.ReadOnly, "ID based on DeviceID and Algo Version ")]
        public ulong DriverId { get; set; }

        [Configurable("Adapter ID:", ConfigurationAccess.XmlOnly, "Initial Adapter ID - Set to zero will enforce the customer to pick an adapter")]
        public uint AdapterId { get; set; }

        [Configurable("Adapter List String:", ConfigurationAccess.ReadWrite, "Create a comma separated string with all the available adapters")]
        public string AdapterListString { get; set; }

        /// <summary>
        /// The constructor does not set this, so it stays null until Init parses AdapterListString;
        /// PartNames below follows the same rule with PartNamesString.
        /// </summary>
        [XmlIgnore]
        public List<uint> AdapterIds { get; set; }

        [Configurable(ConfigurationAccess.XmlOnly)]
        public uint AlgoTypeVersion { get; set; }

        [Configurable("Version - Minor Algo Version", ConfigurationAccess.XmlOnly, "This is the middle version number")]
        public uint Version { get; set; }

        [Configurable("Algo Version - Flavor Version", ConfigurationAccess.Hidden, "Use this version for custom configuration of an existing generic support")]
        public uint AlgoFlavor { get; set; }

        [Configurable("Algorithm Release Status", ConfigurationAccess.ReadOnly, "Algorithm Release status")]
        public DriverReleaseStatus ReleaseStatus { get; set; }

        [Configurable("Algorithm Release Status", ConfigurationAccess.XmlOnly, "Algorithm Release Status")]
        public DriverFamilyFlag FamilyFlag { get; set; }

        [Configurable("Device Manufacturer:", ConfigurationAccess.ReadWrite, "Semiconductor Vendor",
            ConfigurationPresentation.DeviceManufacturerName)]
        public DeviceManufacturer Manufacturer { get; set; }

        [Configurable(ConfigurationAccess.ReadWrite)]
        public string DeviceMenuName { get; set; }

        [Configurable("Part Names String:", ConfigurationAccess.ReadWrite, "Create a comma separated string with all the available part names")]
        public string PartNamesString { get; set; }

        [XmlIgnore]
        public List<string> PartNames { get; set; }

        [Configurable(ConfigurationAccess.ReadWrite)]
        public string DevicePackage { get; set; }

        [Configurable(ConfigurationAccess.ReadWrite)]
        public string MemorySize { get; set; }

        [Configurable(ConfigurationAccess.XmlOnly)]
        public string DriverFeature { get; set; }

        [Configurable("Device Chip ID - Byte Array ", ConfigurationAccess.ReadWrite, "Defined by Algo in HEX", ConfigurationPresentation.HexBE)]
        public byte[] ChipId { get; set; }

        [XmlIgnore]
        public Boolean IsInitialized { get; set; }



        /// <summary>
        /// One block is (PageSize + SpareSize) * PageCount bytes; with the constructor defaults
        /// that is (1024 + 16) * 64 = 66560, the value GetMaxDmaTransferSize works from.
        /// </summary>
        [Configurable("Number of Blocks", ConfigurationAccess.ReadWrite, "Number of Blocks that can be programmed.")]
        public long BlockCount { get; set; }

        [Configurable("Number of Pages", ConfigurationAccess.ReadWrite, "Number of Pages within a Block.")]
        public long PageCount { get; set; }

        [Configurable("Page Size", ConfigurationAccess.ReadWrite, "Size of a Page in Bytes.")]
        public long PageSize { get; set; }

        [Configurable("Spare Size", ConfigurationAccess.ReadWrite, "Size of the Spare Area in Bytes.")]
        public long SpareSize { get; set; }
        

        [Configurable("Selected Interface Mode", ConfigurationAccess.ReadWrite, "Current selected Interface Mode")]
        public SpiInterfaceMode InterfaceModeSelection { get; set; }
        

        [Configurable(ConfigurationAccess.XmlReadWrite)]
        public ClockFrequency ClockSpeed { get; set; }

        [Configurable(ConfigurationAccess.XmlReadWrite)]
        public VoltageLevel IoVoltage { get; set; }
        

        [Configurable(ConfigurationAccess.XmlReadWrite)]
        public bool HasResetPin { get; set; }

        [Configurable(ConfigurationAccess.XmlReadWrite)]
        public bool EnableQuadMode { get; set; }

        [XmlIgnore]
        public IDriverVersioning AlgoVersioning { get; set; }


        [XmlIgnore]
        public IDriverPerformance AlgoPerformance { get; set; }

        [XmlIgnore]
        public IRun PowerUp { get; set; }

        /// <summary>
        /// These lists start empty from the constructor; ValidateOperations and
        /// HandDownStringCommand take four such lists as arguments and visit them in the order pre,
        /// pre set 2, post, post set 2.
        /// </summary>
        [XmlIgnore]
        public IList<IRun> PreRegionOperations { get; set; }

        [XmlIgnore]
        public IList<IRun> PreRegionOperationsSet2 { get; set; }
        
        [XmlIgnore]
        public IRun EraseOperation { get; set; }

        [XmlIgnore]
        public IList<IMemoryRegion> MemoryRegions { get; set; }

        [XmlIgnore]
        public IList<MemoryRange> MemoryRanges { get; set; }

        [XmlIgnore]
        public IList<IRun> PostRegionOperations { get; set; }

        [XmlIgnore]
        public IList<IRun> PostRegionOperationsSet2 { get; set; }

        [XmlIgnore]
        public IRun PowerDown { get; set; }


        [ProcessAttributes("Allow Bit Errors - Bits per page:", "Amount of bit errors per page", typeof(ErrorBits))]
        public ErrorBits AllowedBitErrorsPerPage { get; set; }

        [ProcessAttributes("Skip blank page during program - Enable:", "A blank page will not be programmed.", typeof(bool))]
        public bool SkipProgrammingBlankPage { get; set; }

        [ProcessAttributes("Bad Block Marker Offset:", "Offset in Bytes for the Bad Block Marker within the first page.", typeof(uint))]
        public uint BadBlockMarkerOffset { get; set; }

        /// <summary>
        /// Typed as Enum so it can hold a value of any layout enum, such as
        /// JobImageLayout2K128B3Selections; the constructor leaves it null.
        /// </summary>
        [ProcessAttributes("Chip and Image Layout Selection", "Selection for Spare Area handling between Image and Chip", typeof(Enum))]
        public Enum NandLayout { get; set; }

        /// <summary>
        /// This and the two job properties below are typed Enum; the constructor stores
        /// JobBceProcess.None, JobSecureProcess.None and JobProgVerifyProcess.ProgrammingVerify in
        /// them.
        /// </summary>
        [ProcessAttributes("Erase Selection:", "It will enable or disable the Erase operation", typeof(JobBceProcess))]
        public Enum JobBceProcessEnum { get; set; }

        public Enum JobSecureProcessEnum { get; set; }

        [ProcessAttributes("Job Process Selection:", "It will define the job type", typeof(JobProgVerifyProcess))]
        public Enum JobProcessEnum { get; set; }



        [DynamicMemoryRegion("MainMemory")]
        public FlashOperation FlashAll { get; set; }
        
        [DynamicMemoryRegion("MainMemory")]
        public FlashOperation FlashAllMoreSpare { get; set; }

        
        [DynamicMemoryRegion("MainMemory")]
        public FlashOperation FlashMainOnly { get; set; }

        

        [Configurable("Select Bad Block Mapping Method: ", ConfigurationAccess.ProcessReadWrite)]
        public BadBlockMethodTypes BbMappingSelection { get; set; }
        
        [Configurable("OTP File Flags", ConfigurationAccess.ProcessReadWrite)]
        public Byte OtpDataFlags { get; set; }




        /// <summary>
        /// DriverId is the only derived value here, so DeviceId, Version, AlgoTypeVersion and
        /// AlgoFlavor must all be assigned before the CalculateDriverId call.
        /// </summary>
        public BaseAlgo()
        {
            FamilyFlag = DriverFamilyFlag.SpiMode;
            ReleaseStatus = DriverReleaseStatus.Released;


            // The lists start empty rather than null, so code that reads their Count, such as the
            // two list-walking helpers when given these lists, does not meet a null.
            PreRegionOperations = new List<IRun>();
            PreRegionOperationsSet2 = new List<IRun>();
            PostRegionOperations = new List<IRun>();
            PostRegionOperationsSet2 = new List<IRun>();
            MemoryRegions = new List<IMemoryRegion>();

            Name = "Standard SPI NAND support";
            Keywords = "SPI NAND";
            AlgoFlavor = 0;
            AlgoTypeVersion = 0;
            Version = 1;
            DeviceId = 99999;
            MemorySize = "64-kbit";
            Manufacturer = new DeviceManufacturer("AlneZo", "DIO", 0x0070) { };
            Keywords = "Dummy Algo - Algo Version 1";
            DeviceMenuName = "Basic SPI NAND";
            PartNamesString = "Basic Spi NAND";
            DevicePackage = "BGA24";
            AdapterListString = "110122";
            
            InterfaceModeSelection = SpiInterfaceMode.Spi_1_1_1;

            BlockCount = 1024;
            PageCount = 64;
            PageSize = 1024;
            SpareSize = (16);

            ChipId = new byte[1];
            // With DeviceId 99999, Version 1 and the other two at 0 this gives 99999 * 2^40 + 2^32
            // = 109,950,067,560,939,520.
            DriverId = CalculateDriverId(DeviceId, Version, AlgoTypeVersion, AlgoFlavor);
            DriverFeature = "Basic 6/27/25 V1.0.0.0 ";
            ClockSpeed = ClockFrequency.Mhz50;
            IoVoltage = VoltageLevel.V33;
            
            PinResourceFilter = new[] { "EX1&SKIP", "EX9", "EX10", "EX11", "EX12", "EX18&SKIP"};
            
            JobProcessEnum = JobProgVerifyProcess.ProgrammingVerify;
            JobBceProcessEnum = JobBceProcess.None;
            JobSecureProcessEnum = JobSecureProcess.None;

            AlgoVersioning = new AlgoVersioning("spi_NAND_V01");
            AlgoPerformance = new AlgoPerformance();

            BbMappingSelection = BadBlockMethodTypes.None;


            SkipProgrammingBlankPage = false;
            AllowedBitErrorsPerPage = ErrorBits.NoErrorBit;
        }



        /// <summary>
        /// Must run after AdapterListString and PartNamesString are final, because it replaces
        /// AdapterIds and PartNames with lists parsed from them; the default strings each yield a
        /// one-element list.
        /// </summary>
        public virtual void Init()
        {
            AdapterIds = CreateAdapterListFromAdapterString(AdapterListString);
            PartNames = CreatePartNamesListFromPartNamesString(PartNamesString);

            var parameters = new SpiParameters(this)
            {
                PageCount = this.PageCount,
                PageSize = this.PageSize,

                ClockSpeed = this.ClockSpeed,
                IoVoltage = this.IoVoltage

            };

        }



        public virtual bool Validate(ref Collection<DriverValidationError> errors)
        {
            return false;
        }

        public virtual bool Test(ref Collection<DriverValidationError> errors)
        {
            return false;
        }

        public virtual Byte[] GetData(Byte[] dat)
        {
            throw new NotImplementedException();
        }
        
        public virtual Byte[] PutData(Byte[] dat)
        {
            throw new NotImplementedException();
        }
            
        public virtual string Get(string msg)
        {
            throw new NotImplementedException();
        }

        

        /// <summary>
        /// Logs the command with DutId and answers "unknown command", the same string
        /// HandDownStringCommand returns when no operation accepts a command.
        /// </summary>
        public virtual string Put(string cmd)
        {
            Logger.Info("Dut {0}: BasicSdDriver --> Put(string cmd) is called with: '{1}'", DutId, cmd);

            return "unknown command";
        }


        public virtual string CollectDeviceInfo()
        {
            throw new NotImplementedException();
        }
        


        /// <summary>
        /// Builds L&lt;DeviceId&gt;_V&lt;type&gt;&lt;version&gt;&lt;flavor&gt;_&lt;manufacturer
        /// identifier&gt;_&lt;menu name&gt;_&lt;package&gt;.algpkg. The three version numbers are
        /// joined with no separator, so the defaults give V010, and values of two or more digits
        /// run together.
        /// </summary>
        public string GetAlgorithmPackageFileName()
        {
            var filename = string.Format("L{0}_V{1:d}{2:d}{3:d}_{4}_{5}_{6}.algpkg",
                DeviceId,
                AlgoTypeVersion,
                Version,
                AlgoFlavor,
                Manufacturer.ManufacturerIdentifier,
                DeviceMenuName,
                DevicePackage
                );


            // Only hyphens, spaces and slashes become underscores, so the default menu name turns
            // into Basic_SPI_NAND; all other characters pass through unchanged.
            filename = filename.Replace("-", "_");
            filename = filename.Replace(" ", "_");
            filename = filename.Replace("/", "_");

            return filename;
        }


        /// <summary>
        /// Splits on commas and keeps only entries that are exactly six characters, all digits,
        /// which are parsed as decimal; every other entry is dropped without notice. Nothing is
        /// trimmed, so "110122, 110123" keeps just 110122 because the second entry starts with a
        /// space. Null or empty input gives an empty list, and duplicates are kept in order.
        /// </summary>
        public List<uint> CreateAdapterListFromAdapterString(string adapterListString)
        {
            var adapterSplit = new string[0];
            
            if (!string.IsNullOrEmpty(adapterListString))
            {
                adapterSplit = adapterListString.Split(',');
            }

            var idList = new List<uint>();
            var size = adapterSplit.Length;

            for (var i = 0; i < size; i++)
            {
                if (adapterSplit[i].Length == 6 && adapterSplit[i].All(char.IsDigit))
                {
                    var adapterId = Convert.ToUInt32(adapterSplit[i], 10);
                    idList.Add(adapterId);
                }
            }
            return idList;
        }



        /// <summary>
        /// Splits on commas with no trimming or filtering, so "A, B,,C" gives "A", " B", "" and
        /// "C". Null or empty input gives an empty list rather than one empty name.
        /// </summary>
        public List<string> CreatePartNamesListFromPartNamesString(string partNamesString)
        {
            var partNamesSplit = new string[0];

            if (!string.IsNullOrEmpty(partNamesString))
            {
                partNamesSplit = partNamesString.Split(',');
            }

            var partNameList = new List<string>();
            var size = partNamesSplit.Length;

            for (var i = 0; i < size; i++)
            {
                partNameList.Add(partNamesSplit[i]);
            }
            return partNameList;
        }


        /// <summary>
        /// Calls Validate on every operation in all four lists and returns true if at least one
        /// call returned true. There is no early exit, so each operation gets to add its entries to
        /// errors. All four lists must be non-null; four empty lists give false.
        /// </summary>
        public bool ValidateOperations(ref Collection<DriverValidationError> errors, 
                                       IList<IRun> pre, 
                                       IList<IRun> preSet2,
                                       IList<IRun> post,
                                       IList<IRun> postSet2)
        {

            var retval = false;
            
            var size = pre.Count;
            for (var i = 0; i < size; i++)
            {
                var test = pre[i].Validate(errors);
                if (test)
                {
                    retval = true;
                }
            }

            size = preSet2.Count;
            for (var i = 0; i < size; i++)
            {
                var test = preSet2[i].Validate(errors);
                if (test)
                {
                    retval = true;
                }
            }

            size = post.Count;
            for (var i = 0; i < size; i++)
            {
                var test = post[i].Validate(errors);
                if (test)
                {
                    retval = true;
                }
            }

            size = postSet2.Count;
            for (var i = 0; i < size; i++)
            {
                var test = postSet2[i].Validate(errors);
                if (test)
                {
                    retval = true;
                }
            }

            return retval;
        }



        /// <summary>
        /// Offers cmd to each operation's Put in list order and folds the answers. "fail" wins and
        /// stops all further calls, "ok" turns the initial "unknown command" into "ok", and any
        /// other answer, null included, is ignored. For example, answers null, "ok", "fail" give
        /// "fail", and no operation after the third is asked.
        /// </summary>
        public string HandDownStringCommand(string cmd, 
                                            IList<IRun> pre, 
                                            IList<IRun> preSet2, 
                                            IList<IRun> post, 
                                            IList<IRun> postSet2)
        {
            var retval = "unknown command";


            var size = pre.Count();
            // The guard is tested before every call, so once retval is "fail" the loops over all
            // later lists run zero times.
            for (var i = 0; (i < size) && retval != "fail"; i++)
            {
                var res = pre[i].Put(cmd);

                switch (res)
                {
                    case "ok":
                    {
                        if (retval == "unknown command")
                        {
                            retval = "ok";
                        }
                        break;
                    }
                    case "fail":
                    {
                        retval = "fail";
                        break;
                    }
                }
            }

            size = preSet2.Count();
            for (var i = 0; (i < size) && retval != "fail"; i++)
            {
                var res = preSet2[i].Put(cmd);

                switch (res)
                {
                    case "ok":
                    {
                        if (retval == "unknown command")
                        {
                            retval = "ok";
                        }
                        break;
                    }
                    case "fail":
                    {
                        retval = "fail";
                        break;
                    }
                }
            }

            size = post.Count();
            for (var i = 0; (i < size) && retval != "fail"; i++)
            {
                var res = post[i].Put(cmd);

                switch (res)
                {
                    case "ok":
                    {
                        if (retval == "unknown command")
                        {
                            retval = "ok";
                        }
                        break;
                    }
                    case "fail":
                    {
                        retval = "fail";
                        break;
                    }
                }
            }

            size = postSet2.Count();
            for (var i = 0; (i < size) && retval != "fail"; i++)
            {
                var res = postSet2[i].Put(cmd);

                switch (res)
                {
                    case "ok":
                    {
                        if (retval == "unknown command")
                        {
                            retval = "ok";
                        }
                        break;
                    }
                    case "fail":
                    {
                        retval = "fail";
                        break;
                    }
                }
            }

            return retval;
        }



        /// <summary>
        /// Places each number at its own power-of-two weight: deviceId times 2^40, version times
        /// 2^32, algoTversion times 2^20 and algoFlavour times 2^8. The parts stay apart only while
        /// version &lt; 256, algoTversion &lt; 4096, algoFlavour &lt; 4096 and deviceId &lt; 2^24.
        /// Larger values spill into the next field or past 64 bits.
        /// </summary>
        public ulong CalculateDriverId(uint deviceId, uint version, uint algoTversion, uint algoFlavour)
        {
            var driverId = (((ulong) deviceId) * 1099511627776) +
                           (((ulong) version) * 4294967296) +
                           (((ulong) algoTversion) * 1048576) +
                           (((ulong) algoFlavour) * 256);
            return driverId;
        }


        public string GetMaxDmaTransferSize(long pageSize, long spareSize, long pageCount)
        {
            // 0x800 * 0x2000 = 2048 * 8192 = 16,777,216 bytes, the upper bound for one transfer.
            const long transferSizeLimit = 0x800 * 0x2000L;


            var blockSize = (pageSize + spareSize) * pageCount;

            // Rounds the limit down to whole blocks. With 1024-byte pages, 16 spare bytes and 64
            // pages, a block is 66,560 bytes, 252 blocks fit, and the result is "16773120". A
            // block larger than the limit gives 0 blocks and so "0". A size of zero or less skips
            // this and returns the limit itself.
            if (blockSize > 0)
            {
                var blocksPerTransfer = transferSizeLimit / blockSize;
                var maxDmaTransferSize = blocksPerTransfer * blockSize;
                return maxDmaTransferSize.ToString();
            }


            return transferSizeLimit.ToString();
         
        }


    }
}
