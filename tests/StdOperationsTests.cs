using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using AlgoBase;
using AlgoBase.StdOperations;
using AlgoFoundation;
using AlgoPluginManager;
using AlgoSpiNand;
using AlgoSpiNand.StdOperations;
using AlgoSpiNandPhy;
using DataIO.Viper.DriverInterface.Driver;
using DataIO.Viper.Fpga;
using SocketStandIn;
using ViperExceptions;
using Xunit;

namespace SpiNand.Tests
{
    /// <summary>
    /// The standard operations on a socket with a 256-block chip of 4 pages of 16 bytes, bound
    /// through SpiNandFpgaDesign.InitDut as a host binds a driver.
    /// </summary>
    public class StdOperationsTests : IDisposable
    {
        /// <summary>
        /// A block is Pages pages of 16 bytes, so 64 bytes. The rows sent to register 5 are the
        /// block number times Pages, so block 5 gives row 20.
        /// </summary>
        private const int Blocks = 256, Pages = 4;
        private static readonly byte[] Id = { 0xEF, 0xBA, 0x23 };

        private readonly SpiNandSocket _socket = new SpiNandSocket(0, Id);
        private readonly Registers _registers;
        private readonly Algo _algo = new Algo();
        private readonly SpiParameters _parms;
        private readonly FlashOperation _region;

        public StdOperationsTests()
        {
            _registers = new Registers(_socket);
            // The recorder is passed as the register source and the socket fills the other roles,
            // so only register traffic is noted.
            _algo.InitDut(_registers, _socket, _socket, _socket);
            // With the identity mapping, image block n goes to block n unless a test changes that
            // entry.
            _parms = new SpiParameters(_algo)
            {
                BlockCount = Blocks, PageCount = Pages, PageSize = 16, ChipId = Id, IoVoltage = VoltageLevel.V18,
                ClockSpeed = ClockFrequency.Mhz50, HasResetPin = true,
                BadBlockMapping = Enumerable.Range(0, Blocks).Select(b => (uint)b).ToArray()
            };
            var read = new SQspiCommandParameters("Read", 0x0313, 0, Cmd0.OneByte1BitAddr3Bytes1Bit, Cmd1.OneByte1BitAddr2Bytes1Bit,
                DummyBytes.Dummy1ByteWidth1Bit, DataTransferWidth.OneBit, 0x08000300, 0xC00F);
            var write = new SQspiCommandParameters("Write", 0x1002, 0, Cmd0.OneByte1BitAddr3Bytes1Bit, Cmd1.OneByte1BitAddr2Bytes1Bit,
                DummyBytes.NoDummyByte, DataTransferWidth.OneBit, 0x080C0300, 0xC00F);
            _region = new FlashOperation("Flash", new Dictionary<string, string>(), _algo.Api, _parms, 0, read, write);
            // The plug-in manager is static, so it is reset here and again in Dispose.
            PluginManager.UnloadPlugin();
            HostRun.Host.InstallBbmPlugin();
        }

        public void Dispose() => PluginManager.UnloadPlugin();

        /// <summary>
        /// Operations holds write, read and verify at indexes 0, 1 and 2. The blank check is kept
        /// apart in BlankCheckOperation.
        /// </summary>
        private IConsumeDataV3 Writer => (IConsumeDataV3)_region.Operations[0];
        private IConsumeDataV3 Verifier => (IConsumeDataV3)_region.Operations[2];
        private IRepeatDataV3 BlankChecker => (IRepeatDataV3)_region.BlankCheckOperation[0];
        /// <summary>
        /// The offset is the image block number, so Block(1) is image block 1, and each slice holds
        /// one 64-byte block.
        /// </summary>
        private static Slice Block(long offset, byte fill = 0x5A) => new Slice(offset, Enumerable.Repeat(fill, Pages * 16).ToArray());

        /// <summary>
        /// Written on the socket directly, so the write bypasses the recorder and fires no OnWrite.
        /// </summary>
        private void SetStatus(uint status) => _socket.GetRegister(15).Write(status);

