/*
 * Checks BaseAlgo's helpers on a fresh instance per test: the driver ID packing, the package file
 * name, the parsing of the adapter and part-name lists, the DMA size limit, and how validation and
 * string commands are handed to the pre- and post-region steps, with Step standing in for those
 * steps.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using AlgoSpiNand;
using DataIO.Viper.DriverInterface.Driver;
using Xunit;

namespace SpiNand.Tests
{
    public class BaseAlgoTests
    {
        private readonly BaseAlgo _algo = new BaseAlgo();

        [Fact]
        public void DriverIdPacksDeviceVersionTypeAndFlavor()
        {
            // The fixed ID is compared as a whole. The second assert shows CalculateDriverId
            // shifting its four arguments to bits 40, 32, 20 and 8 and adding them.
            Assert.Equal(109950067560939520UL, _algo.DriverId);
            Assert.Equal((5UL << 40) + (2UL << 32) + (3UL << 20) + (4UL << 8), _algo.CalculateDriverId(5, 2, 3, 4));
        }

        [Fact]
        public void PackageFileNameJoinsVersionsAndReplacesSeparators()
        {
            _algo.DevicePackage = "BGA-24/8x6";
            // Both the dash and the slash in the package become underscores, and the package name
            // follows the fixed prefix.
            Assert.Equal("L99999_V010_DIO_Basic_SPI_NAND_BGA_24_8x6.algpkg", _algo.GetAlgorithmPackageFileName());
        }

        [Fact]
        public void InitBuildsAdapterAndPartNameLists()
        {
            _algo.AdapterListString = "110122,12345,110123, 110124,11012a";
            _algo.PartNamesString = "A,,B";
            _algo.Init();
            // Of the five adapter entries only 110122 and 110123 survive: 12345, the one with a
            // leading space and the one with a letter are dropped. The part names keep the empty
            // entry between the two commas.
            Assert.Equal(new List<uint> { 110122, 110123 }, _algo.AdapterIds);
            Assert.Equal(new List<string> { "A", "", "B" }, _algo.PartNames);
            // A null adapter string gives an empty list rather than an exception.
            Assert.Empty(_algo.CreateAdapterListFromAdapterString(null));
        }

        /// <summary>
        /// Worked values: a block of (1024 + 16) * 64 = 66560 bytes fits 252 times under 16777216,
        /// which gives 16773120. A zero block size returns the limit itself. One page of 0x1000000
        /// bytes makes a 32 MiB block that cannot fit even once, so the result is 0.
        /// </summary>
        [Theory]
        [InlineData(1024, 16, 64, "16773120")]
        [InlineData(0, 0, 64, "16777216")]
        [InlineData(0x1000000, 0, 2, "0")]
        public void MaxDmaTransferSizeIsWholeBlocksUnderTheLimit(long pageSize, long spareSize, long pageCount, string expected)
        {
            Assert.Equal(expected, _algo.GetMaxDmaTransferSize(pageSize, spareSize, pageCount));
        }

        [Fact]
        public void ValidateOperationsVisitsEveryStepAndReportsAnyTrue()
        {
            var errors = new Collection<DriverValidationError>();
            var pre = new List<IRun> { new Step("ok", false), new Step("ok", true) };
            var post = new List<IRun> { new Step("ok", false) };
            Assert.True(_algo.ValidateOperations(ref errors, pre, new List<IRun>(), post, new List<IRun>()));
            // Each Step adds one error per Validate call. Three errors show that all three steps
            // were validated, even though the second one had already answered true.
            Assert.Equal(3, errors.Count);
            // The collection is not cleared between calls. When no step is invalid, the result is
            // false.
            Assert.False(_algo.ValidateOperations(ref errors, post, post, post, post));
        }

        [Fact]
        public void HandDownStringCommandStopsAtTheFirstFail()
        {
            var none = new List<IRun>();
            var later = new Step("ok", false);
            // When the only step answers null, the result is the fallback "unknown command".
            Assert.Equal("unknown command", _algo.HandDownStringCommand("x", new List<IRun> { new Step(null, false) }, none, none, none));
            // A later answer replaces an earlier answer that is not a fail, so the post step's
            // "ok" wins over "other".
            Assert.Equal("ok", _algo.HandDownStringCommand("x", new List<IRun> { new Step("other", false) }, none, new List<IRun> { later }, none));
            // A "fail" answer ends the walk. The later step is not asked, so its count stays at
            // the one call from the line before.
            Assert.Equal("fail", _algo.HandDownStringCommand("x", new List<IRun> { new Step("ok", false), new Step("fail", false) }, none, new List<IRun> { later }, none));
            Assert.Equal(1, later.Calls);
        }

        /// <summary>A pre- or post-region step that answers Put and Validate as told.</summary>
        private class Step : IRun
        {
            private readonly string _answer;
            private readonly bool _invalid;

            public Step(string answer, bool invalid) { _answer = answer; _invalid = invalid; }

            public int Calls { get; private set; }
            public string Name => "Step";
            public bool Optional => false;
            public bool Enabled { get; set; }
            public bool ModifiesDevice => false;
            public bool RunSerial => false;
            /// <summary>
            /// Every call adds exactly one error, and the error counts above rely on that.
            /// </summary>
            public bool Validate(Collection<DriverValidationError> errors) { errors.Add(new DriverValidationError(1, Name)); return _invalid; }
            public bool Test(Collection<DriverValidationError> errors) => false;
            public string Get(string msg) => null;
            /// <summary>
            /// Calls counts Put, so the tests can tell whether the walk reached this step.
            /// </summary>
            public string Put(string cmd) { Calls++; return _answer; }
            public void Run() { }
            public byte[] GetData(byte[] data) => null;
            public byte[] PutData(byte[] data) => null;
        }
    }
}
