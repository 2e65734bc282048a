// Stands in for the programmer's socket hardware with a chip in it: a device, plain, not rebuilt.
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using DataIO.Viper.DriverInterface.Driver;
using DataIO.Viper.Fpga;

namespace SocketStandIn
{
    /// <summary>
    /// One socket: FPGA registers 0..29 that keep what is written, a chip that answers Read ID,
    /// Get/Set Feature, Die Select, the unique-ID read and the bad-block scan, a data stream, pins
    /// and supplies that are recorded in Events.
    /// </summary>
    public class SpiNandSocket : IHardware, IHardwareControl, IDut, IDutData, IFeatureDiscovery
    {
        private readonly uint[] _registers = new uint[30];
        private readonly Queue<uint> _readFifo = new Queue<uint>();
        private readonly Queue<uint> _badBlockTable = new Queue<uint>();
        private readonly List<byte> _stream = new List<byte>();
        private int _streamPosition;
        private uint _lastWriteFifoWord;

        public SpiNandSocket(int id, byte[] chipId, int dieCount = 1)
        {
            Id = id;
            ChipId = chipId;
            BadBlocks = Enumerable.Range(0, dieCount).Select(_ => new List<uint>()).ToArray();
            Features = Enumerable.Range(0, dieCount).Select(_ => new Dictionary<uint, byte>()).ToArray();
            PinResources = Enumerable.Range(1, 18).Select(n => (IPinResource)new Pin(this, "EX" + n)).ToList();
        }

        public int Id { get; }
        public byte[] ChipId { get; set; }
        /// <summary>The chip's unique ID, read from OTP page 0; empty reads as zeros.</summary>
        public byte[] UniqueId { get; set; } = new byte[0];
        public bool ChipPlaced { get; set; } = true;
        public List<string> OpenPins { get; } = new List<string>();
        public List<uint>[] BadBlocks { get; }
        public Dictionary<uint, byte>[] Features { get; }
        public int SelectedDie { get; private set; }
        public List<string> Events { get; } = new List<string>();
        public List<IPinResource> PinResources { get; }

        public IRegister GetRegister(int index) => new Register(this, index);

        private uint Read(int index)
        {
            if (index == 25) return _readFifo.Count > 0 ? _readFifo.Dequeue() : 0;
            if (index == 1) return _badBlockTable.Count > 0 ? _badBlockTable.Dequeue() : 0;
            return _registers[index];
        }

        private void Write(int index, uint value)
        {
            _registers[index] = value;
            if (index == 24) _lastWriteFifoWord = value;
            if (index == 0) Answer();
        }

        /// <summary>Answers the command in register 8 as the chip would.</summary>
        private void Answer()
        {
            _readFifo.Clear();
            if ((_registers[7] & (1u << 16)) != 0)
            {
                var list = BadBlocks[SelectedDie];
                _badBlockTable.Clear();
                for (var k = 0; k < list.Count; k++)
                    _badBlockTable.Enqueue((list[k] << 16) | (uint)(list.Count - 1 - k));
                return;
            }
            var feature = _registers[2];
            switch (_registers[8] & 0xFF)
            {
                case 0x9F:
                    EnqueueRead(ChipId);
                    break;
                case 0x13 when _registers[8] == 0x0313 && _registers[5] == 0
                        && Features[SelectedDie].TryGetValue(0xB0, out var otp) && (otp & 0x40) != 0:
                    EnqueueRead(UniqueId);
                    break;
                case 0x0F:
                    _readFifo.Enqueue(0);
                    _readFifo.Enqueue((uint)(Features[SelectedDie].TryGetValue(feature, out var value) ? value : 0) << 24);
                    break;
                case 0x1F:
                    Features[SelectedDie][feature] = (byte)(_lastWriteFifoWord >> 24);
                    break;
                case 0xC2:
                    SelectedDie = (int)(_lastWriteFifoWord >> 24);
                    break;
            }
        }

        /// <summary>Puts the bytes of a read in the FIFO, as many as register 26 asks for; past their end the chip answers 0.</summary>
        private void EnqueueRead(byte[] bytes)
        {
            // The first word is dropped by the reader; a partial last word sits in the high bytes.
            _readFifo.Enqueue(0);
            var count = (int)_registers[26];
            for (var i = 0; i < count; i += 4)
            {
                var n = System.Math.Min(4, count - i);
                uint word = 0;
                for (var j = 0; j < n; j++)
                    word |= (uint)(i + j < bytes.Length ? bytes[i + j] : 0) << (8 * (j + 4 - n));
                _readFifo.Enqueue(word);
            }
        }

        public List<IPinResource> DutContinuityCheck(IDut dut, List<IPinResource> pins) =>
            pins.Where(p => OpenPins.Contains(p.PinName)).ToList();

        public void SetDutDisplay(IDut dut, DutState state) => Events.Add($"SetDutDisplay {state}");
        public bool IsDutEmpty(IDut dut) => !ChipPlaced;
        public void VccPowerUp(IDut dut, float voltage) => Events.Add("VccPowerUp " + voltage.ToString(CultureInfo.InvariantCulture));
        public void VioPowerUp(IDut dut, float voltage) => Events.Add("VioPowerUp " + voltage.ToString(CultureInfo.InvariantCulture));
        public void VccPowerDown(IDut dut) => Events.Add("VccPowerDown");
        public void VioPowerDown(IDut dut) => Events.Add("VioPowerDown");
        public void SetOCLimits(int vccLimit, int vioLimit) => Events.Add($"SetOCLimits {vccLimit} {vioLimit}");

        public void WriteToDuts(int[] dutIds, byte[] data, int length)
        {
            if (dutIds.Contains(Id)) _stream.AddRange(data.Take(length));
        }

        public void ReadFromDut(int dutId, byte[] data)
        {
            for (var i = 0; i < data.Length; i++)
                data[i] = _streamPosition < _stream.Count ? _stream[_streamPosition++] : (byte)0xFF;
        }

        private class Register : IRegister
        {
            private readonly SpiNandSocket _socket;
            private readonly int _index;

            public Register(SpiNandSocket socket, int index) { _socket = socket; _index = index; }

            public uint Read() => _socket.Read(_index);
            public void Write(uint value) => _socket.Write(_index, value);

            public void WriteBitMask(uint value, int startBit, int bitCount)
            {
                var mask = (uint)((1UL << bitCount) - 1) << startBit;
                _socket.Write(_index, (_socket._registers[_index] & ~mask) | ((value << startBit) & mask));
            }
        }

        private class Pin : IPinResource
        {
            private readonly SpiNandSocket _socket;
            private bool _level;

            public Pin(SpiNandSocket socket, string name) { _socket = socket; PinName = name; }

            public string PinName { get; }

            public void SetPin(IDut dut, IHardwareControl control, bool value)
            {
                _level = value;
                _socket.Events.Add($"SetPin {PinName} {value}");
            }

            public bool ReadPin(IDut dut, IHardwareControl control) => _level;
        }
    }
}