        /// <summary>
        /// The bad blocks go to die 0. A marker check then runs with the given plug-in scheme and
        /// fills BadBlockList and BadBlockMapping in _parms.
        /// </summary>
        private void CheckedBadBlocks(string scheme, params uint[] bad)
        {
            _socket.BadBlocks[0].AddRange(bad);
            new CheckBadBlockMarker(_algo.Api, _parms) { SerializedBadBlockSettings = scheme }.Run();
        }

        [Theory]
        [InlineData(new byte[] { 0xEF, 0xBA, 0x23 }, null)]
        [InlineData(new byte[] { 0xEF, 0xBA, 0x24 }, "Device ID Error -  Expected: EF BA 23")]
        public void IdCheckComparesTheIdAndSetsTheQuadBit(byte[] chipId, string error)
        {
            _socket.ChipId = chipId;
            _socket.Features[0][0xB0] = 0x18;
            _parms.EnableQuadMode = true;
            var check = new IdCheckOperation(_algo.Api, _parms);
            if (error == null)
            {
                check.Run();
                // Quad mode sets bit 0 of feature 0xB0, which turns 0x18 into 0x19.
                Assert.Equal(0x19, _socket.Features[0][0xB0]);
                return;
            }
            var e = Assert.Throws<ViperException>(check.Run);
            Assert.Equal(ErrorCodes.OperationError, e.Code);
            Assert.StartsWith(error, e.Message);
            // A wrong ID fails before the feature is touched, so the feature stays 0x18.
            Assert.Equal(0x18, _socket.Features[0][0xB0]);
        }

        [Theory]
        [InlineData("Skip Bad Blocks", BaseAlgo.BadBlockMethodTypes.SkipBadBlocks)]
        [InlineData("No Bad Block Mapping", BaseAlgo.BadBlockMethodTypes.None)]
        public void CheckBadBlockMarkerKeepsTheBadBlocksAndThePluginMapping(string scheme, BaseAlgo.BadBlockMethodTypes method)
        {
            // Block Blocks + 2 lies past the device and does not appear in the list.
            CheckedBadBlocks(scheme, 1, 3, Blocks + 2);
            Assert.Equal(method, _algo.BbMappingSelection);
            var bad = method == BaseAlgo.BadBlockMethodTypes.None ? new uint[0] : new uint[] { 1, 3 };
            Assert.Equal(bad, _parms.BadBlockList);
            var good = Enumerable.Range(0, Blocks).Select(b => (uint)b).Except(bad);
            // With skipping, the good blocks are packed in order and each bad block adds
            // uint.MaxValue at the end. Image block 1 maps to 2, block 2 maps to 4, and the last
            // two entries are unmapped. With no mapping, the list is empty and the mapping stays
            // the identity.
            Assert.Equal(good.Concat(bad.Select(_ => uint.MaxValue)), _parms.BadBlockMapping);
        }

        [Fact]
        public void CheckBadBlockMarkerRefusesScansThatDiffer()
        {
            var scans = 0;
            // A nonzero write to register 9 counts as the start of a scan. On the second one,
            // block 7 goes bad, so that scan returns a longer list.
            _registers.OnWrite = (index, value) => { if (index == 9 && value != 0 && ++scans == 2) _socket.BadBlocks[0].Add(7); };
            var e = Assert.Throws<ViperException>(() => CheckedBadBlocks("Skip Bad Blocks", 1));
            Assert.Equal("BB Marker reads are inconsistent in length !!! ", e.Message);
            // Three such writes are expected before the operation gives up with the length error.
            Assert.Equal(3, scans);
        }

        [Fact]
        public void CheckBadBlockMarkerFailsOnAnInvalidMarker()
        {
            // Setting bit 15 on an entry makes it an invalid marker. The message gives the block
            // number without that bit, which is 3.
            var e = Assert.Throws<ViperException>(() => CheckedBadBlocks("Skip Bad Blocks", 1, 0x8000 | 3));
            Assert.Equal(ErrorCodes.ALGO_FAIL_PRG, e.Code);
            Assert.Contains("1 Invalid Bad Block Marker detected first one at Block Number: 0x00000003", e.Message);
        }

