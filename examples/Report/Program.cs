using System;
using System.Threading;
using ManagedLibreHardwareMonitor;

// The native host's part: open the monitor, wait so that CPU load has two readings, refresh, report.
var monitor = new HardwareMonitor();
Thread.Sleep(1000);
monitor.Update();
Console.WriteLine(monitor.GetReport());
