/*
 * Builds a fixed, in-memory catalog that maps model strings to the ordered list of parameters each
 * module exposes. Each parameter records a generic key, an optional sub-module name, whether its
 * value is text or a number, whether it may be written, and display text and tooltip taken from
 * ModuleParameterText. The static constructor fills the single shared ParamDictionary once, before
 * the class is first used, so callers only read it and need no setup call. The nested Parameters
 * type is the row format, and CmSdkType is the value-kind flag each row carries.
 */
using Brimerel.SiiXcalibur.InstrumentControl.VIExtension;
using System.Collections.Generic;

namespace Brimerel.SiiXcalibur.InstrumentControl {
    /// <summary>
    /// Static, so the catalog exists once per application domain; being internal, only code in this
    /// assembly can reach ParamDictionary. There are no instance members, so all access goes
    /// through the static field.
    /// </summary>
    internal static class ModuleParmameters
    {
        /// <summary>
        /// Value kind of a parameter: StringType rows expect text and NumericType rows expect a
        /// number. These are the only two kinds, so a consumer switching on SdkType has no third
        /// case. The flag is set per row below and does not follow from the GenericName: pump is
        /// StringType, while position, connected and degasser are NumericType.
        /// </summary>
        public enum CmSdkType {StringType, NumericType}
        
        /// <summary>
        /// One row of the catalog. All properties have public setters and no validation, so a row
        /// can be changed after construction. Because the lists hold these objects by reference,
        /// such a change is seen by every later reader of ParamDictionary.
        /// </summary>
        public class Parameters
        {
            /// <summary>
            /// Key naming the parameter, shared across modules: the same GenericName, for example
            /// temperatureValue, appears under several model keys. Within one list it is not always
            /// unique (see the last entry), so it cannot identify a row on its own.
            /// </summary>
            public string GenericName { get; set; }
            /// <summary>
            /// Left null by every row except those in the last entry. There it tells apart rows
            /// with the same GenericName, for example temperatureControl under SamplerModule and
            /// under ColumnCompartmentModule. Even in that entry one row leaves it null, so code
            /// reading it must allow null.
            /// </summary>
            public string SubModuleName { get; set; }
            /// <summary>
            /// StringType is used only on serialNumber, moduleType, driverID, firmwareVersion, pump
            /// and systemPressureLU; every other row in the catalog is NumericType.
            /// </summary>
            public CmSdkType SdkType { get; set; }
            /// <summary>
            /// True for rows meant to accept a new value and false for rows that are only read.
            /// Across every entry that has them, serialNumber, moduleType, pressure,
            /// temperatureValue and modelVariant are read-only.
            /// </summary>
            public bool Writable { get; set; }
            /// <summary>
            /// Display text taken from ModuleParameterText. It can differ where GenericName is the
            /// same: the column rows of the last entry use ColumnTemperatureControl and
            /// ColumnTemperatureValue rather than the plain temperature texts.
            /// </summary>
            public string FriendlyName { get; set; }
            /// <summary>
            /// Hover text from ModuleParameterText. Several rows share one text; for example, the
            /// paired lp and nc rows in the thirteen-row entry each reuse FlowNominalToolTip,
            /// PressureToolTip, PressureUpperLimitToolTip or PercentBToolTip.
            /// </summary>
            public string ToolTip { get; set; }
        }

        /// <summary>
        /// The catalog, keyed by model string using the default ordinal, case-sensitive string
        /// comparison, so a key must match exactly, letter case and hyphens included. Reading a
        /// missing key through the indexer throws KeyNotFoundException, while TryGetValue or
        /// ContainsKey return false instead. Because it is a plain public field, any code in the
        /// assembly can replace it or add entries, and readers see whatever is there at that
        /// moment.
        /// </summary>
        public static Dictionary<string, List<Parameters>> ParamDictionary;

