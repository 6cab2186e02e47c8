/*
 * Plain data holder with three settable strings, driver, total and free, never validated.
 */
namespace ManagedLibreHardwareMonitor
{
    public class DiskUsage
    {
        public string driver { get; set; }
        public string total { get; set; }
        public string free { get; set; }
    }
}
