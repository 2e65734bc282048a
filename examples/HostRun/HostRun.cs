// The start: does the programmer host's part for one job, on the socket stand-in, and no more.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using AlgoSpiNand;
using DataIO.Viper.DriverBase.Driver;
using DataIO.Viper.DriverInterface.Driver;
using DataIO.Viper.DriverInterface.Driver.Interfaces;
using SocketStandIn;

namespace HostRun
{
    public static class Host
    {
        public const string Usage = "usage: HostRun <W35N04JW|W25M02GV|Basic> <info|program|verify|read|erase|blankcheck|registers|continuity>\n" +
            "  [--image FILE] [--region N] [--blocks N] [--id EFBA23] [--bad 3,7] [--bad2 5] [--open EX9,EX10] [--empty] [--uid HEX]\n" +
            "  [--scheme \"Skip Bad Blocks\"|\"No Bad Block Mapping\"] [--set Property=Value ...]";

        public static int Main(string[] args)
        {
            // The driver name and the job are positional, so fewer than two arguments prints usage
            // and exits with 2.
            if (args.Length < 2) { Console.WriteLine(Usage); return 2; }
            var options = new Dictionary<string, string>();
            var settings = new Dictionary<string, string>();
            // Each option takes the next argument as its value unless that argument starts with
            // "--". So "--empty --uid 0A" gives empty="" and uid="0A". A repeated key keeps its
            // last value.
            for (var i = 2; i < args.Length; i++)
            {
                var key = args[i].TrimStart('-');
                var value = i + 1 < args.Length && !args[i + 1].StartsWith("--") ? args[++i] : "";
                // The key is the text before the first '=' and the value is everything after it,
                // so "A=B=C" sets A to "B=C". With no '=', IndexOf returns -1 and both key and
                // value are the whole text.
                if (key == "set") settings[value.Split('=')[0]] = value.Substring(value.IndexOf('=') + 1);
                else options[key] = value;
            }
            string Option(string key, string fallback) => options.TryGetValue(key, out var v) ? v : fallback;

            try
            {
                var driver = CreateDriver(args[0]);
                // When no --id is given, the socket reports the driver's own chip ID.
                var socket = CreateSocket(driver, Option("id", null), Option("bad", ""), Option("bad2", ""), Option("open", ""));
                socket.ChipPlaced = !options.ContainsKey("empty");
                socket.UniqueId = Convert.FromHexString(Option("uid", ""));
                var job = args[1];
                var region = int.Parse(Option("region", "0"));
                // Start runs for every job, including info, so Init and Validate always precede
                // the printout.
                Start(driver, socket, job, region, Option("scheme", "Skip Bad Blocks"), settings);
                if (job == "info")
                {
                    PrintInfo(driver);
                }
                else
                {
                    // Only program and verify jobs load an image; the default file is image.bin.
                    var image = job is "program" or "verify" ? File.ReadAllBytes(Option("image", "image.bin")) : null;
                    var read = RunJob(driver, socket, job, region, image, int.Parse(Option("blocks", "2")));
                    // A host collects the device info after a job that ran the pre-steps, from a driver that gives it.
                    if (job != "continuity" && driver.GetType().GetMethod(nameof(BaseAlgo.CollectDeviceInfo)).DeclaringType != typeof(BaseAlgo))
                        Console.WriteLine($"Device info: {driver.CollectDeviceInfo()}");
                    // The bytes read go to --image if it is given, otherwise to read.bin.
                    if (job == "read") File.WriteAllBytes(Option("image", "read.bin"), read);
                }
                Console.WriteLine("PASS");
                return 0;
            }
            catch (Exception e)
            {
                // Parse errors, validation failures and job failures all end here with exit code
                // 1.
                Console.WriteLine($"FAIL {e.GetType().Name}: {e.Message}");
                return 1;
            }
        }

        /// <summary>
        /// An unknown name throws, and Main reports it as FAIL.
        /// </summary>
        public static BaseAlgo CreateDriver(string name) => name switch
        {
            "W35N04JW" => new ObroRel.VeldeZo(),
            "W25M02GV" => new ObroRel.W25M.AlgoW25M(),
            "Basic" => new BaseAlgo(),
            _ => throw new ArgumentException($"unknown driver '{name}'")
        };