        /// <summary>
        /// Runs once, automatically, before the first access to ParamDictionary or any other static
        /// member, so no explicit initialise call is needed. Each key is added with Dictionary.Add,
        /// which throws ArgumentException on a duplicate key. An exception here surfaces as
        /// TypeInitializationException and leaves the class unusable for the rest of the process,
        /// so any new entry must use a key not already listed.
        /// </summary>
        static ModuleParmameters()
        {
            // Must be created before the ten Add calls below, since they all write into this
            // instance.
            ParamDictionary = new Dictionary<string, List<Parameters>>();
            // First of ten entries, with eleven rows. The three read-only identity strings
            // serialNumber, moduleType and driverID come first, followed by position, volume and
            // pump, which are writable. Next come the temperature rows: temperatureNominal and
            // temperatureControl are writable, while temperatureValue and temperatureAmbient are
            // read-only. The list ends with read-only firmwareVersion. List order follows the
            // initializer, so code iterating the list meets the rows in exactly this order.
            ParamDictionary.Add( "VF-A10-A", new List<Parameters>{
            new Parameters{GenericName = "serialNumber",      SdkType = CmSdkType.StringType,  Writable = false, FriendlyName = ModuleParameterText.SerialNumber, ToolTip = ModuleParameterText.SerialNumberToolTip},
            new Parameters{GenericName = "moduleType",        SdkType = CmSdkType.StringType,  Writable = false, FriendlyName = ModuleParameterText.ModelNumber, ToolTip = ModuleParameterText.ModelNumberToolTip},
            new Parameters{GenericName = "driverID",          SdkType = CmSdkType.StringType,  Writable = false, FriendlyName = ModuleParameterText.DriverId, ToolTip = ModuleParameterText.DriverIdToolTip},
            new Parameters{GenericName = "position",          SdkType = CmSdkType.NumericType, Writable = true,  FriendlyName = ModuleParameterText.Position, ToolTip = ModuleParameterText.PositionAsToolTip},            new Parameters{GenericName = "volume",            SdkType = CmSdkType.NumericType, Writable = true, FriendlyName = ModuleParameterText.Volume, ToolTip = ModuleParameterText.VolumeAsToolTip},            new Parameters{GenericName = "pump",              SdkType = CmSdkType.StringType,  Writable = true,  FriendlyName = ModuleParameterText.Pump, ToolTip = ModuleParameterText.PumpAsToolTip},            new Parameters{GenericName = "temperatureNominal",SdkType = CmSdkType.NumericType, Writable = true,  FriendlyName = ModuleParameterText.TemperatureNominal, ToolTip = ModuleParameterText.TemperatureNominalToolTip},            new Parameters{GenericName = "temperatureValue",  SdkType = CmSdkType.NumericType, Writable = false, FriendlyName = ModuleParameterText.TemperatureValue, ToolTip = ModuleParameterText.TemperatureValueToolTip},            new Parameters{GenericName = "temperatureControl",SdkType = CmSdkType.NumericType, Writable = true,  FriendlyName = ModuleParameterText.TemperatureControl, ToolTip = ModuleParameterText.TemperatureControlToolTip},            new Parameters{GenericName = "temperatureAmbient",SdkType = CmSdkType.NumericType, Writable = false, FriendlyName = ModuleParameterText.TemperatureAmbient, ToolTip = ModuleParameterText.TemperatureAmbientToolTip},            new Parameters{GenericName = "firmwareVersion",   SdkType = CmSdkType.StringType,  Writable = false, FriendlyName = ModuleParameterText.FirmwareVersion, ToolTip = ModuleParameterText.FirmwareVersionToolTip},            });
            // Same eleven rows, flags and texts as the entry above, but each row is a new object,
            // so editing a row here leaves the other entry unchanged.
            ParamDictionary.Add( "VN-A10-A", new List<Parameters>{
            new Parameters{GenericName = "serialNumber",      SdkType = CmSdkType.StringType,  Writable = false, FriendlyName = ModuleParameterText.SerialNumber, ToolTip = ModuleParameterText.SerialNumberToolTip},
            new Parameters{GenericName = "moduleType",        SdkType = CmSdkType.StringType,  Writable = false, FriendlyName = ModuleParameterText.ModelNumber, ToolTip = ModuleParameterText.ModelNumberToolTip},
            new Parameters{GenericName = "driverID",          SdkType = CmSdkType.StringType,  Writable = false, FriendlyName = ModuleParameterText.DriverId, ToolTip = ModuleParameterText.DriverIdToolTip},
            new Parameters{GenericName = "position",          SdkType = CmSdkType.NumericType, Writable = true,  FriendlyName = ModuleParameterText.Position, ToolTip = ModuleParameterText.PositionAsToolTip},            new Parameters{GenericName = "volume",            SdkType = CmSdkType.NumericType, Writable = true, FriendlyName = ModuleParameterText.Volume, ToolTip = ModuleParameterText.VolumeAsToolTip},            new Parameters{GenericName = "pump",              SdkType = CmSdkType.StringType,  Writable = true,  FriendlyName = ModuleParameterText.Pump, ToolTip = ModuleParameterText.PumpAsToolTip},            new Parameters{GenericName = "temperatureNominal",SdkType = CmSdkType.NumericType, Writable = true,  FriendlyName = ModuleParameterText.TemperatureNominal, ToolTip = ModuleParameterText.TemperatureNominalToolTip},            new Parameters{GenericName = "temperatureValue",  SdkType = CmSdkType.NumericType, Writable = false, FriendlyName = ModuleParameterText.TemperatureValue, ToolTip = ModuleParameterText.TemperatureValueToolTip},            new Parameters{GenericName = "temperatureControl",SdkType = CmSdkType.NumericType, Writable = true,  FriendlyName = ModuleParameterText.TemperatureControl, ToolTip = ModuleParameterText.TemperatureControlToolTip},            new Parameters{GenericName = "temperatureAmbient",SdkType = CmSdkType.NumericType, Writable = false, FriendlyName = ModuleParameterText.TemperatureAmbient, ToolTip = ModuleParameterText.TemperatureAmbientToolTip},            new Parameters{GenericName = "firmwareVersion",   SdkType = CmSdkType.StringType,  Writable = false, FriendlyName = ModuleParameterText.FirmwareVersion, ToolTip = ModuleParameterText.FirmwareVersionToolTip},            });

            // Nine rows: the three identity strings, then flowNominal, percentB,
            // pressureUpperLimit and degasser as writable numbers, and pressure and modelVariant
            // as read-only numbers. No row here sets SubModuleName.
            ParamDictionary.Add( "VF-P10-A", new List<Parameters>{
            new Parameters{GenericName = "serialNumber",      SdkType = CmSdkType.StringType,  Writable = false, FriendlyName = ModuleParameterText.SerialNumber, ToolTip = ModuleParameterText.SerialNumberToolTip},
            new Parameters{GenericName = "moduleType",        SdkType = CmSdkType.StringType,  Writable = false, FriendlyName = ModuleParameterText.ModelNumber, ToolTip = ModuleParameterText.ModelNumberToolTip},
            new Parameters{GenericName = "driverID",          SdkType = CmSdkType.StringType,  Writable = false, FriendlyName = ModuleParameterText.DriverId, ToolTip = ModuleParameterText.DriverIdToolTip},
            new Parameters{GenericName = "flowNominal",       SdkType = CmSdkType.NumericType, Writable = true,  FriendlyName = ModuleParameterText.FlowNominal, ToolTip = ModuleParameterText.FlowNominalToolTip},            new Parameters{GenericName = "pressure",          SdkType = CmSdkType.NumericType, Writable = false, FriendlyName = ModuleParameterText.Pressure, ToolTip = ModuleParameterText.PressureToolTip},            new Parameters{GenericName = "percentB",          SdkType = CmSdkType.NumericType, Writable = true,  FriendlyName = ModuleParameterText.PercentB, ToolTip = ModuleParameterText.PercentBToolTip},            new Parameters{GenericName = "pressureUpperLimit",SdkType = CmSdkType.NumericType, Writable = true,  FriendlyName = ModuleParameterText.PressureUpperLimit, ToolTip = ModuleParameterText.PressureUpperLimitToolTip},            new Parameters{GenericName = "degasser",          SdkType = CmSdkType.NumericType, Writable = true,  FriendlyName = ModuleParameterText.Degasser, ToolTip = ModuleParameterText.DegasserToolTip},            new Parameters{GenericName = "modelVariant",      SdkType = CmSdkType.NumericType, Writable = false, FriendlyName = ModuleParameterText.ModelVariant, ToolTip = ModuleParameterText.ModelVariantToolTip},            });
            // Identical rows to the entry above, again built as separate objects.
            ParamDictionary.Add( "VN-P10-A", new List<Parameters>{
            new Parameters{GenericName = "serialNumber",      SdkType = CmSdkType.StringType,  Writable = false, FriendlyName = ModuleParameterText.SerialNumber, ToolTip = ModuleParameterText.SerialNumberToolTip},
            new Parameters{GenericName = "moduleType",        SdkType = CmSdkType.StringType,  Writable = false, FriendlyName = ModuleParameterText.ModelNumber, ToolTip = ModuleParameterText.ModelNumberToolTip},
            new Parameters{GenericName = "driverID",          SdkType = CmSdkType.StringType,  Writable = false, FriendlyName = ModuleParameterText.DriverId, ToolTip = ModuleParameterText.DriverIdToolTip},
            new Parameters{GenericName = "flowNominal",       SdkType = CmSdkType.NumericType, Writable = true,  FriendlyName = ModuleParameterText.FlowNominal, ToolTip = ModuleParameterText.FlowNominalToolTip},            new Parameters{GenericName = "pressure",          SdkType = CmSdkType.NumericType, Writable = false, FriendlyName = ModuleParameterText.Pressure, ToolTip = ModuleParameterText.PressureToolTip},            new Parameters{GenericName = "percentB",          SdkType = CmSdkType.NumericType, Writable = true,  FriendlyName = ModuleParameterText.PercentB, ToolTip = ModuleParameterText.PercentBToolTip},            new Parameters{GenericName = "pressureUpperLimit",SdkType = CmSdkType.NumericType, Writable = true,  FriendlyName = ModuleParameterText.PressureUpperLimit, ToolTip = ModuleParameterText.PressureUpperLimitToolTip},            new Parameters{GenericName = "degasser",          SdkType = CmSdkType.NumericType, Writable = true,  FriendlyName = ModuleParameterText.Degasser, ToolTip = ModuleParameterText.DegasserToolTip},            new Parameters{GenericName = "modelVariant",      SdkType = CmSdkType.NumericType, Writable = false, FriendlyName = ModuleParameterText.ModelVariant, ToolTip = ModuleParameterText.ModelVariantToolTip},            });

            // Nine rows. After the identity strings come connected (a writable number) and door
            // (read-only, with the DoorColumChamberToolTip text), then writable temperatureControl
            // and read-only temperatureValue. Last are two writable rows found only in this entry:
            // systemPressureLU as a string and currentPositionLV as a number.
            ParamDictionary.Add( "VH-C10-A", new List<Parameters>{
            new Parameters{GenericName = "serialNumber",      SdkType = CmSdkType.StringType,  Writable = false, FriendlyName = ModuleParameterText.SerialNumber, ToolTip = ModuleParameterText.SerialNumberToolTip},
            new Parameters{GenericName = "moduleType",        SdkType = CmSdkType.StringType,  Writable = false, FriendlyName = ModuleParameterText.ModelNumber, ToolTip = ModuleParameterText.ModelNumberToolTip},
            new Parameters{GenericName = "driverID",          SdkType = CmSdkType.StringType,  Writable = false, FriendlyName = ModuleParameterText.DriverId, ToolTip = ModuleParameterText.DriverIdToolTip},
            new Parameters{GenericName = "connected",         SdkType = CmSdkType.NumericType, Writable = true,  FriendlyName = ModuleParameterText.Connected, ToolTip = ModuleParameterText.ConnectedToolTip},            new Parameters{GenericName = "door",              SdkType = CmSdkType.NumericType, Writable = false, FriendlyName = ModuleParameterText.Door, ToolTip = ModuleParameterText.DoorColumChamberToolTip},            new Parameters{GenericName = "temperatureControl",SdkType = CmSdkType.NumericType, Writable = true,  FriendlyName = ModuleParameterText.TemperatureControl, ToolTip = ModuleParameterText.TemperatureControlToolTip},            new Parameters{GenericName = "temperatureValue",  SdkType = CmSdkType.NumericType, Writable = false, FriendlyName = ModuleParameterText.TemperatureValue, ToolTip = ModuleParameterText.TemperatureValueToolTip},            new Parameters{GenericName = "systemPressureLU",  SdkType = CmSdkType.StringType,  Writable = true,  FriendlyName = ModuleParameterText.SystemPressureLU, ToolTip = ModuleParameterText.SystemPressureLUToolTip},            new Parameters{GenericName = "currentPositionLV", SdkType = CmSdkType.NumericType, Writable = true,  FriendlyName = ModuleParameterText.CurrentPositionLV, ToolTip = ModuleParameterText.CurrentPositionLVToolTip},            });
            // The first seven rows of the entry above, without systemPressureLU and
            // currentPositionLV. Consumers must not assume that every entry with connected and
            // door rows also has those two.
            ParamDictionary.Add( "VN-C10-A", new List<Parameters>{
            new Parameters{GenericName = "serialNumber",      SdkType = CmSdkType.StringType,  Writable = false, FriendlyName = ModuleParameterText.SerialNumber, ToolTip = ModuleParameterText.SerialNumberToolTip},
            new Parameters{GenericName = "moduleType",        SdkType = CmSdkType.StringType,  Writable = false, FriendlyName = ModuleParameterText.ModelNumber, ToolTip = ModuleParameterText.ModelNumberToolTip},
            new Parameters{GenericName = "driverID",          SdkType = CmSdkType.StringType,  Writable = false, FriendlyName = ModuleParameterText.DriverId, ToolTip = ModuleParameterText.DriverIdToolTip},
            new Parameters{GenericName = "connected",         SdkType = CmSdkType.NumericType, Writable = true,  FriendlyName = ModuleParameterText.Connected, ToolTip = ModuleParameterText.ConnectedToolTip},            new Parameters{GenericName = "door",              SdkType = CmSdkType.NumericType, Writable = false, FriendlyName = ModuleParameterText.Door, ToolTip = ModuleParameterText.DoorColumChamberToolTip},            new Parameters{GenericName = "temperatureControl",SdkType = CmSdkType.NumericType, Writable = true,  FriendlyName = ModuleParameterText.TemperatureControl, ToolTip = ModuleParameterText.TemperatureControlToolTip},            new Parameters{GenericName = "temperatureValue",  SdkType = CmSdkType.NumericType, Writable = false, FriendlyName = ModuleParameterText.TemperatureValue, ToolTip = ModuleParameterText.TemperatureValueToolTip},            });


            // Same nine rows as the two flow and pressure entries above, built anew, so three keys
            // now share one row layout.
            ParamDictionary.Add( "NCP-3200RS", new List<Parameters>{
            new Parameters{GenericName = "serialNumber",      SdkType = CmSdkType.StringType,  Writable = false, FriendlyName = ModuleParameterText.SerialNumber, ToolTip = ModuleParameterText.SerialNumberToolTip},
            new Parameters{GenericName = "moduleType",        SdkType = CmSdkType.StringType,  Writable = false, FriendlyName = ModuleParameterText.ModelNumber, ToolTip = ModuleParameterText.ModelNumberToolTip},
            new Parameters{GenericName = "driverID",          SdkType = CmSdkType.StringType,  Writable = false, FriendlyName = ModuleParameterText.DriverId, ToolTip = ModuleParameterText.DriverIdToolTip},
            new Parameters{GenericName = "flowNominal",       SdkType = CmSdkType.NumericType, Writable = true,  FriendlyName = ModuleParameterText.FlowNominal, ToolTip = ModuleParameterText.FlowNominalToolTip},            new Parameters{GenericName = "pressure",          SdkType = CmSdkType.NumericType, Writable = false, FriendlyName = ModuleParameterText.Pressure, ToolTip = ModuleParameterText.PressureToolTip},            new Parameters{GenericName = "percentB",          SdkType = CmSdkType.NumericType, Writable = true,  FriendlyName = ModuleParameterText.PercentB, ToolTip = ModuleParameterText.PercentBToolTip},            new Parameters{GenericName = "pressureUpperLimit",SdkType = CmSdkType.NumericType, Writable = true,  FriendlyName = ModuleParameterText.PressureUpperLimit, ToolTip = ModuleParameterText.PressureUpperLimitToolTip},            new Parameters{GenericName = "degasser",          SdkType = CmSdkType.NumericType, Writable = true,  FriendlyName = ModuleParameterText.Degasser, ToolTip = ModuleParameterText.DegasserToolTip},            new Parameters{GenericName = "modelVariant",      SdkType = CmSdkType.NumericType, Writable = false, FriendlyName = ModuleParameterText.ModelVariant, ToolTip = ModuleParameterText.ModelVariantToolTip},            });


            // Ten rows: the eleven-row layout of the first entry minus temperatureAmbient. Because
            // the remaining rows keep their order, firmwareVersion moves from index 10 to index 9.
            // Code that picks rows by position instead of by GenericName would therefore read a
            // different row here.
            ParamDictionary.Add( "WPS-3000", new List<Parameters>{
            new Parameters{GenericName = "serialNumber",      SdkType = CmSdkType.StringType,  Writable = false, FriendlyName = ModuleParameterText.SerialNumber, ToolTip = ModuleParameterText.SerialNumberToolTip},
            new Parameters{GenericName = "moduleType",        SdkType = CmSdkType.StringType,  Writable = false, FriendlyName = ModuleParameterText.ModelNumber, ToolTip = ModuleParameterText.ModelNumberToolTip},
            new Parameters{GenericName = "driverID",          SdkType = CmSdkType.StringType,  Writable = false, FriendlyName = ModuleParameterText.DriverId, ToolTip = ModuleParameterText.DriverIdToolTip},
            new Parameters{GenericName = "position",          SdkType = CmSdkType.NumericType, Writable = true,  FriendlyName = ModuleParameterText.Position, ToolTip = ModuleParameterText.PositionAsToolTip},            new Parameters{GenericName = "volume",            SdkType = CmSdkType.NumericType, Writable = true, FriendlyName = ModuleParameterText.Volume, ToolTip = ModuleParameterText.VolumeAsToolTip},            new Parameters{GenericName = "pump",              SdkType = CmSdkType.StringType,  Writable = true,  FriendlyName = ModuleParameterText.Pump, ToolTip = ModuleParameterText.PumpAsToolTip},            new Parameters{GenericName = "temperatureNominal",SdkType = CmSdkType.NumericType, Writable = true,  FriendlyName = ModuleParameterText.TemperatureNominal, ToolTip = ModuleParameterText.TemperatureNominalToolTip},            new Parameters{GenericName = "temperatureValue",  SdkType = CmSdkType.NumericType, Writable = false, FriendlyName = ModuleParameterText.TemperatureValue, ToolTip = ModuleParameterText.TemperatureValueToolTip},            new Parameters{GenericName = "temperatureControl",SdkType = CmSdkType.NumericType, Writable = true,  FriendlyName = ModuleParameterText.TemperatureControl, ToolTip = ModuleParameterText.TemperatureControlToolTip},            new Parameters{GenericName = "firmwareVersion",   SdkType = CmSdkType.StringType,  Writable = false, FriendlyName = ModuleParameterText.FirmwareVersion, ToolTip = ModuleParameterText.FirmwareVersionToolTip},            });


            // Thirteen rows: the identity strings, writable degasser, read-only modelVariant, then
            // lp and nc pairs for flowNominal, pressure, pressureUpperLimit and percentB. Within
            // each pair only pressure is read-only. The pairs differ in GenericName prefix and
            // FriendlyName but share one tooltip. This entry has no plain flowNominal, pressure or
            // percentB row, so a lookup for those names finds nothing here.
            ParamDictionary.Add( "NCS-3500RS", new List<Parameters>{
            new Parameters{GenericName = "serialNumber",      SdkType = CmSdkType.StringType,  Writable = false, FriendlyName = ModuleParameterText.SerialNumber, ToolTip = ModuleParameterText.SerialNumberToolTip},
            new Parameters{GenericName = "moduleType",        SdkType = CmSdkType.StringType,  Writable = false, FriendlyName = ModuleParameterText.ModelNumber, ToolTip = ModuleParameterText.ModelNumberToolTip},
            new Parameters{GenericName = "driverID",          SdkType = CmSdkType.StringType,  Writable = false, FriendlyName = ModuleParameterText.DriverId, ToolTip = ModuleParameterText.DriverIdToolTip},
            new Parameters{GenericName = "degasser",          SdkType = CmSdkType.NumericType, Writable = true,  FriendlyName = ModuleParameterText.Degasser, ToolTip = ModuleParameterText.DegasserToolTip},            new Parameters{GenericName = "modelVariant",      SdkType = CmSdkType.NumericType, Writable = false, FriendlyName = ModuleParameterText.ModelVariant, ToolTip = ModuleParameterText.ModelVariantToolTip},            new Parameters{GenericName = "lpflowNominal",     SdkType = CmSdkType.NumericType, Writable = true,  FriendlyName = ModuleParameterText.LpFlowNominal, ToolTip = ModuleParameterText.FlowNominalToolTip},            new Parameters{GenericName = "ncflowNominal",     SdkType = CmSdkType.NumericType, Writable = true,  FriendlyName = ModuleParameterText.NcFlowNominal, ToolTip = ModuleParameterText.FlowNominalToolTip},            new Parameters{GenericName = "lppressure",        SdkType = CmSdkType.NumericType, Writable = false, FriendlyName = ModuleParameterText.LpPressure, ToolTip = ModuleParameterText.PressureToolTip},            new Parameters{GenericName = "ncpressure",        SdkType = CmSdkType.NumericType, Writable = false, FriendlyName = ModuleParameterText.NcPressure, ToolTip = ModuleParameterText.PressureToolTip},            new Parameters{GenericName = "lppressureUpperLimit",SdkType = CmSdkType.NumericType, Writable = true,  FriendlyName = ModuleParameterText.LpPressureUpperLimit, ToolTip = ModuleParameterText.PressureUpperLimitToolTip},            new Parameters{GenericName = "ncpressureUpperLimit",SdkType = CmSdkType.NumericType, Writable = true,  FriendlyName = ModuleParameterText.NcPressureUpperLimit, ToolTip = ModuleParameterText.PressureUpperLimitToolTip},            new Parameters{GenericName = "lppercentB",        SdkType = CmSdkType.NumericType, Writable = true,  FriendlyName = ModuleParameterText.LpPercentB, ToolTip = ModuleParameterText.PercentBToolTip},            new Parameters{GenericName = "ncpercentB",        SdkType = CmSdkType.NumericType, Writable = true,  FriendlyName = ModuleParameterText.NcPercentB, ToolTip = ModuleParameterText.PercentBToolTip},            });

            // Seventeen rows grouped by SubModuleName: nine under SamplerModule, four under
            // PumpModule, one connected row with SubModuleName left null, and three under
            // ColumnCompartmentModule. temperatureControl and temperatureValue each occur twice,
            // once for SamplerModule and once for ColumnCompartmentModule, so finding a row needs
            // both GenericName and SubModuleName. A search that stops at the first GenericName
            // match returns the SamplerModule row. There is no driverID, pump or
            // pressureUpperLimit row in this entry.
            ParamDictionary.Add( "VN-S10-A", new List<Parameters>{
            new Parameters{GenericName = "serialNumber",      SubModuleName = "SamplerModule",  SdkType = CmSdkType.StringType,  Writable = false, FriendlyName = ModuleParameterText.SerialNumber, ToolTip = ModuleParameterText.SerialNumberToolTip},
            new Parameters{GenericName = "moduleType",        SubModuleName = "SamplerModule",  SdkType = CmSdkType.StringType,  Writable = false, FriendlyName = ModuleParameterText.ModelNumber, ToolTip = ModuleParameterText.ModelNumberToolTip},
            new Parameters{GenericName = "position",          SubModuleName = "SamplerModule",  SdkType = CmSdkType.NumericType, Writable = true,  FriendlyName = ModuleParameterText.Position, ToolTip = ModuleParameterText.PositionAsToolTip},            new Parameters{GenericName = "volume",            SubModuleName = "SamplerModule",  SdkType = CmSdkType.NumericType, Writable = true, FriendlyName = ModuleParameterText.Volume, ToolTip = ModuleParameterText.VolumeAsToolTip},            new Parameters{GenericName = "temperatureNominal",SubModuleName = "SamplerModule",  SdkType = CmSdkType.NumericType, Writable = true,  FriendlyName = ModuleParameterText.TemperatureNominal, ToolTip = ModuleParameterText.TemperatureNominalToolTip},            new Parameters{GenericName = "temperatureValue",  SubModuleName = "SamplerModule",  SdkType = CmSdkType.NumericType, Writable = false, FriendlyName = ModuleParameterText.TemperatureValue, ToolTip = ModuleParameterText.TemperatureValueToolTip},            new Parameters{GenericName = "temperatureControl",SubModuleName = "SamplerModule",  SdkType = CmSdkType.NumericType, Writable = true,  FriendlyName = ModuleParameterText.TemperatureControl, ToolTip = ModuleParameterText.TemperatureControlToolTip},            new Parameters{GenericName = "temperatureAmbient",SubModuleName = "SamplerModule",  SdkType = CmSdkType.NumericType, Writable = false, FriendlyName = ModuleParameterText.TemperatureAmbient, ToolTip = ModuleParameterText.TemperatureAmbientToolTip},            new Parameters{GenericName = "firmwareVersion",   SubModuleName = "SamplerModule",  SdkType = CmSdkType.StringType,  Writable = false, FriendlyName = ModuleParameterText.FirmwareVersion, ToolTip = ModuleParameterText.FirmwareVersionToolTip},            new Parameters{GenericName = "flowNominal",       SubModuleName = "PumpModule",     SdkType = CmSdkType.NumericType, Writable = true,  FriendlyName = ModuleParameterText.FlowNominal, ToolTip = ModuleParameterText.FlowNominalToolTip},            new Parameters{GenericName = "pressure",          SubModuleName = "PumpModule",     SdkType = CmSdkType.NumericType, Writable = false, FriendlyName = ModuleParameterText.Pressure, ToolTip = ModuleParameterText.PressureToolTip},            new Parameters{GenericName = "percentB",          SubModuleName = "PumpModule",     SdkType = CmSdkType.NumericType, Writable = true,  FriendlyName = ModuleParameterText.PercentB, ToolTip = ModuleParameterText.PercentBToolTip},            new Parameters{GenericName = "degasser",          SubModuleName = "PumpModule",     SdkType = CmSdkType.NumericType, Writable = true,  FriendlyName = ModuleParameterText.Degasser, ToolTip = ModuleParameterText.DegasserToolTip},            new Parameters{GenericName = "connected",         SdkType = CmSdkType.NumericType, Writable = true,  FriendlyName = ModuleParameterText.Connected, ToolTip = ModuleParameterText.ConnectedToolTip},            new Parameters{GenericName = "door",              SubModuleName = "ColumnCompartmentModule",         SdkType = CmSdkType.NumericType, Writable = false, FriendlyName = ModuleParameterText.Door, ToolTip = ModuleParameterText.DoorColumChamberToolTip},            new Parameters{GenericName = "temperatureControl",SubModuleName = "ColumnCompartmentModule",         SdkType = CmSdkType.NumericType, Writable = true,  FriendlyName = ModuleParameterText.ColumnTemperatureControl, ToolTip = ModuleParameterText.TemperatureControlToolTip}, 
            new Parameters{GenericName = "temperatureValue",  SubModuleName = "ColumnCompartmentModule",  SdkType = CmSdkType.NumericType, Writable = false, FriendlyName = ModuleParameterText.ColumnTemperatureValue, ToolTip = ModuleParameterText.TemperatureValueToolTip},            });
        }
    }
}
