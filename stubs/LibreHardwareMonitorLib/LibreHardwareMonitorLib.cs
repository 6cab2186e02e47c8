// Stand-in for LibreHardwareMonitorLib, which no package registry here serves and which needs
// Windows and the PawnIO driver. It holds only the members that src/HardwareMonitor.cs calls and
// reads the Linux kernel's /proc and /sys files under the folder in LHM_ROOT (default "/").
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using LibreHardwareMonitor.Hardware;

namespace LibreHardwareMonitor.PawnIo
{
    public static class PawnIo
    {
        // The stand-in's driver is the kernel's proc interface.
        public static bool IsInstalled => File.Exists(Kernel.PathOf("proc/stat"));
    }
}

namespace LibreHardwareMonitor.Hardware
{
    // The numbers are the real library's: the host reads them in the report.
    public enum HardwareType { Motherboard = 0, SuperIO = 1, Cpu = 2, Memory = 3 }

    public enum SensorType { Voltage = 0, Temperature = 4, Load = 5, Fan = 7, Data = 12 }

    public interface IParameter { }

    public interface IVisitor
    {
        void VisitComputer(IComputer computer);
        void VisitHardware(IHardware hardware);
        void VisitSensor(ISensor sensor);
        void VisitParameter(IParameter parameter);
    }

    public interface IComputer
    {
        void Traverse(IVisitor visitor);
    }

    public interface ISensor
    {
        string Name { get; }
        SensorType SensorType { get; }
        float? Value { get; }
    }

    public interface IHardware
    {
        HardwareType HardwareType { get; }
        string Name { get; }
        ISensor[] Sensors { get; }
        IHardware[] SubHardware { get; }
        void Update();
        void Accept(IVisitor visitor);
    }

    public class Computer : IComputer
    {
        private readonly List<IHardware> _hardware = new List<IHardware>();

        public bool IsBatteryEnabled { get; set; }
        public bool IsControllerEnabled { get; set; }
        /// <summary>
        /// Unlike the library, whose enable setters add or remove that hardware group when changed
        /// after Open, these are plain properties that count only at the moment Open runs.
        /// </summary>
        public bool IsCpuEnabled { get; set; }
        public bool IsGpuEnabled { get; set; }
        public bool IsMemoryEnabled { get; set; }
        public bool IsMotherboardEnabled { get; set; }
        public bool IsNetworkEnabled { get; set; }
        public bool IsStorageEnabled { get; set; }

        public IList<IHardware> Hardware => _hardware;

        public void Open()
        {
            // Battery, controller, GPU, network and storage have nothing to read here.
            if (IsCpuEnabled)
                _hardware.Add(new Cpu());
            if (IsMemoryEnabled)
                _hardware.Add(new Memory());
            if (IsMotherboardEnabled)
                _hardware.Add(new Motherboard());
        }

        public void Accept(IVisitor visitor) => visitor.VisitComputer(this);

        public void Traverse(IVisitor visitor)
        {
            foreach (IHardware hardware in _hardware)
                hardware.Accept(visitor);
        }
    }

    internal static class Kernel
    {
        // LHM_ROOT points the stand-in at this machine or at a folder of made input.
        public static string PathOf(string relative) =>
            Path.Combine(Environment.GetEnvironmentVariable("LHM_ROOT") ?? "/", relative);

        public static string ReadOr(string path, string fallback) =>
            File.Exists(path) ? File.ReadAllText(path).Trim() : fallback;
    }

    internal class Sensor : ISensor
    {
        public Sensor(string name, SensorType sensorType)
        {
            Name = name;
            SensorType = sensorType;
        }

        public string Name { get; }
        public SensorType SensorType { get; }
        public float? Value { get; set; }
    }

    internal abstract class KernelHardware : IHardware
    {
        protected Sensor[] _sensors = new Sensor[0];
        protected IHardware[] _subHardware = new IHardware[0];

        protected KernelHardware(HardwareType hardwareType, string name)
        {
            HardwareType = hardwareType;
            Name = name;
        }

        public HardwareType HardwareType { get; }
        public string Name { get; }
        public ISensor[] Sensors => _sensors;
        public IHardware[] SubHardware => _subHardware;

        // Re-reads this hardware's files; a missing or unreadable one throws.
        public abstract void Update();

        public void Accept(IVisitor visitor) => visitor.VisitHardware(this);
    }

    internal class Cpu : KernelHardware
    {
        // Busy and total jiffies of each cpu line at the last reading.
        private List<long[]> _last;