        /// <summary>Places a chip in a socket: the driver's own ID unless one is given, its bad blocks and open pins.</summary>
        public static SpiNandSocket CreateSocket(BaseAlgo driver, string id, string badBlocks, string badBlocksDie2, string openPins)
        {
            var chipId = id == null ? driver.ChipId : Convert.FromHexString(id);
            // The W25M driver gets a two-die socket with two bad-block lists; the others get one.
            var socket = new SpiNandSocket(0, chipId, driver is ObroRel.W25M.AlgoW25M ? 2 : 1);
            socket.BadBlocks[0].AddRange(Numbers(badBlocks));
            // --bad2 is read only when the socket has a second die.
            if (socket.BadBlocks.Length > 1) socket.BadBlocks[1].AddRange(Numbers(badBlocksDie2));
            socket.OpenPins.AddRange(openPins.Split(',', StringSplitOptions.RemoveEmptyEntries));
            return socket;
        }

        /// <summary>
        /// What the host does before a job: binds the driver to the socket, Init, hands the job's
        /// choices, regions, settings and bad-block plug-in to the driver and its operations, then Validate.
        /// </summary>
        public static void Start(BaseAlgo driver, SpiNandSocket socket, string job, int region, string scheme, IDictionary<string, string> settings)
        {
            driver.InitDut(socket, socket, socket, socket);
            driver.Init();
            InstallBbmPlugin();
            driver.JobProcessEnum = job == "program" ? JobProgVerifyProcess.ProgrammingVerify : JobProgVerifyProcess.VerifyOnly;
            // Only queue-building drivers get the job's erase or blank-check choice; other drivers
            // keep the value Init left, and RunJob tests it against zero.
            if (driver is IDriverOperationQueue)
                driver.JobBceProcessEnum = job switch { "program" or "erase" => JobBceProcess.Erase, "blankcheck" => JobBceProcess.BlankCheck, _ => JobBceProcess.None };
            // Erase and registers jobs get no region.
            driver.MemoryRanges = Regions(job, region).Select(r => new MemoryRange { MemoryRegionIndex = r }).ToList();
            // This query is lazy and is re-evaluated on every pass below, with null operations
            // dropped.
            var operations = driver.PreRegionOperations.Concat(driver.PostRegionOperations).Append(driver.EraseOperation).Where(o => o != null);
            foreach (var badBlock in operations.OfType<IBadBlock>())
                badBlock.SerializedBadBlockSettings = scheme;
            foreach (var setting in settings)
                Set(operations.Cast<object>().Prepend(driver), setting.Key, setting.Value);

            var errors = new Collection<DriverValidationError>();
            driver.Validate(ref errors);
            foreach (var error in errors) Console.WriteLine($"Validate: {error}");
            // A single validation error aborts the job, with all messages joined into one
            // exception.
            if (errors.Count > 0) throw new InvalidOperationException(string.Join("; ", errors.Select(e => e.Message)));
        }

        /// <summary>Copies the bad-block plug-in where CheckBadBlockMarker loads it from, as a host does for a job.</summary>
        public static void InstallBbmPlugin()
        {
            Directory.CreateDirectory("/media/card/viper");
            // The overwrite flag lets repeated runs replace the copy from the previous run.
            File.Copy(Path.Combine(AppContext.BaseDirectory, "BbmPlugin.dll"), "/media/card/viper/FromJobBbmAlgoPlugin.dll", true);
        }