        [Theory]
        [InlineData(false, null)]
        [InlineData(true, "BB Marker reads before and after are inconsistent in length !!! ")]
        public void ReCheckBadBlockMarkerCatchesAChangedList(bool blockWentBad, string error)
        {
            CheckedBadBlocks("Skip Bad Blocks", 1, 3);
            // Inserting block 2 makes the rescan one entry longer than the list from the first
            // check.
            if (blockWentBad) _socket.BadBlocks[0].Insert(1, 2);
            var recheck = new ReCheckBadBlockMarker(_algo.Api, _parms);
            if (error == null) recheck.Run();
            else Assert.Equal(error, Assert.Throws<ViperException>(recheck.Run).Message);
        }

        [Theory]
        [InlineData(256, 256, false)]
        [InlineData(512, 256, false)] // a batch of bad blocks only: nothing sent, not block 0
        [InlineData(300, 290, false)] // a last batch of 44 blocks: none past the device
        [InlineData(256, 256, true)]
        public void EraseSendsEveryGoodBlockAndSkipsTheBadOnes(int blockCount, int badFrom, bool batchFails)
        {
            _parms.BlockCount = blockCount;
            // The bad blocks are 1, 3 and every block from badFrom to the end.
            _parms.BadBlockList = new uint[] { 1, 3 }.Concat(Enumerable.Range(badFrom, blockCount - badFrom).Select(b => (uint)b)).ToArray();
            // Feature 0xA0 starts nonzero and must read 0 after the erase, even when a batch
            // fails.
            _socket.Features[0][0xA0] = 0x7C;
            // Writing 0xD8 to register 8 raises the device error bit for that batch.
            if (batchFails) _registers.OnWrite = (index, value) => { if (index == 8 && value == 0xD8) SetStatus(0x10); };
            var e = Record.Exception(new EraseOperation(_algo.Api, _parms).Run);
            Assert.Equal(batchFails, e is ViperException { Code: ErrorCodes.Erase });
            Assert.Equal(0, _socket.Features[0][0xA0]);
            var rows = Enumerable.Range(0, badFrom).Where(b => b != 1 && b != 3).Select(b => (uint)(b * Pages));
            // The rows sent are each good block below badFrom times Pages. In the 300/290 case,
            // the second batch covers blocks 256 to 299 but sends only 256 to 289. A batch with no
            // good block sends nothing. A failing batch still has all its rows sent before the
            // error.
            Assert.Equal(rows, _registers.Blocks);
        }

        [Fact]
        public void WriteProgramsTheMappedBlockAndChecksTheRangeCrc()
        {
            // Image block 1 maps to block 5, and register 29 holds the CRC32 the chip reports for
            // the range.
            _parms.BadBlockMapping[1] = 5;
            _socket.GetRegister(29).Write(0x1234ABCD);
            Writer.BeginRange(_region, 0);
            // A second BeginRange is refused while a range is still open.
            Assert.Equal(ErrorCodes.ALGO_FAIL_SETUP, Assert.Throws<ViperException>(() => Writer.BeginRange(_region, 0)).Code);
            Writer.BeginWrite(Block(1));
            Writer.EndWrite(Block(1));
            Assert.Equal(new uint[] { 5 * Pages }, _registers.Blocks);
            // The last command left in register 8 is 0x04, the Write Disable that ends each block
            // write.
            Assert.Equal(0x04u, _socket.GetRegister(8).Read());
            // EndRange passes when the host CRC equals register 29.
            Writer.EndRange(new[] { 0x1234ABCD });

            Writer.BeginRange(_region, 0);
            // A mismatch fails with ALGO_FAIL_WRITE and quotes the chip's value. The next
            // BeginRange succeeds, which shows the failed EndRange closed the range.
            var e = Assert.Throws<ViperException>(() => Writer.EndRange(new[] { 0x1234ABCC }));
            Assert.Equal(ErrorCodes.ALGO_FAIL_WRITE, e.Code);
            Assert.Contains("CRC32 value from chip: 0x1234ABCD", e.Message);

            // A failed Write Disable ends the range too.
            Writer.BeginRange(_region, 0);
            _registers.OnWrite = (index, value) => { if (index == 8 && value == 0x04) SetStatus(0x10); };
            Writer.BeginWrite(Block(1));
            Assert.Equal("Fail to Send Write Disable Command", Assert.Throws<ViperException>(() => Writer.EndWrite(Block(1))).Message);
            // Accepted because the failed EndWrite already closed the range.
            Writer.BeginRange(_region, 0);
        }

