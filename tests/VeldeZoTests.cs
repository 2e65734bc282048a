/*
 * Runs the W35N04JW driver through HostRun's Start and RunJob on a socket chip whose block 1 of
 * die 0 is bad. The tests check the driver's identity, the rows its jobs touch, the feature values
 * it leaves behind and the errors it raises. Each test gets a fresh Chip. The constructor unloads
 * any plugin before marking the bad block, and Dispose unloads it again. Chip wraps every
 * register: reads and writes reach the socket, while it logs block-table rows and commands,
 * answers the unique ID read, can force compare errors and can pin bits of one feature address.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AlgoBase.StdOperations;
using AlgoFoundation;
using AlgoPluginManager;
using AlgoSpiNand;
using DataIO.Viper.DriverBase.Driver;
using DataIO.Viper.DriverInterface.Driver;
using DataIO.Viper.Fpga;
using HostRun;
using ObroRel;
using SocketStandIn;
using ViperExceptions;
using Xunit;

namespace SpiNand.Tests
{
    /// <summary>The W35N04JW driver as HostRun starts and runs it, on a chip with block 1 bad.</summary>
    public class VeldeZoTests : IDisposable
    {
        /// <summary>
        /// Used by Start and Run and read back by the assertions, so each test sees only the rows
        /// and commands of its own jobs.
        /// </summary>
        private readonly Chip _chip = new Chip();

        public VeldeZoTests()
        {
            // Unloads before any driver is created, so every test starts with no plugin loaded.
            PluginManager.UnloadPlugin();
            // Block 1 of die 0 is bad in every test, which is why mapped jobs put image block 1 in
            // block 2, at row 128.
            _chip.BadBlocks[0].Add(1);
        }

        public void Dispose() => PluginManager.UnloadPlugin();

        /// <summary>
        /// Feature 0xB0 of die 0 as the chip holds it, read after a job to see which bits the
        /// driver left set.
        /// </summary>
        private byte B0 => _chip.Features[0][0xB0];

        /// <summary>
        /// Each setting is passed as "Key=Value" and split at '=' into the dictionary, so a value
        /// holding a second '=' is cut there. A key given twice makes ToDictionary throw.
        /// </summary>
        private VeldeZo Start(string job, int region = 0, params string[] settings)
        {
            var driver = (VeldeZo)Host.CreateDriver("W35N04JW");
            Host.Start(driver, _chip, job, region, "Skip Bad Blocks", settings.ToDictionary(s => s.Split('=')[0], s => s.Split('=')[1]));
            return driver;
        }

        /// <summary>
        /// Starts a fresh driver, runs the job with the image split into 2 slices and returns the
        /// bytes the job read.
        /// </summary>
        private byte[] Run(string job, int region, byte[] image, params string[] settings) =>
            Host.RunJob(Start(job, region, settings), _chip, job, region, image, 2);

        [Fact]
        public void InitJoinsTheW35N04JWAsTheHostStartsIt()
        {
            var driver = Start("info");
            Assert.Equal(("Winbond support", "W35N04JWBIF"), (driver.Name, driver.DeviceMenuName));
            Assert.Equal(new[] { "W35N04JWBIF", "W35N04JWBAF", "W35N04JWBKF" }, driver.PartNames);
            Assert.Equal(new uint[] { 110122, 210122, 310122 }, driver.AdapterIds);
            // The driver ID holds 43663 from bit 40 up and 81 in bits 32 to 39.
            Assert.Equal((43663UL << 40) + (81UL << 32), driver.DriverId);
            Assert.Equal("L43663_V0810_WIN_W35N04JWBIF_TFBGA24.algpkg", driver.GetAlgorithmPackageFileName());
            // Full regions are the main size plus spare: 270336 is 262144 + 8192 and 4224 is 4096
            // + 128.
            Assert.Equal(new[] { "Flash - Full Memory 2048x270336", "Flash - Main Only 2048x262144", "OTP - Full Memory 10x4224", "OTP - Main Only 10x4096" },
                driver.MemoryRegions.Cast<MemoryRegionV4>().Select(r => $"{r.Name} {r.SliceCount}x{r.SliceSize}"));
            Assert.Equal(new[] { typeof(IdCheckOperation), typeof(VeldeZo_UniqueId), typeof(VeldeZo_ClearRegisters), typeof(CheckBadBlockMarker),
                typeof(VeldeZo_CheckOtpLock), typeof(VeldeZo_EccDisable) }, driver.PreRegionOperations.Select(o => o.GetType()));
            Assert.Equal(new[] { typeof(ReCheckBadBlockMarker), typeof(VeldeZo_Registers) }, driver.PostRegionOperations.Select(o => o.GetType()));
            Assert.IsType<EraseOperation>(driver.EraseOperation);
            // The filter is EX1&SKIP followed by EX9 through EX18.
            Assert.Equal(new[] { "EX1&SKIP" }.Concat(Enumerable.Range(9, 10).Select(n => "EX" + n)), driver.PinResourceFilter);
        }

        [Theory]
        [InlineData("program", 0, new uint[] { 0, 128, 0, 128 })] // block 1 bad: image block 1 goes to block 2, written then verified
        [InlineData("verify", 0, new uint[] { 0, 128 })]
        [InlineData("read", 0, new uint[] { 0, 64 })] // a raw read: no mapping
        [InlineData("blankcheck", 0, new uint[] { 0, 128 })]
        [InlineData("program", 2, new uint[] { 2, 3, 2, 3 })] // OTP pages 2.. through OtpBlockMap
        [InlineData("verify", 2, new uint[] { 2, 3 })]
        [InlineData("read", 2, new uint[] { 2, 3 })]
        [InlineData("blankcheck", 2, new uint[] { 2, 3 })]
        public void JobsRunOverTheMappedBlocksOrOtpPages(string job, int region, uint[] rows)
        {
            // Two slices of the region, 0x42000 bytes per flash slice or 4224 per OTP page, each
            // byte being i*7 cut to 8 bits.
            var data = Enumerable.Range(0, (region == 0 ? 0x42000 : 4224) * 2).Select(i => (byte)(i * 7)).ToArray();
            // Only read needs data already in the chip, written to DUT 0 before the run so the
            // returned bytes can be compared with it.
            if (job == "read") _chip.WriteToDuts(new[] { 0 }, data, data.Length);
            // Program and verify get the image; read and blankcheck run with a null image.
            var read = Run(job, region, job is "program" or "verify" ? data : null);
            // Only the tail is compared, so rows logged by earlier steps of the job are ignored;
            // with 64 pages a block, block 2 starts at row 128.
            Assert.Equal(rows, _chip.Rows.TakeLast(rows.Length));
            // Read returns the chip's data; every other job returns an empty array.
            Assert.Equal(job == "read" ? data : new byte[0], read);
            Assert.Equal(0x08, B0); // OTP-E left clear, ECC-E off
        }

        [Theory]
        [InlineData("program", 11, ErrorCodes.DriverRegionWriteFailure, "OTP - Full Memory Program - Address: 10 - BeginWriteData() - Mapping Table length 10 ")]
        [InlineData("verify", 1, ErrorCodes.DriverRegionVerifyFailure, "OTP - Full Memory Verify ERROR at Page: 0x0,")]
        [InlineData("blankcheck", 1, ErrorCodes.BlankCheckError, "OTP - Full Memory Blank Check ERROR at Page: 0x0,")]
        public void OtpRegionFailsPastItsTenPagesOrOnACompareError(string job, int pages, ErrorCodes code, string error)
        {
            // Verify and blank check fail through the forced compare error. Program fails instead
            // because 11 pages run past the ten-entry OTP map.
            _chip.CompareFails = job != "program";
            // JobBceProcessEnum=None leaves out the erase before the job.
            var driver = Start(job, 2, "JobBceProcessEnum=None");
            // The image is 4224 bytes for each page the case asks for.
            var e = Assert.Throws<ViperException>(() => Host.RunJob(driver, _chip, job, 2, new byte[4224 * pages], pages));
            Assert.Equal(code, e.Code);
            Assert.StartsWith(error, e.Message);
        }

        [Fact]
        public void EraseJobErasesEveryGoodBlock()
        {
            // Row 0 comes from the unique ID read; after it come 2047 erase rows, b*64 for every
            // block b except bad block 1.
            Run("erase", 0, null);
            Assert.Equal(Enumerable.Range(0, 2048).Where(b => b != 1).Select(b => (uint)b * 64), _chip.Rows.Skip(1)); // row 0 of the unique ID read first
        }

        [Theory]
        [InlineData("program", 0x00)] // RegisterProgAndVerify: A0h zeroed (no erase, which zeroes it too)
        [InlineData("registers", 0x7C)] // RegisterVerifyOnly: A0h kept
        public void PreRegionOperationsReadTheUniqueIdAndClearTheRegisters(string job, byte a0)
        {
            // Status register 1 (A0h) starts at 0x7C, so the test can see whether the job clears
            // it.
            _chip.Features[0][0xA0] = 0x7C;
            var driver = Start(job, 0, "JobBceProcessEnum=None");
            // One byte in one slice is enough, since only the pre-region steps are checked.
            Host.RunJob(driver, _chip, job, 0, new byte[1], 1);
            // Chip answers the unique ID read with A5A5A5A5h words, so all 32 ID bytes are A5h.
            Assert.Equal(Enumerable.Repeat((byte)0xA5, 32), driver.Parameters.UniqueId);
            Assert.Equal(a0, _chip.Features[0][0xA0]);
            Assert.Equal(0x08, B0); // OTP-E cleared after the UID read, 0x18 written, then ECC-E cleared
        }

        [Theory]
        [InlineData(0xB0, 0x40, 0x00, 0, ErrorCodes.DriverRegionVerifyFailure, "Failed to Enter OTP Mode - OTP-E bit not set !!! ")]
        [InlineData(0xA0, 0x00, 0x08, 0, ErrorCodes.DriverRegionVerifyFailure, "Failed to verify Status Register - Expected: 0x00 - Actual: 0x08 !!! ")]
        [InlineData(0xB0, 0x00, 0x10, 0, ErrorCodes.DriverRegionVerifyFailure, "Failed to verify disabling ECC at address 0xB0 (bit 4)- Expected: 0x00 - Actual: 10 !!! ")]
        [InlineData(0xB0, 0x00, 0x80, 1, ErrorCodes.RegionalProtected, " OTP Region is already protected - Feature Setting 0xB0: 0x80 ")]
        [InlineData(0xB0, 0x00, 0x80, 8, default(ErrorCodes), null)] // OTP-L set, but no flag of the three OTP regions: the job runs
        public void PreRegionOperationsRefuseAChipThatDoesNotKeepTheValue(uint feature, byte clear, byte set, byte otpFlags, ErrorCodes code, string error)
        {
            (_chip.Fault, _chip.Clear, _chip.Set) = (feature, clear, set);
            // The feature also starts at the Set value, so the driver sees the pinned bits on its
            // first read and not only after a write.
            _chip.Features[0][feature] = set;
            // Record.Exception lets the last case, which expects no error, share this test with
            // the failing ones.
            var e = Record.Exception(() => Run("program", 0, new byte[1], "OtpDataFlags=" + otpFlags, "JobBceProcessEnum=None"));
            if (error == null) Assert.Null(e);
            else Assert.Equal((code, error), (Assert.IsType<ViperException>(e).Code, e.Message));
        }

        [Theory]
        [InlineData("program", "Locked", 0x81, 0x00, 0x00, null)]
        [InlineData("program", "Unlocked", 0x00, 0x20, 0x00, "Status Register is Locked, but expected to be unlocked")]
        [InlineData("registers", "Locked", 0x81, 0x20, 0x80, "Failed to Verify Status Register 1 - Expected: 0x81 - Actual: 0x80 !!! ")]
        [InlineData("program", "Locked", 0x80, 0x00, 0x00, "Invalid value in Status Register - SRP1 and SRP0 must both be 1 to lock Status Register 1 - Value:0x80 ")]
        public void RegistersLockOrCompareStatusRegister1(string job, string sr1Lock, byte value, byte lockedBits, byte a0, string error)
        {
            (_chip.Fault, _chip.Set) = (0xB0, lockedBits);
            (_chip.Features[0][0xB0], _chip.Features[0][0xA0]) = (lockedBits, a0);
            // B0 is pinned to lockedBits, so 0x20 shows a program job a chip already locked while
            // the settings ask for it unlocked.
            var e = Record.Exception(() => Run(job, 0, new byte[1], "Sr1Lock=" + sr1Lock, "StatusRegister=" + value, "JobBceProcessEnum=None"));
            // e is null when the job passes, so the passing cases compare null with null.
            Assert.Equal(error, e?.Message);
            if (error != null) return;
            Assert.Equal((value, 0x28), (_chip.Features[0][0xA0], B0)); // SR1-L set, BUF kept, OTP-E clear
            Assert.Equal(new uint[] { 0x1F, 0x10, 0x0F, 0x1F }, _chip.Commands.TakeLast(4)); // set SR1-L, Program Execute, read back, clear OTP-E
        }

        /// <summary>
        /// The socket stand-in with a chip that answers the unique ID read with A5h bytes, keeps
        /// (value &amp; ~Clear) | Set on a Set Feature at Fault, reports a compare error when CompareFails,
        /// and notes the block table (register 5) and the commands sent.
        /// </summary>
        private class Chip : SpiNandSocket, IHardware
        {
            /// <summary>
            /// Built with the ID bytes EF DF 23 that the driver's ID check reads.
            /// </summary>
            public Chip() : base(0, new byte[] { 0xEF, 0xDF, 0x23 }) { }

            /// <summary>
            /// On each 0x1F command whose register 2 holds this address, the stored feature loses
            /// the Clear bits and gains the Set bits.
            /// </summary>
            public uint Fault { get; set; }
            public byte Clear { get; set; }
            public byte Set { get; set; }
            public bool CompareFails { get; set; }
            /// <summary>
            /// Every value written to register 5, in order.
            /// </summary>
            public List<uint> Rows { get; } = new List<uint>();
            /// <summary>
            /// The low byte of register 8 at each write to register 0.
            /// </summary>
            public List<uint> Commands { get; } = new List<uint>();

            /// <summary>
            /// Casting to SpiNandSocket reaches the base GetRegister, which the new one hides, so
            /// the wrapper never wraps itself.
            /// </summary>
            private IRegister Base(int index) => ((SpiNandSocket)this).GetRegister(index);

            /// <summary>
            /// Hides the base method. Callers through Chip, or through IHardware (which Chip
            /// re-implements), get the wrapper; callers through a SpiNandSocket reference get the
            /// plain register.
            /// </summary>
            public new IRegister GetRegister(int index) => new Register(this, index);

            private class Register : IRegister
            {
                private readonly Chip _chip;
                private readonly int _index;

                public Register(Chip chip, int index) { _chip = chip; _index = index; }

                /// <summary>
                /// The current instruction, taken from the low byte of register 8.
                /// </summary>
                private uint Command => _chip.Base(8).Read() & 0xFF;

                /// <summary>
                /// Register 25 reads A5A5A5A5h while the command is 0x13. Register 15 reads
                /// 0x80000000 when CompareFails is set and bit 6 of register 7 is set. Every other
                /// read goes to the socket.
                /// </summary>
                public uint Read() =>
                    _index == 25 && Command == 0x13 ? 0xA5A5A5A5 :
                    _index == 15 && _chip.CompareFails && (_chip.Base(7).Read() & 0x40) != 0 ? 0x80000000 :
                    _chip.Base(_index).Read();

                public void WriteBitMask(uint value, int startBit, int bitCount) => _chip.Base(_index).WriteBitMask(value, startBit, bitCount);

                public void Write(uint value)
                {
                    if (_index == 5) _chip.Rows.Add(value);
                    // Each write to register 0 logs the instruction that register 8 holds at that
                    // moment.
                    if (_index == 0) _chip.Commands.Add(Command);
                    _chip.Base(_index).Write(value);
                    // Done after the socket write, so the pinned value replaces whatever the
                    // socket stored. For example, Fault 0xB0, Clear 0 and Set 0x10 turn a written
                    // 0x08 into 0x18.
                    if (_index == 0 && Command == 0x1F && _chip.Base(2).Read() == _chip.Fault)
                        _chip.Features[0][_chip.Fault] = (byte)((_chip.Features[0][_chip.Fault] & ~_chip.Clear) | _chip.Set);
                }
            }
        }
    }
}
