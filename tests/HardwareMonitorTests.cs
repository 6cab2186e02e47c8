/*
 * Each test writes made kernel files into its own temporary folder, points LHM_ROOT at it, builds
 * a HardwareMonitor and parses the JSON from GetReport. The constructor leaves the folder empty,
 * so every file a test does not write is missing. Dispose clears LHM_ROOT and deletes the folder.
 * With no stat file the PawnIO check fails; with no meminfo opening fails.
 */
using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace ManagedLibreHardwareMonitor.Tests
{
    // One class: LHM_ROOT is process-wide, and xunit runs one class's tests one after another.
    public class HardwareMonitorTests : IDisposable
    {
        /// <summary>
        /// xunit builds a new instance for each test, so each test gets its own random folder.
        /// </summary>
        private readonly string _root = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

        public HardwareMonitorTests()
        {
            Directory.CreateDirectory(_root);
            Environment.SetEnvironmentVariable("LHM_ROOT", _root);
        }

        public void Dispose()
        {
            // Clearing it sends later readers back to the default root "/".
            Environment.SetEnvironmentVariable("LHM_ROOT", null);
            Directory.Delete(_root, true);
        }

        private void Write(string path, string text)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(_root, path)));
            File.WriteAllText(Path.Combine(_root, path), text);
        }

        private static JToken Find(JArray report, int hardwareType) =>
            report.Single(h => (int)h["HardwareType"] == hardwareType);

        [Fact]
        public void ReportHoldsTheMadeHardwareAndCpuLoadAfterUpdate()
        {
            // Both lines give busy 100 of 200 jiffies.
            Write("proc/stat", "cpu  100 0 0 100 0 0 0 0\ncpu0 100 0 0 100 0 0 0 0\n");
            Write("proc/cpuinfo", "model name\t: Made CPU\n");
            Write("proc/meminfo", "MemTotal: 4194304 kB\nMemAvailable: 1048576 kB\n");
            Write("sys/class/hwmon/hwmon0/name", "chip");
            Write("sys/class/hwmon/hwmon0/temp1_input", "45500");
            var monitor = new HardwareMonitor();

            JArray report = JArray.Parse(monitor.GetReport());
            JToken cpu = Find(report, 2);
            Assert.Equal("Made CPU", (string)cpu["HardwareName"]);
            // One reading leaves every load null, and the test expects no CPU sensors in the
            // report then.
            Assert.Empty(cpu["Sensors"]);
            Assert.Null(cpu["SubHardware"]);
            // Used is 4194304 - 1048576 = 3145728 kB, which is 75 percent of the total and 3 GB,
            // while 1048576 kB available is 1 GB.
            Assert.Equal(new[] { 75f, 3f, 1f }, Find(report, 3)["Sensors"].Select(s => (float)s["Value"]));
            JToken chip = Find(report, 0)["SubHardware"].Single();
            Assert.Equal("chip", (string)chip["HardwareName"]);
            // 45500 millidegrees divided by 1000.
            Assert.Equal(45.5f, (float)chip["Sensors"].Single()["Value"]);

            Write("proc/stat", "cpu  150 0 50 200 0 0 0 0\ncpu0 150 0 50 200 0 0 0 0\n");
            monitor.Update();
            JToken load = Find(JArray.Parse(monitor.GetReport()), 2)["Sensors"];
            // Busy grows from 100 to 200 and total from 200 to 400, so each line's load is 100 /
            // 200 = 50 percent.
            Assert.Equal(new[] { 50f, 50f }, load.Select(s => (float)s["Value"]));
        }

        [Fact]
        public void MissingPawnIoGivesTheErrorObject()
        {
            // No files are written, so proc/stat is missing and the PawnIO check fails.
            var monitor = new HardwareMonitor();
            monitor.Update();

            JObject error = JObject.Parse(monitor.GetReport());
            Assert.Equal("Hardware monitor initialization failed", (string)error["error"]);
            Assert.StartsWith("PawnIO is not installed.", (string)error["details"]);
        }

        [Fact]
        public void FailedOpenReportsTheIoError()
        {
            // The stat file passes the PawnIO check, but reading proc/meminfo then fails, and the
            // test expects its path in the details.
            Write("proc/stat", "cpu  1 0 0 1 0 0 0 0\n");

            JObject error = JObject.Parse(new HardwareMonitor().GetReport());
            Assert.Equal("Hardware monitor initialization failed", (string)error["error"]);
            Assert.Contains("proc/meminfo", (string)error["details"]);
        }

        [Fact]
        public void FailedUpdateKeepsTheLastValues()
        {
            Write("proc/stat", "cpu  1 0 0 1 0 0 0 0\n");
            Write("proc/meminfo", "MemTotal: 4194304 kB\nMemAvailable: 1048576 kB\n");
            var monitor = new HardwareMonitor();
            string first = monitor.GetReport();

            // With meminfo gone the memory update throws, and the report must still equal the
            // first one.
            File.Delete(Path.Combine(_root, "proc/meminfo"));
            monitor.Update();

            Assert.Equal(first, monitor.GetReport());
        }
    }
}