        [Theory]
        [InlineData(0, ErrorCodes.ALGO_FAIL_WRITE, "Flash Program: Image block 1 maps")]
        [InlineData(2, ErrorCodes.ALGO_FAIL_VERIFY, "Flash Verify: Image block 1 maps")]
        [InlineData(-1, ErrorCodes.BadBlockMapError, "Flash Verify: Image block 1 maps")]
        public void WriteVerifyAndBlankCheckRefuseABlockMappedOutOfRange(int operation, ErrorCodes code, string error)
        {
            // Index 0 is write and index 2 is verify; -1 picks the blank check.
            var consumer = operation < 0 ? BlankChecker : (IConsumeDataV3)_region.Operations[operation];
            _parms.BadBlockMapping[1] = uint.MaxValue;
            consumer.BeginRange(_region, 0);
            // Two blocks start at offset 0, so image block 1 is the second one and maps to
            // uint.MaxValue.
            var e = Assert.Throws<ViperException>(() => consumer.BeginWrite(new Slice(0, new byte[Pages * 32], 2)));
            Assert.Equal(code, e.Code);
            Assert.StartsWith(error, e.Message);
            // No row was sent, not even for image block 0, so the whole slice's mapping is checked
            // before any block goes out.
            Assert.Empty(_registers.Blocks);
            // BeginRange is accepted again, so the failure closed the range.
            consumer.BeginRange(_region, 0);
        }

        [Theory]
        [InlineData(0u, null)]
        [InlineData(0x10u, "Flash Verify State machine detected Device ERROR Bit is set - Status:00000010")]
        [InlineData(0x80000000u, "Flash Verify ERROR at Page: 0x50,")] // 16 bytes into image block 1
        public void VerifyComparesTheMappedBlockAndCountsTheBytes(uint status, string error)
        {
            // Image block 1 maps to block 2, which is row 8.
            _parms.BadBlockMapping[1] = 2;
            // Register 14 holds the failing address 0x50, which is 16 bytes past the start of
            // image block 1 at 64.
            _socket.GetRegister(14).Write(0x50);
            Verifier.BeginRange(_region, 0);
            Verifier.BeginWrite(Block(1));
            Assert.Equal(new uint[] { 2 * Pages }, _registers.Blocks);
            // The status is set after BeginWrite, and EndWrite is the call that reads it.
            SetStatus(status);
            if (error == null)
            {
                Verifier.EndWrite(Block(1));
                // A clean block counts all 64 bytes as programmed.
                Assert.Equal(Pages * 16, _parms.ProgrammedBytes);
                return;
            }
            var e = Assert.Throws<ViperException>(() => Verifier.EndWrite(Block(1)));
            Assert.Equal(ErrorCodes.ALGO_FAIL_VERIFY, e.Code);
            Assert.StartsWith(error, e.Message);
            Assert.Equal(e.Message, _parms.Failures);
            // A device error counts no bytes, while a compare error counts the 16 bytes ahead of
            // the failing address. Failures keeps the same message as the exception.
            Assert.Equal(status == 0x10 ? 0 : 16, _parms.ProgrammedBytes);
            Verifier.BeginRange(_region, 0);
        }