        public Cpu() : base(HardwareType.Cpu, ModelName())
        {
            _sensors = ReadJiffies()
                .Select((_, i) => new Sensor(i == 0 ? "CPU Total" : "CPU Core #" + i, SensorType.Load))
                .ToArray();
        }

        public override void Update()
        {
            List<long[]> now = ReadJiffies();
            for (int i = 0; i < _sensors.Length; i++)
            {
                long total = _last == null ? 0 : now[i][1] - _last[i][1];
                _sensors[i].Value = total > 0 ? 100f * (now[i][0] - _last[i][0]) / total : (float?)null;
            }
            _last = now;
        }

        private static List<long[]> ReadJiffies()
        {
            // user nice system idle iowait irq softirq steal; guest time is already in user and nice.
            return File.ReadLines(Kernel.PathOf("proc/stat"))
                .Where(line => line.StartsWith("cpu"))
                .Select(line => line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)
                    .Skip(1).Take(8).Select(long.Parse).ToArray())
                .Select(j => new[] { j.Sum() - j[3] - j[4], j.Sum() })
                .ToList();
        }

        private static string ModelName()
        {
            string path = Kernel.PathOf("proc/cpuinfo");
            string line = File.Exists(path) ? File.ReadLines(path).FirstOrDefault(l => l.StartsWith("model name")) : null;
            return line?.Substring(line.IndexOf(':') + 1).Trim() ?? "CPU";
        }
    }

    internal class Memory : KernelHardware
    {
        private const float KiBPerGB = 1 << 20;

        public Memory() : base(HardwareType.Memory, "Generic Memory")
        {
            _sensors = new[]
            {
                new Sensor("Memory", SensorType.Load),
                new Sensor("Memory Used", SensorType.Data),
                new Sensor("Memory Available", SensorType.Data)
            };
        }

        public override void Update()
        {
            Dictionary<string, long> kiB = File.ReadLines(Kernel.PathOf("proc/meminfo"))
                .Select(line => line.Split(':'))
                .ToDictionary(pair => pair[0], pair => long.Parse(pair[1].Trim().Split(' ')[0]));
            long total = kiB["MemTotal"], available = kiB["MemAvailable"];
            _sensors[0].Value = 100f * (total - available) / total;
            _sensors[1].Value = (total - available) / KiBPerGB;
            _sensors[2].Value = available / KiBPerGB;
        }
    }

    internal class Motherboard : KernelHardware
    {
        public Motherboard()
            : base(HardwareType.Motherboard, Kernel.ReadOr(Kernel.PathOf("sys/class/dmi/id/board_name"), "Motherboard"))
        {
            string hwmon = Kernel.PathOf("sys/class/hwmon");
            if (Directory.Exists(hwmon))
                _subHardware = Directory.GetDirectories(hwmon).OrderBy(d => d, StringComparer.Ordinal)
                    .Select(d => (IHardware)new Chip(d)).ToArray();
        }

        // No sensors of its own; the visitor goes on to the chips.
        public override void Update() { }
    }

    internal class Chip : KernelHardware
    {
        private static readonly Regex Input = new Regex(@"^((temp|fan|in)\d+)_input$");
        private static readonly Dictionary<string, SensorType> Types = new Dictionary<string, SensorType>
        {
            ["temp"] = SensorType.Temperature,
            ["fan"] = SensorType.Fan,
            ["in"] = SensorType.Voltage
        };

        private readonly string[] _inputs;

        public Chip(string folder) : base(HardwareType.SuperIO, File.ReadAllText(Path.Combine(folder, "name")).Trim())
        {
            _inputs = Directory.GetFiles(folder).Where(f => Input.IsMatch(Path.GetFileName(f)))
                .OrderBy(f => f, StringComparer.Ordinal).ToArray();
            _sensors = _inputs.Select(f => Input.Match(Path.GetFileName(f)))
                .Select(m => new Sensor(Kernel.ReadOr(Path.Combine(folder, m.Groups[1].Value + "_label"), m.Groups[1].Value),
                    Types[m.Groups[2].Value]))
                .ToArray();
        }

        public override void Update()
        {
            for (int i = 0; i < _inputs.Length; i++)
            {
                // Fans read in RPM; temperatures in millidegrees and voltages in millivolts.
                float raw = float.Parse(File.ReadAllText(_inputs[i]).Trim(), CultureInfo.InvariantCulture);
                _sensors[i].Value = _sensors[i].SensorType == SensorType.Fan ? raw : raw / 1000;
            }
        }
    }
}
