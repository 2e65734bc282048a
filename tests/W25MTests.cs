/*
 * Drives the two-die W25M02GV driver through HostRun.Host on a SpiNandSocket, passing the test
 * class itself to InitDut as the hardware so every register access goes through its Register
 * wrapper. Written sees each write before the socket does. On register 0 it ORs the _sticky bits
 * into feature 0xB0 of their die. Register 4 sets the layout, register 5 values build the page
 * table, and a register 8 write closes a command record of instruction, selected die, pages and
 * layout before the _onCommand hook runs. Tests steer the chip through sticky bits, bad-block
 * lists, feature values and the hook, then check the recorded commands, driver parameters, errors
 * and operation queue. The private constructor builds parts with fewer blocks, which the tests
 * using them dispose.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using AlgoFoundation;
using AlgoPluginManager;
using DataIO.Viper.DriverBase.Driver;
using DataIO.Viper.DriverInterface.Driver;
using DataIO.Viper.Fpga;
using HostRun;
using ObroRel.W25M;
using SocketStandIn;
using ViperExceptions;
using Xunit;

namespace SpiNand.Tests
{
    /// <summary>
    /// The W25M02GV driver as HostRun.Host runs it on the socket stand-in, whose registers are
    /// watched: each instruction with its die, page table and layout. 0xB0 bits in _sticky stay
    /// set, as a chip's one-time lock bits do.
    /// </summary>
    public class W25MTests : IDisposable, IHardware
    {
        /// <summary>
        /// Instruction values as written to register 8, used to pick program, read and erase
        /// commands out of _commands.
        /// </summary>
        private const uint Program = 0x1032, Read = 0x6B13, Erase = 0xD8;
        /// <summary>
        /// OTP jobs touch pages 2 through 11, ten pages.
        /// </summary>
        private static readonly uint[] OtpPages = Enumerable.Range(2, 10).Select(p => (uint)p).ToArray();

        private readonly AlgoW25M _driver;
        private readonly SpiNandSocket _socket;
        /// <summary>
        /// One entry per register 8 write, in the order written.
        /// </summary>
        private readonly List<(uint Instr, int Die, uint[] Pages, uint Layout)> _commands = new();
        /// <summary>
        /// Register 5 values since the last command; each command copies them and the list is then
        /// cleared.
        /// </summary>
        private readonly List<uint> _table = new();
        private readonly Dictionary<string, string> _settings = new();
        /// <summary>
        /// Per-die bits ORed into that die's 0xB0 on every register 0 write, so a driver that
        /// clears them sees them return.
        /// </summary>
        private readonly byte[] _sticky = new byte[2];
        /// <summary>
        /// Last value written to register 4, stored with every later command.
        /// </summary>
        private uint _layout;
        /// <summary>
        /// Runs after each command is recorded; tests set it to inject faults or bad blocks.
        /// </summary>
        private Action<uint> _onCommand = _ => { };

        public W25MTests() : this(1024) { }

        private W25MTests(long blockCount)
        {
            PluginManager.UnloadPlugin();
            // BlockCount is the number of blocks on each die, as the erase test shows by expecting
            // blocks 0 to BlockCount - 1 on both dies.
            _driver = new AlgoW25M { BlockCount = blockCount };
            // The socket must exist before InitDut, because each Register wrapper takes its socket
            // register when it is built.
            _socket = Host.CreateSocket(_driver, null, "", "", "");
            _driver.InitDut(this, _socket, _socket, _socket);   // the API keeps these registers
        }

        public void Dispose() => PluginManager.UnloadPlugin();

        // Host.Start, then Host.RunJob with an image of that many slices.
        private byte[] Run(string job, int region, int slices = 1)
        {
            if (region is 1 or 3) _settings.TryAdd("NandLayout", "Main2048NoSpare");   // as Validate asks for these
            Start(job, region);
            // The image fills the requested number of region slices with 0x5A.
            var image = Enumerable.Repeat((byte)0x5A, slices * (int)Region(region).SliceSize).ToArray();
            return Host.RunJob(_driver, _socket, job, region, image, slices);
        }

        /// <summary>
        /// Uses the Skip Bad Blocks plug-in and the current _settings, which Run may already have
        /// extended.
        /// </summary>
        private void Start(string job, int region) => Host.Start(_driver, _socket, job, region, "Skip Bad Blocks", _settings);
        private MemoryRegionV4 Region(int index) => (MemoryRegionV4)_driver.MemoryRegions[index];
        /// <summary>
        /// Pages of every command with that instruction on that die, in command order.
        /// </summary>
        private IEnumerable<uint> Pages(uint instr, int die) => _commands.Where(c => c.Instr == instr && c.Die == die).SelectMany(c => c.Pages);

        [Fact]
        public void InitJoinsTheDriverAsTheHostSeesIt()
        {
            Start("program", 0);
            Assert.Equal("Winbond W25 support", _driver.Name);
            Assert.Equal(new[] { "W25M02GVSFIT" }, _driver.PartNames);
            // The driver ID holds 0x10109 from bit 40 up and a 1 at bit 20.
            Assert.Equal(0x10109UL << 40 | 1UL << 20, _driver.DriverId);
            Assert.Equal("L65801_V100_WIN_W25M02GVSFIT_SO16.algpkg", _driver.GetAlgorithmPackageFileName());
            Assert.Equal(new[] { "Flash Die 1 - Full Memory - Spare 64 (ECC Disabled)", "Flash Die 1 - Main Only (ECC Enabled)",
                "Flash Die 2 - Full Memory - Spare 64 (ECC Disabled)", "Flash Die 2 - Main Only (ECC Enabled)",
                "OTP Die 1 - Full Memory - Spare 64", "OTP Die 2 - Full Memory - Spare 64", "OTP Die 1 - Main Only", "OTP Die 2 - Main Only" },
                _driver.MemoryRegions.Select(r => ((MemoryRegionV4)r).Name));
            Assert.Equal(new[] { "ID Check", "Unique ID", "W25M Clear Register on Both Dies", "Bad Block Mapping", "Check OTP Protection",
                "W25M ECC Disable on Both Dies" }, _driver.PreRegionOperations.Select(o => o.Name));
            Assert.Equal(new[] { "Check Bad Block Marker", "Registers" }, _driver.PostRegionOperations.Select(o => o.Name));
        }

        [Theory]
        [InlineData("Main2048NoSpare", 0, true)]
        [InlineData("Main2048NoSpare", 1, false)]
        [InlineData("Main2048Spare64", 3, true)]
        public void ValidateRefusesARegionOfTheOtherSpareLayout(string layout, int region, bool refused)
        {
            // Start may itself throw for a refused region, so its exception is ignored and
            // Validate is called again to collect the errors.
            _settings["NandLayout"] = layout;
            Record.Exception(() => Start("verify", region));
            var errors = new Collection<DriverValidationError>();
            _driver.Validate(ref errors);
            // A refused region gives one error, code 162; an accepted one gives none.
            Assert.Equal(refused ? new[] { 162 } : new int[0], errors.Select(e => e.Code));
        }

        [Theory]
        [InlineData(4, 0x01)]
        [InlineData(6, 0x02)]
        [InlineData(5, 0x04)]
        [InlineData(7, 0x08)]
        public void ValidateFlagsTheOtpRegionOfTheJob(int region, byte flag)
        {
            // Start fixes OtpDataFlags from the region: regions 4, 6, 5 and 7 set bits 0, 1, 2 and
            // 3.
            Start("program", region);
            Assert.Equal(flag, _driver.OtpDataFlags);
        }

        [Fact]
        public void AWrongIdFailsTheJob()
        {
            // The socket reports EF AB 22 where the driver expects EF AB 21, so the ID check
            // throws before any read.
            _socket.ChipId = new byte[] { 0xEF, 0xAB, 0x22 };
            Assert.StartsWith("Device ID Error -  Expected: EF AB 21", Assert.Throws<ViperException>(() => Run("read", 0)).Message);
        }

        [Fact]
        public void UniqueIdIsReportedOnceByCollectDeviceInfo()
        {
            // Bytes 0 to 31 make it plain which part of the ID CollectDeviceInfo reports.
            _socket.UniqueId = Enumerable.Range(0, 32).Select(i => (byte)i).ToArray();
            Start("read", 0);
            Host.RunJob(_driver, _socket, "read", 0, null, 1);
            Assert.Equal(_socket.UniqueId, _driver.Parameters.UniqueId);

            // Only the first eight ID bytes appear in the JSON, and a second call reports zeros in
            // their place.
            var json = "{\"Version\":1,\"Parameters\":{\"DutId\":\"00\",\"ManufacturerId\":\"EF\",\"DeviceId\":\"AB 21\",\"UniqueId\":\"{0}\"},\"MemoryInformation\":{}}";
            Assert.Equal(json.Replace("{0}", "00 01 02 03 04 05 06 07"), _driver.CollectDeviceInfo());
            Assert.Equal(json.Replace("{0}", "00 00 00 00 00 00 00 00"), _driver.CollectDeviceInfo());
        }

        [Theory]
        [InlineData(0, 0x01, 0, "Failed to Verify ECC and BUF at address 0xB0 Die 1!!! ")]
        [InlineData(1, 0x10, 0, "Failed to verify disabling ECC at address 0xB0 (bit 4)- Expected: 0x00 - Actual: 10 !!! ")]
        [InlineData(1, 0x80, 5, " OTP Region Die 2 is already protected - Feature Setting 0xB0: 0x80 ")]
        [InlineData(0, 0x80, 5, "Failed to Verify OTP-L value at address 0xB0 Die 1- Expected: 0x00 - Actual: 80 !!! ")]
        [InlineData(0, 0x20, 1, "Status Register Die 1 is Locked, but expected to be unlocked")]
        public void ProgramJobRefusesALockedOrStuckBit(int die, byte bits, int region, string error)
        {
            // Re-applied on every register 0 write, so the bits stay set whatever the driver
            // writes.
            _sticky[die] = bits;
            Assert.Equal(error, Record.Exception(() => Run("program", region))?.Message);
        }

        [Theory]
        [InlineData("program", null)]
        [InlineData("verify", "Failed to Verify Status Register 1 Die 2 - Expected: 0x00 - Actual: 7C !!! ")]
        [InlineData("read", null)]
        public void OnlyProgramJobsClearStatusRegister1(string job, string error)
        {
            // Only die 2 holds 0x7C. The clearing and checking cover both dies, so the verify
            // error names die 2 even though region 1 is on die 1.
            _socket.Features[1][0xA0] = 0x7C;
            _settings["JobBceProcessEnum"] = "None";   // no erase, which clears it too
            Assert.Equal(error, Record.Exception(() => Run(job, 1))?.Message);
            // Program leaves 0; verify and read leave 0x7C.
            Assert.Equal(job == "program" ? 0 : 0x7C, _socket.Features[1][0xA0]);
        }

        [Theory]
        [InlineData(0x81, null)]
        [InlineData(0x80, "Invalid value in Status Register Die 2 - SRP1 and SRP0 must both be 1 to lock Status Register 1 Die 2 - Value:0x80 ")]
        public void ProgramJobWritesAndVerifiesTheLocks(byte status, string error)
        {
            (_settings["OtpLockDie1"], _settings["Sr1LockDie2"], _settings["StatusRegisterDie2"]) = ("Protected", "Locked", $"0x{status:X2}");
            // The job is on region 1, yet the settings for both dies are applied.
            Assert.Equal(error, Record.Exception(() => Run("program", 1))?.Message);
            if (error != null) return;
            // 0x80 in 0xB0 is the OTP-L bit, now set on die 1.
            Assert.Equal(0x80, _socket.Features[0][0xB0] & 0x80);
            Assert.Equal(0x81, _socket.Features[1][0xA0]);
            Assert.Equal(0x20, _socket.Features[1][0xB0] & 0x60); // SR1-L set, OTP-E clear again
        }

        [Theory]
        [InlineData(0, "AlgoW25M_CheckBadBlockMarker", 2, ErrorCodes.SpiDriverFailed)]
        [InlineData(4, "OtpWriteOperationDie1", 1, ErrorCodes.Timeout)]
        [InlineData(0, "AlgoW25M_Erase", 1, ErrorCodes.SpiWriteFailed)]
        [InlineData(1, "AlgoW25M_Registers", 2, ErrorCodes.SET_FEATURE_FAILED)]
        public void AFailedDieSelectStopsTheStep(int region, string step, int die, ErrorCodes code)
        {
            // Fails one die select. When instruction 0xC2 is recorded, the upper byte of register
            // 24 equals die - 1 and the named step is on the call stack, register 15 is written
            // 0x10. The stack check confines the fault to that step.
            _onCommand = i =>
            {
                if (i == 0xC2 && _socket.GetRegister(24).Read() >> 24 == die - 1 && new StackTrace().ToString().Contains(step))
                    _socket.GetRegister(15).Write(0x10);
            };
            var e = Assert.Throws<ViperException>(() => Run("program", region));
            // The error code depends on the step, for example Timeout in the die 1 OTP write.
            Assert.Equal(code, e.Code);
            Assert.StartsWith($"Failed to Select Die {die}", e.Message);
        }

        [Theory]
        [InlineData(1024)]
        [InlineData(1000)] // a last batch of 232 blocks: none past the die
        public void EraseJobErasesEachDieButItsBadBlocks(uint blocks)
        {
            // A separate part with the given block count, disposed at the end of the test.
            using var part = new W25MTests(blocks);
            var socket = part._socket;
            socket.BadBlocks[0].Add(5);
            // Marking die 2's last block bad checks that blocks - 1 is the highest block handled
            // on that die.
            socket.BadBlocks[1].AddRange(new uint[] { 7, blocks - 1 });
            // Both dies start with 0x7C in status register 1, so the erase job can be seen to
            // clear it.
            socket.Features[0][0xA0] = socket.Features[1][0xA0] = 0x7C;
            part.Run("erase", 0);
            // Die 1's bad blocks go to BadBlockList and die 2's to BadBlockList2.
            Assert.Equal(new uint[] { 5 }, part._driver.Parameters.BadBlockList);
            Assert.Equal(new uint[] { 7, blocks - 1 }, part._driver.Parameters.BadBlockList2);
            for (var die = 0; die < 2; die++)
            {
                var good = Enumerable.Range(0, (int)blocks).Select(b => (uint)b).Except(socket.BadBlocks[die]);
                // Each good block is erased once, at its first page block * 64, in ascending
                // order.
                Assert.Equal(good.Select(b => b * 64), part.Pages(Erase, die));
                Assert.Equal(0, socket.Features[die][0xA0]);
            }
        }

        [Fact]
        public void TheNoMappingPlugInLeavesTheMarkersUnread()
        {
            _socket.BadBlocks[0].Add(5);
            // With No Bad Block Mapping no markers are read, so the erase also reaches bad block 5
            // at page 320.
            Host.Start(_driver, _socket, "erase", 0, "No Bad Block Mapping", _settings);
            Host.RunJob(_driver, _socket, "erase", 0, null, 0);
            Assert.Equal(AlgoSpiNand.BaseAlgo.BadBlockMethodTypes.None, _driver.BbMappingSelection);
            Assert.Empty(_driver.Parameters.BadBlockList);
            Assert.Contains(5u * 64, Pages(Erase, 0));
        }

        [Theory]
        [InlineData(0, "BB Marker reads before and after are inconsistent in length !!! ")]
        [InlineData(1, "Die 2: BB Marker reads before and after are inconsistent in length !!! ")]
        public void ABlockGoneBadDuringTheJobFailsTheReCheck(int die, string error)
        {
            // The hook marks block 9 bad at the first erase, so the marker list after the job is
            // longer than the one read before it.
            _onCommand = i => { if (i == Erase && !_socket.BadBlocks[die].Contains(9)) _socket.BadBlocks[die].Add(9); };
            Assert.Equal(error, Assert.Throws<ViperException>(() => Run("erase", 0)).Message);
        }

        /// <summary>On a 4-block part with blocks 1 and 2 bad on die 1 and block 3 bad on die 2.</summary>
        [Theory]
        [InlineData(0, 2, 0, new uint[] { 0, 192 }, null)]
        [InlineData(2, 3, 1, new uint[] { 0, 64, 128 }, null)]
        [InlineData(4, 1, 0, null, null)]
        [InlineData(5, 1, 1, null, null)]
        [InlineData(0, 3, 0, null, "{0} Verify: Mapped Block is out of range at Image block 2")]
        [InlineData(2, 4, 1, null, "{0} Verify: Mapped Block is out of range at Image block 3")]
        public void ProgramJobWritesAndVerifiesThroughTheDiesMap(int region, int slices, int die, uint[] pages, string error)
        {
            // With 64 pages a block on die 1, image block 0 goes to block 0 and image block 1
            // skips bad blocks 1 and 2 to block 3, page 192. A third slice has no block left,
            // giving the out-of-range error. Die 2 fills blocks 0 to 2 before failing at image
            // block 3.
            using var small = new W25MTests(4);
            small._socket.BadBlocks[0].AddRange(new uint[] { 1, 2 });
            small._socket.BadBlocks[1].Add(3);
            var e = Record.Exception(() => small.Run("program", region, slices));
            Assert.Equal(error == null ? null : string.Format(error, small.Region(region).Name), e?.Message);
            if (error != null) return;
            // OTP regions 4 and 5 expect all ten OTP pages even for one slice.
            Assert.Equal(pages ?? OtpPages, small.Pages(Program, die));
            // The verify step's read commands cover the same pages as the program commands.
            Assert.Equal(pages ?? OtpPages, small.Pages(Read, die));
        }

        [Theory]
        [InlineData("blankcheck", 1, 2, 0, new uint[] { 0, 128 })]
        [InlineData("blankcheck", 2, 2, 1, new uint[] { 0, 64 })]
        [InlineData("blankcheck", 6, 1, 0, null)]
        [InlineData("blankcheck", 5, 1, 1, null)]
        [InlineData("read", 0, 2, 0, new uint[] { 0, 64 })]      // a raw read: no map
        [InlineData("read", 3, 2, 1, new uint[] { 0, 64 })]
        [InlineData("read", 4, 1, 0, null)]
        [InlineData("read", 7, 1, 1, null)]
        public void BlankCheckAndReadJobsReadTheRegionsDie(string job, int region, int slices, int die, uint[] pages)
        {
            _socket.BadBlocks[0].Add(1);
            _socket.BadBlocks[1].Add(2);
            var read = Run(job, region, slices);
            // Blank check skips bad blocks (die 1 block 1, die 2 block 2), while a read takes
            // blocks 0 and 1 raw even when one is bad.
            Assert.Equal(pages ?? OtpPages, Pages(Read, die));
            // Only read returns data, one region slice size per slice.
            Assert.Equal(job == "read" ? slices * Region(region).SliceSize : 0, read.Length);
            if (job == "read")   // the layout of the region, whatever was selected
                Assert.All(_commands.Where(c => c.Instr == Read), c => Assert.Equal(region is 0 or 4 ? 0x6060Bu : 0x00Bu, c.Layout));
        }

        [Theory]
        [InlineData("verify", 0, "{0} Verify")]
        [InlineData("verify", 3, "{0} Verify")]
        [InlineData("verify", 4, "OTP Verify")]
        [InlineData("verify", 7, "OTP Verify")]
        [InlineData("blankcheck", 1, "{0} Blank Check")]
        [InlineData("blankcheck", 2, "{0} Blank Check")]
        [InlineData("blankcheck", 6, "{0} Blank Check")]
        [InlineData("blankcheck", 5, "{0} Blank Check")]
        public void ACompareErrorFailsTheCheckingJob(string job, int region, string error)
        {
            // Every read command is followed by a compare error in register 15.
            _onCommand = i => { if (i == Read) _socket.GetRegister(15).Write(0x80000000); };
            var e = Assert.Throws<ViperException>(() => Run(job, region));
            // Flash regions and OTP blank check put the region name in the message; OTP verify
            // says only OTP Verify.
            Assert.StartsWith(string.Format(error, Region(region).Name) + " ERROR at Page", e.Message);
        }

        [Theory]
        [InlineData("program", 0, "Ecc|Bad Block Mapping|Check OTP Protection|Erase all good Blocks|ProgramCurrentImage 0|VerifyCurrentImage 0|Check Bad Block Marker|Registers")]
        [InlineData("verify", 6, "Bad Block Mapping|Check OTP Protection|VerifyCurrentImage 6|Check Bad Block Marker|Registers")]
        [InlineData("read", 2, "Ecc|ChangeCurrentRegion 2|Registers")]
        public void TheQueueHoldsTheStepsOfTheJob(string job, int region, string steps)
        {
            Start(job, region);
            // Read builds the auxiliary flow; program and verify build the primary flow.
            var flow = job == "read" ? ExecutionFlowType.AuxiliaryFlow : ExecutionFlowType.PrimaryFlow;
            var queue = _driver.ConstructOperationQueue(flow, new[] { region });
            // Each entry shows its operation's name, or its type and first region when it has no
            // operation. The three leading steps are in every job, and "Ecc" stands for the
            // two-die ECC step.
            Assert.Equal("ID Check|Unique ID|W25M Clear Register on Both Dies|" + steps.Replace("Ecc", "W25M ECC Disable on Both Dies"),
                string.Join("|", queue.Select(e => e.Operation?.Name ?? $"{e.Type} {e.Regions[0]}")));
        }

        [Fact]
        public void TheAuxiliaryQueueNeedsARegion()
        {
            // Init without Start, then an empty region list, which the auxiliary flow refuses.
            _driver.Init();
            var e = Assert.Throws<ViperException>(() => _driver.ConstructOperationQueue(ExecutionFlowType.AuxiliaryFlow, new int[0]));
            Assert.Equal("ConstructOperationQueue has been called without a region enabled.", e.Message);
        }

        /// <summary>
        /// Explicit IHardware member, so the driver's registers are the watching wrappers once
        /// InitDut gets this class.
        /// </summary>
        IRegister IHardware.GetRegister(int index) => new Register(this, index);

        /// <summary>
        /// Runs before the socket sees the write, so _onCommand acts before the command reaches the
        /// socket.
        /// </summary>
        private void Written(int index, uint value)
        {
            // On register 0, each die's sticky bits are ORed into 0xB0, taking 0 when that die has
            // no 0xB0 entry yet.
            if (index == 0)
                for (var die = 0; die < 2; die++)
                    if (_sticky[die] != 0) _socket.Features[die][0xB0] = (byte)(_socket.Features[die].GetValueOrDefault(0xB0u) | _sticky[die]);
            if (index == 4) _layout = value;
            if (index == 5) _table.Add(value);
            if (index != 8) return;
            // A register 8 write ends a command. It takes the selected die, a copy of the page
            // table and the last layout, and the table then starts empty for the next command.
            _commands.Add((value, _socket.SelectedDie, _table.ToArray(), _layout));
            _table.Clear();
            _onCommand(value);
        }

        private class Register(W25MTests owner, int index) : IRegister
        {
            /// <summary>
            /// The socket register for this index, taken once when the wrapper is built.
            /// </summary>
            private readonly IRegister _register = owner._socket.GetRegister(index);

            public uint Read() => _register.Read();
            public void WriteBitMask(uint value, int startBit, int bitCount) => _register.WriteBitMask(value, startBit, bitCount);
            /// <summary>
            /// Written runs first, then the socket's register gets the value.
            /// </summary>
            public void Write(uint value) { owner.Written(index, value); _register.Write(value); }
        }
    }
}
