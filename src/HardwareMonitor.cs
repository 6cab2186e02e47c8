/*
 * Reads hardware sensors through LibreHardwareMonitorLib and returns them as a JSON report. The
 * constructor checks for PawnIO, opens a Computer with every hardware category enabled and runs a
 * first update pass. It records any failure as a message rather than throwing. Update runs
 * UpdateVisitor again to refresh readings. GetReport copies each hardware item, its nested
 * sub-hardware and every sensor that currently has a value into Hardware and Sensor objects, then
 * serializes them. Report values come from the most recent Update, or from the constructor's first
 * pass if Update was never called.
 */
using LibreHardwareMonitor.Hardware;
using LibreHardwareMonitor.PawnIo;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ManagedLibreHardwareMonitor
{
    /// <summary>
    /// Manages hardware monitoring using LibreHardwareMonitorLib
    /// </summary>
    public class HardwareMonitor
    {
        /// <summary>
        /// Stays null when PawnIO is missing or the outer catch runs, but stays set when Open or
        /// the first update throws.
        /// </summary>
        private Computer _computer;
        private readonly UpdateVisitor _updateVisitor;
        /// <summary>
        /// Set to true only after both Open and the first update pass succeed. Update and GetReport
        /// do nothing useful while it is false.
        /// </summary>
        private bool _isInitialized = false;
        /// <summary>
        /// GetReport copies this message into the error object's details when initialization did
        /// not finish.
        /// </summary>
        private string _initializationError = null;

        /// <summary>
        /// Initializes a new instance of the HardwareMonitor class
        /// </summary>
        public HardwareMonitor()
        {
            try
            {
                // Check if PawnIO is available first
                if (!PawnIo.IsInstalled)
                {
                    // Returning here leaves _computer and _updateVisitor null and _isInitialized
                    // false, so later calls take the error path.
                    _initializationError = "PawnIO is not installed. Run the application installer to enable temperature monitoring.";
                    return;
                }

                _computer = new Computer
                {
                    IsBatteryEnabled = true,
                    IsControllerEnabled = true,
                    IsCpuEnabled = true,
                    IsGpuEnabled = true,
                    IsMemoryEnabled = true,
                    IsMotherboardEnabled = true,
                    IsNetworkEnabled = true,
                    IsStorageEnabled = true
                };

                _updateVisitor = new UpdateVisitor();

                try
                {
                    // Open must come before Accept, because the visitor updates the hardware that
                    // Open detected.
                    _computer.Open();
                    _computer.Accept(_updateVisitor);
                    _isInitialized = true;
                }
                catch (Exception initEx)
                {
                    // The Computer object is kept, but with _isInitialized false it is never read
                    // again.
                    _initializationError = initEx.Message;
                    // Don't throw - allow to continue with null checks
                }
            }
            catch (Exception ex)
            {
                _initializationError = ex.Message;
                _computer = null;
                _isInitialized = false;
            }
        }

        /// <summary>
        /// Updates all hardware sensors
        /// </summary>
        public void Update()
        {
            // Returns quietly if initialization failed, so callers do not need to check first.
            if (!_isInitialized || _computer == null)
                return;

            try
            {
                // A failed pass is swallowed, so sensors keep whatever values they had before,
                // possibly stale.
                _computer.Accept(_updateVisitor);
            }
            catch (Exception)
            {
                // Ignore update errors for resilience
            }
        }

        /// <summary>
        /// Gets hardware monitoring report as JSON
        /// </summary>
        /// <returns>JSON string containing hardware sensor data</returns>
        public string GetReport()
        {
            if (!_isInitialized || _computer == null)
            {
                // Returned without indentation, for example {"error":"Hardware monitor
                // initialization failed","details":"PawnIO is not installed. ..."}.
                var errorResult = new
                {
                    error = "Hardware monitor initialization failed",
                    details = _initializationError ?? "Computer object is null"
                };
                return JsonConvert.SerializeObject(errorResult);
            }

            var items = new List<Hardware>();
            
            try
            {
                foreach (var hardware in _computer.Hardware)
                {
                    // Null entries are skipped, so the report can list fewer items than the
                    // library holds.
                    if (hardware == null) continue;
                    
                    var hardwareData = new Hardware
                    {
                        HardwareType = (int)hardware.HardwareType,
                        HardwareName = hardware.Name ?? "Unknown Name",
                        Sensors = new List<Sensor>()
                    };

                    if (hardware.Sensors != null)
                    {
                        foreach (var sensor in hardware.Sensors)
                        {
                            if (sensor == null) continue;
                            
                            // Sensors with no current reading are left out. A hardware item can
                            // therefore appear with an empty Sensors list.
                            if (sensor.Value.HasValue)
                            {
                                var sensorData = new Sensor
                                {
                                    SensorType = (int)sensor.SensorType,
                                    SensorName = sensor.Name ?? "Unknown Name",
                                    Value = sensor.Value.Value
                                };
                                hardwareData.Sensors.Add(sensorData);
                            }
                        }
                    }

                    // Fills SubHardware recursively before the item is added. If there are no
                    // children, SubHardware is left null.
                    ProcessSubHardware(hardware, hardwareData);
                    items.Add(hardwareData);
                }

                // Ignoring nulls drops the SubHardware key for childless items, while Sensors is
                // always written, even when it is empty.
                var settings = new JsonSerializerSettings
                {
                    Formatting = Formatting.Indented,
                    NullValueHandling = NullValueHandling.Ignore
                };

                string jsonResult;
                try
                {
                    jsonResult = JsonConvert.SerializeObject(items, settings);
                }
                catch (Exception jsonEx)
                {
                    // If serializing the items fails, an error object replaces the whole report,
                    // so no partial item list is returned.
                    jsonResult = JsonConvert.SerializeObject(new { 
                        error = "JSON serialization failed", 
                        details = jsonEx.Message 
                    });
                }
                
                return jsonResult;
            }
            catch (Exception ex)
            {
                // JsonConvert.ToString returns the message already quoted, so it is placed
                // unquoted after details to form a valid JSON string.
                var errorMessage = JsonConvert.ToString(ex.Message); // Properly escape the exception message
                return $"{{\"error\":\"Exception during report generation\",\"details\":{errorMessage}}}";
            }
        }

        /// <summary>
        /// Recurses once per nesting level and builds the same shape as GetReport, so a sub-item
        /// can itself carry SubHardware.
        /// </summary>
        private void ProcessSubHardware(IHardware hardware, Hardware parentHardwareData)
        {
            // Returning before the list is created keeps SubHardware null, so serialization omits
            // it instead of writing an empty array.
            if (hardware == null || hardware.SubHardware == null || !hardware.SubHardware.Any())
                return;

            parentHardwareData.SubHardware = new List<Hardware>();

            foreach (var subHardware in hardware.SubHardware)
            {
                if (subHardware == null) continue;
                
                var subHardwareData = new Hardware
                {
                    HardwareType = (int)subHardware.HardwareType,
                    HardwareName = subHardware.Name ?? "Unknown Name",
                    Sensors = new List<Sensor>()
                };

                if (subHardware.Sensors != null)
                {
                    foreach (var sensor in subHardware.Sensors)
                    {
                        if (sensor == null) continue;
                        
                        if (sensor.Value.HasValue)
                        {
                            var sensorData = new Sensor
                            {
                                SensorType = (int)sensor.SensorType,
                                SensorName = sensor.Name ?? "Unknown Name",
                                Value = sensor.Value.Value
                            };
                            subHardwareData.Sensors.Add(sensorData);
                        }
                    }
                }

                // Children are handled before this sub-item is added to its parent, so each entry
                // is complete once it is attached.
                ProcessSubHardware(subHardware, subHardwareData);
                parentHardwareData.SubHardware.Add(subHardwareData);
            }
        }
    }

    /// <summary>
    /// Visitor implementation to update hardware sensors
    /// </summary>
    public class UpdateVisitor : IVisitor
    {
        /// <summary>
        /// Traverse passes each top-level hardware item to this visitor, which ends up in
        /// VisitHardware.
        /// </summary>
        public void VisitComputer(IComputer computer)
        {
            computer.Traverse(this);
        }

        public void VisitHardware(IHardware hardware)
        {
            // Updating the parent before its children keeps every level refreshed in the same
            // pass. The hardware's own Update refreshes the values its sensors report.
            hardware.Update();
            foreach (var subHardware in hardware.SubHardware)
            {
                subHardware.Accept(this);
            }
        }

        /// <summary>
        /// Nothing is done here, because the hardware Update call has already refreshed these
        /// values.
        /// </summary>
        public void VisitSensor(ISensor sensor)
        {
            // Sensors don't need individual visits in this implementation
        }

        public void VisitParameter(IParameter parameter)
        {
            // Parameters don't need individual visits in this implementation
        }
    }

    /// <summary>
    /// Represents hardware information and sensor data
    /// </summary>
    public class Hardware
    {
        /// <summary>
        /// Gets or sets the hardware type
        /// </summary>
        public int HardwareType { get; set; }

        /// <summary>
        /// Gets or sets the hardware name
        /// </summary>
        public string HardwareName { get; set; }

        /// <summary>
        /// Gets or sets the sub-hardware components
        /// </summary>
        public List<Hardware> SubHardware { get; set; }

        /// <summary>
        /// Gets or sets the sensors of this hardware
        /// </summary>
        public List<Sensor> Sensors { get; set; }
    }

    /// <summary>
    /// Represents sensor data from hardware components
    /// </summary>
    public class Sensor
    {
        /// <summary>
        /// Gets or sets the sensor type
        /// </summary>
        public int SensorType { get; set; }

        /// <summary>
        /// Gets or sets the sensor name
        /// </summary>
        public string SensorName { get; set; }

        /// <summary>
        /// Gets or sets the sensor value
        /// </summary>
        public float Value { get; set; }
    }
}