        [Theory]
        [InlineData(ErrorBits.NoErrorBit, true)]
        [InlineData(ErrorBits.OnePer512Bytes, false)]
        public void VerifyRangeCrcMismatchFailsUnlessBitErrorsAreAllowed(ErrorBits allowed, bool fails)
        {
            _algo.AllowedBitErrorsPerPage = allowed;
            _socket.GetRegister(29).Write(0x1111);
            Verifier.BeginRange(_region, 0);
            // Register 29 and the host CRC differ. The mismatch fails only when no bit errors are
            // allowed.
            var e = Record.Exception(() => Verifier.EndRange(new[] { 0x2222 }));
            Assert.Equal(fails, e is ViperException && e.Message.Contains("VERIFY EndRange -CRC32 ERROR"));
        }

        [Fact]
        public void ReadFillsTheSliceFromTheSocket()
        {
            var data = Enumerable.Range(0, Pages * 16).Select(i => (byte)i).ToArray();
            // The socket's stream returns what was written, in order, so the read gets the same 64
            // bytes back.
            _socket.WriteToDuts(new[] { 0 }, data, data.Length);
            var slice = new Slice(2, new byte[data.Length]);
            ((IProduceDataV3)_region.Operations[1]).Read(slice);
            Assert.Equal(data, slice.Data);
        }

        [Theory]
        [InlineData(0u, null)]
        [InlineData(0x80000000u, "Flash Blank Check ERROR at Page: 0x40,")]
        public void BlankCheckFailsOnACompareError(uint status, string error)
        {
            BlankChecker.BeginRange(_region, 0);
            BlankChecker.BeginWrite(Block(3, 0xFF));
            // Register 14 is the page reported in the error message.
            _socket.GetRegister(14).Write(0x40);
            SetStatus(status);
            var e = Record.Exception(() => BlankChecker.EndWrite(Block(3, 0xFF)));
            // A compare error fails the blank check with VerifyError, and status 0 passes.
            Assert.Equal(error != null, e is ViperException { Code: ErrorCodes.VerifyError });
            if (error != null) Assert.StartsWith(error, e.Message);
        }

        [Fact]
        public void PowerUpAndDownDrivePinsAndSuppliesInOrder()
        {
            // Earlier events are cleared, so only the power steps are compared.
            _socket.Events.Clear();
            new PowerUpOperation(_algo.Api, _parms).Run();
            new PowerDownOperation(_algo.Api, _parms).Run();
            // Power up raises EX1, EX9, EX11, EX12 and EX18, then Vcc and Vio at 1800, and EX17
            // last. Power down lowers EX17 first, removes the supplies, then lowers the rest in
            // reverse order.
            Assert.Equal(new[]
            {
                "SetPin EX1 True", "SetPin EX9 True", "SetPin EX11 True", "SetPin EX12 True", "SetPin EX18 True",
                "VccPowerUp 1800", "VioPowerUp 1800", "SetPin EX17 True",
                "SetPin EX17 False", "VccPowerDown", "VioPowerDown",
                "SetPin EX18 False", "SetPin EX12 False", "SetPin EX11 False", "SetPin EX9 False", "SetPin EX1 False"
            }, _socket.Events);
        }

        [Theory]
        [InlineData("EX1,EX18", null)]
        [InlineData("EX1,EX10,EX12", "DUT 0 Continuity FAIL, on following pins:\n    DUT 0:EX10 - D1\n    DUT 0:EX12 - D3\n")]
        public void ContinuityNamesTheOpenPinsAndSkipsTheSkippedOnes(string open, string report)
        {
            // With EX1 and EX18 open the test passes, so those pins are skipped. With EX10 and
            // EX12 open the test returns true and names each pin with its label.
            _socket.OpenPins.AddRange(open.Split(','));
            var console = Console.Out;
            // Console output is captured with \n line ends, so the report compares exactly.
            var output = new StringWriter { NewLine = "\n" };
            Console.SetOut(output);
            try
            {
                Assert.Equal(report != null, _algo.DoContinuityTest());
            }
            finally
            {
                // Restored in finally, so a failing assert does not leave the console redirected
                // for later tests.
                Console.SetOut(console);
            }
            Assert.Equal(report != null, output.ToString().Contains(report ?? "FAIL"));
            // A failure also sets the socket display to Failed.
            Assert.Equal(report != null, _socket.Events.Contains("SetDutDisplay Failed"));
        }