        /// <summary>
        /// Runs one job between power up and power down. A driver with its own queue builds it;
        /// otherwise the host's default order applies. Returns what a read job read.
        /// </summary>
        public static byte[] RunJob(BaseAlgo driver, SpiNandSocket socket, string job, int region, byte[] image, int blocks)
        {
            // Continuity needs no power up, and a true result from either test counts as a
            // failure.
            if (job == "continuity")
            {
                if (driver.DoEmptySocketTest()) throw new InvalidOperationException("Socket is empty");
                if (driver.DoContinuityTest()) throw new InvalidOperationException("Continuity FAIL");
                return null;
            }
            // This throws before power up, so no power down is needed.
            if (driver.PowerUp == null) throw new InvalidOperationException($"{driver.Name} builds no job operations");
            var read = new MemoryStream();
            // PowerUp runs outside the try, so PowerDown runs only after a successful power up,
            // and then always runs.
            driver.PowerUp.Run();
            try
            {
                if (driver is IDriverOperationQueue queue)
                {
                    // Read jobs ask for the auxiliary flow; every other job asks for the primary
                    // flow.
                    var flow = job == "read" ? ExecutionFlowType.AuxiliaryFlow : ExecutionFlowType.PrimaryFlow;
                    foreach (var entry in queue.ConstructOperationQueue(flow, Regions(job, region)))
                    {
                        Console.WriteLine($"HOST: {entry.Type} {entry.Operation?.Name} {string.Join(",", entry.Regions)}");
                        // Only entries that match the job are acted on, each on its first region.
                        // Other entries, such as ProgramCurrentImage in a verify job or BackupBbm,
                        // pass without action.
                        switch (entry.Type)
                        {
                            case DriverOperationType.Sequence: entry.Operation.Run(); break;
                            case DriverOperationType.EraseCurrentRegion: entry.Operation.Run(); break;
                            case DriverOperationType.ProgramCurrentImage when job == "program": Program(Region(driver, entry.Regions[0]), socket, image, true); break;
                            case DriverOperationType.VerifyCurrentImage when job is "program" or "verify": Program(Region(driver, entry.Regions[0]), socket, image, false); break;
                            // For a blank-check job, the ReadBbm entry is the point where the
                            // blank check runs.
                            case DriverOperationType.ReadBbm when job == "blankcheck": BlankCheck(Region(driver, entry.Regions[0]), socket, blocks); break;
                            case DriverOperationType.ChangeCurrentRegion when job == "read": Read(Region(driver, entry.Regions[0]), blocks, read); break;
                        }
                    }
                }
                else
                {
                    // Default order: enabled pre-region operations, erase, write, verify, read,
                    // blank check, then enabled post-region operations.
                    foreach (var operation in driver.PreRegionOperations.Where(o => o.Enabled)) operation.Run();
                    // Erase runs only for program or erase jobs and only when the erase choice is
                    // nonzero.
                    if (job is "program" or "erase" && Convert.ToInt32(driver.JobBceProcessEnum) != 0) driver.EraseOperation.Run();
                    if (job is "program" or "verify") Program(Region(driver, region), socket, image, job == "program");
                    // A program job writes in the call above and then verifies here with write
                    // false.
                    if (job == "program") Program(Region(driver, region), socket, image, false);
                    if (job == "read") Read(Region(driver, region), blocks, read);
                    if (job == "blankcheck") BlankCheck(Region(driver, region), socket, blocks);
                    foreach (var operation in driver.PostRegionOperations.Where(o => o.Enabled)) operation.Run();
                }
            }
            finally
            {
                driver.PowerDown.Run();
            }
            // Jobs other than read return an empty array.
            return read.ToArray();
        }

        private static int[] Regions(string job, int region) => job is "erase" or "registers" ? Array.Empty<int>() : new[] { region };

        private static MemoryRegionV4 Region(BaseAlgo driver, int index) => (MemoryRegionV4)driver.MemoryRegions[index];

        /// <summary>Streams the image to the socket one block a slice, through the region's program or verify operation.</summary>
        private static void Program(MemoryRegionV4 region, SpiNandSocket socket, byte[] image, bool write)
        {
            // The first consumer whose ModifiesDevice matches write is chosen, which separates the
            // programming operation from the verify operation.
            var operation = region.Operations.First(o => (o is IConsumeData || o is IConsumeDataV3) && o.ModifiesDevice == write);
            // Ceiling division: a 5000-byte image with 2048-byte slices gives (5000+2047)/2048 = 3
            // slices.
            var slices = (int)((image.Length + region.SliceSize - 1) / region.SliceSize);
            Console.WriteLine($"HOST: {region.Name} {operation.Name}: {slices} slice(s) of 0x{region.SliceSize:X} bytes");
            Consume(operation, region, socket, Enumerable.Range(0, slices).Select(i => Slice.Of(image, i, region.SliceSize, region.BlankValue)));
        }

        private static void BlankCheck(MemoryRegionV4 region, SpiNandSocket socket, int blocks)
        {
            var operation = (IRepeatDataV3)region.BlankCheckOperation.First();
            Console.WriteLine($"HOST: {region.Name} {operation.Name}: {blocks} slice(s)");
            // The pattern repeats across the slice, so RepeatData {A,B} yields A,B,A,B and so on.
            var blank = Enumerable.Range(0, (int)region.SliceSize).Select(i => operation.RepeatData[i % operation.RepeatData.Length]).ToArray();
            Consume(operation, region, socket, Enumerable.Range(0, blocks).Select(i => new Slice(i, blank)));
        }

        /// <summary>
        /// Calls BeginRange once at slice 0, then BeginWrite, the socket write and EndWrite for
        /// each slice, and finally EndRange. The V3 interface is preferred when both are present.
        /// </summary>
        private static void Consume(IOperation operation, MemoryRegionV4 region, SpiNandSocket socket, IEnumerable<Slice> slices)
        {
            var consumer = operation as IConsumeDataV3;
            var consumerV1 = operation as IConsumeData;
            if (consumer != null) consumer.BeginRange(region, 0); else consumerV1.BeginRange(region, 0);
            foreach (var slice in slices)
            {
                if (consumer != null) consumer.BeginWrite(slice); else consumerV1.BeginWrite(slice);
                // The slice bytes are pushed to this socket's own DUT between BeginWrite and
                // EndWrite, as the host's data path would do.
                socket.WriteToDuts(new[] { socket.Id }, slice.Data, (int)slice.Length);
                if (consumer != null) consumer.EndWrite(slice); else consumerV1.EndWrite(slice);
            }
            // V3 consumers receive an empty CRC array.
            if (consumer != null) consumer.EndRange(Array.Empty<int>()); else consumerV1.EndRange();
        }

        private static void Read(MemoryRegionV4 region, int blocks, Stream output)
        {
            var operation = region.Operations.First(o => o is IProduceData || o is IProduceDataV3);
            Console.WriteLine($"HOST: {region.Name} {operation.Name}: {blocks} slice(s)");
            var producer = operation as IProduceDataV3;
            var producerV1 = operation as IProduceData;
            if (producer != null) producer.BeginRange(region, 0); else producerV1.BeginRange(region, 0);
            for (var i = 0; i < blocks; i++)
            {
                // Each slice gets a fresh zeroed buffer of SliceSize bytes, so the output is
                // blocks × SliceSize bytes in slice order.
                var slice = new Slice(i, new byte[region.SliceSize]);
                if (producer != null) producer.Read(slice); else producerV1.Read(slice);
                output.Write(slice.Data);
            }
            if (producer != null) producer.EndRange(Array.Empty<int>()); else producerV1.EndRange();
        }

        private static void PrintInfo(BaseAlgo driver)
        {
            Console.WriteLine($"Name: {driver.Name}");
            Console.WriteLine($"Menu name: {driver.DeviceMenuName}");
            Console.WriteLine($"Part names: {string.Join(", ", driver.PartNames)}");
            Console.WriteLine($"Adapters: {string.Join(", ", driver.AdapterIds)}");
            Console.WriteLine($"Driver id: 0x{driver.DriverId:X}");
            Console.WriteLine($"Package file: {driver.GetAlgorithmPackageFileName()}");
            // The printed index is the number that --region takes.
            Console.WriteLine($"Regions: {string.Join(", ", driver.MemoryRegions.Cast<MemoryRegionV4>().Select((r, i) => $"{i} {r.Name}"))}");
            Console.WriteLine($"Foot notes: {driver.FootNotes}");
        }

        /// <summary>Sets a configurable property by name on every object that has it, as a job's settings do.</summary>
        private static void Set(IEnumerable<object> targets, string name, string value)
        {
            var found = false;
            foreach (var target in targets)
            {
                var property = target.GetType().GetProperty(name);
                if (property == null) continue;
                // A property typed as System.Enum has its current value read so that the value is
                // parsed into that value's concrete enum type.
                var type = property.PropertyType == typeof(Enum) ? property.GetValue(target).GetType() : property.PropertyType;
                // A "0x" prefix is parsed as hex, so "0x1F" becomes 31; other text is converted or
                // parsed as it stands.
                object number = value.StartsWith("0x") ? Convert.ToInt64(value, 16) : null;
                property.SetValue(target, type.IsEnum
                    ? (number != null ? Enum.ToObject(type, number) : Enum.Parse(type, value))
                    : Convert.ChangeType(number ?? value, type));
                found = true;
            }
            // A setting that no object accepts fails the run.
            if (!found) throw new ArgumentException($"no setting '{name}'");
        }

        /// <summary>
        /// An empty list yields no numbers; a malformed entry throws from uint.Parse.
        /// </summary>
        private static IEnumerable<uint> Numbers(string list) => list.Split(',', StringSplitOptions.RemoveEmptyEntries).Select(uint.Parse);
    }

    /// <summary>One block of the image: the slice the host hands an operation.</summary>
    public class Slice : IMultiSlice
    {
        public Slice(long offset, byte[] data) { SliceOffset = offset; Data = data; }

        public long SliceOffset { get; }
        public long NumberOfSlices => 1;
        public long Length => Data.Length;
        public byte[] Data { get; }

        /// <summary>
        /// Fills a slice-sized buffer with the blank value, then copies whatever image bytes fall
        /// in this slice. For a 5000-byte image, size 2048 and index 2, it copies 904 bytes and
        /// leaves the rest blank.
        /// </summary>
        public static Slice Of(byte[] image, int index, long size, byte blank)
        {
            var data = Enumerable.Repeat(blank, (int)size).ToArray();
            Array.Copy(image, index * size, data, 0, Math.Min(size, image.Length - index * size));
            return new Slice(index, data);
        }
    }
}