        [Fact]
        public void ContinuityRefusesAFilterOtherThanSkip()
        {
            // A filter entry that is not a plain skip makes the test throw ERROR_INVALID_PARAMETER
            // instead of checking pins.
            _algo.Filter("EX9", "EX10&TEST");
            Assert.Equal(ErrorCodes.ERROR_INVALID_PARAMETER, Assert.Throws<ViperException>(() => _algo.DoContinuityTest()).Code);
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void EmptySocketCheckSaysWhetherAChipIsPlaced(bool placed)
        {
            _socket.ChipPlaced = placed;
            // True means the socket is empty.
            Assert.Equal(!placed, _algo.DoEmptySocketTest());
        }

        [Theory]
        [InlineData(0x00000001u, "Time out ERROR")]
        [InlineData(0x00000010u, "State machine detected Device ERROR Bit is set - Status:00000010")]
        [InlineData(0x80000000u, "ERROR at Page: 0x1A00, Expected: 0x000000AA, Actual: 0x000000AB ")]
        public void EndVerifyDataReportsTheStatusErrors(uint status, string error)
        {
            // Registers 12, 13 and 14 give the expected value, actual value and page for the
            // compare message.
            _socket.GetRegister(12).Write(0xAA);
            _socket.GetRegister(13).Write(0xAB);
            _socket.GetRegister(14).Write(0x1A00);
            SetStatus(status);
            var response = _algo.Api.EndVerifyData(5);
            Assert.True(response.Fail);
            Assert.StartsWith(error, response.ResponseString);
            // Each status gives a failing response, and the status comes back unchanged as
            // ResponseValue.
            Assert.Equal(status, response.ResponseValue);
        }

        /// <summary>The driver as a host binds it, with its API in reach.</summary>
        private class Algo : BaseAlgo
        {
            /// <summary>
            /// Exposes the protected API, and Filter the pin filter, to the tests.
            /// </summary>
            public IAlgoApi Api => SpiNandApi;
            public void Filter(params string[] pins) => PinResourceFilter = pins;
        }

        /// <summary>The socket's registers, noting what goes to register 5 (the block table).</summary>
        private class Registers : IHardware
        {
            private readonly IHardware _socket;

            public Registers(IHardware socket) { _socket = socket; }

            public List<uint> Blocks { get; } = new List<uint>();
            public Action<int, uint> OnWrite { get; set; }

            /// <summary>
            /// A new wrapper is made per call, but what is noted lives in the owner, so it survives
            /// across GetRegister calls.
            /// </summary>
            public IRegister GetRegister(int index) => new Noted(this, index, _socket.GetRegister(index));

            private class Noted : IRegister
            {
                private readonly Registers _owner;
                private readonly int _index;
                private readonly IRegister _register;

                public Noted(Registers owner, int index, IRegister register) { _owner = owner; _index = index; _register = register; }

                public uint Read() => _register.Read();
                /// <summary>
                /// Bit-mask writes go straight through, so they are neither noted nor hooked.
                /// </summary>
                public void WriteBitMask(uint value, int startBit, int bitCount) => _register.WriteBitMask(value, startBit, bitCount);

                public void Write(uint value)
                {
                    if (_index == 5) _owner.Blocks.Add(value);
                    // The hook runs before the socket sees the value.
                    _owner.OnWrite?.Invoke(_index, value);
                    _register.Write(value);
                }
            }
        }

        private class Slice : IMultiSlice
        {
            /// <summary>
            /// NumberOfSlices defaults to 1, and Length is the whole data length whatever the
            /// count.
            /// </summary>
            public Slice(long offset, byte[] data, long count = 1) { SliceOffset = offset; Data = data; NumberOfSlices = count; }

            public long SliceOffset { get; }
            public long NumberOfSlices { get; }
            public long Length => Data.Length;
            public byte[] Data { get; }
        }
    }
}
