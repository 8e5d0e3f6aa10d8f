namespace Brimerel.SiiXcalibur.InstrumentControl.VIExtension
{
    using System.Collections.Generic;

    using BrimerelFisher.Agent.VIExtDataContract;

    using TNGVIExtDataContracts;

    /// <summary>
    /// Module parameter table.
    /// </summary>
    internal static class ModuleTable
    {
        /// <summary>
        /// Maps a module model code to its device category, module type, model and display name.
        /// Lookups match the exact string with the default case-sensitive comparer, so a code in
        /// another case or without its suffix is not found. Adding a key that is already present
        /// throws when the class is first used, so each code may appear only once. The dictionary
        /// is public and writable, so entries added or removed at runtime affect every caller in
        /// the process.
        /// </summary>
        public static readonly Dictionary<string, Parameters> ViExtensionDeviceTypes = new Dictionary<string, Parameters>()
        {
            // Vanquish LC parameters
            { "VC-P32-A", new Parameters() { AdaptType = DeviceInfo.DeviceType.Pump,     GssType = GHModuleType.LC, GssModel = GHLCModel.Other,       FriendlyName = ModuleParameterText.VanquishDualPump,                         IsGss = false } },
            { "VC-P33-A", new Parameters() { AdaptType = DeviceInfo.DeviceType.Pump,     GssType = GHModuleType.LC, GssModel = GHLCModel.Other,       FriendlyName = ModuleParameterText.VanquishDualPump,                         IsGss = false } },
            { "VC-D40-A", new Parameters() { AdaptType = DeviceInfo.DeviceType.UvVis,    GssType = GHModuleType.LC, GssModel = GHLCModel.Other,       FriendlyName = ModuleParameterText.VanquishVariableWavelengthDetector,       IsGss = false } },
            { "VC-P10-A", new Parameters() { AdaptType = DeviceInfo.DeviceType.Pump,     GssType = GHModuleType.LC, GssModel = GHLCModel.Other,       FriendlyName = ModuleParameterText.VanquishBinaryPump,                       IsGss = false } },
            { "VC-P20-A", new Parameters() { AdaptType = DeviceInfo.DeviceType.Pump,     GssType = GHModuleType.LC, GssModel = GHLCModel.Other,       FriendlyName = ModuleParameterText.VanquishQuaternaryPump,                   IsGss = false } },
            { "VC-P21-A", new Parameters() { AdaptType = DeviceInfo.DeviceType.Pump,     GssType = GHModuleType.LC, GssModel = GHLCModel.Other,       FriendlyName = ModuleParameterText.VanquishQuaternaryPump,                   IsGss = false } },

            { "VF-A10-A", new Parameters() { AdaptType = DeviceInfo.DeviceType.AS,       GssType = GHModuleType.LC, GssModel = GHLCModel.Other,       FriendlyName = ModuleParameterText.VanquishAutosampler,                      IsGss = false } },
            { "VF-A40-A", new Parameters() { AdaptType = DeviceInfo.DeviceType.AS,       GssType = GHModuleType.LC, GssModel = GHLCModel.Other,       FriendlyName = ModuleParameterText.VanquishAutosampler,                      IsGss = false } },
            { "VF-D11-A", new Parameters() { AdaptType = DeviceInfo.DeviceType.Lamp,     GssType = GHModuleType.LC, GssModel = GHLCModel.Other,       FriendlyName = ModuleParameterText.VanquishDiodeArrayDetector,               IsGss = false } },
            { "VF-D20-A", new Parameters() { AdaptType = DeviceInfo.DeviceType.Analog,   GssType = GHModuleType.LC, GssModel = GHLCModel.Other,       FriendlyName = ModuleParameterText.VanquishChargedAerosolDetector,           IsGss = false } },
            { "VF-D40-A", new Parameters() { AdaptType = DeviceInfo.DeviceType.UvVis,    GssType = GHModuleType.LC, GssModel = GHLCModel.Other,       FriendlyName = ModuleParameterText.VanquishVariableWavelengthDetector,       IsGss = false } },
            { "VF-D50-A", new Parameters() { AdaptType = DeviceInfo.DeviceType.Analog,   GssType = GHModuleType.LC, GssModel = GHLCModel.Other,       FriendlyName = ModuleParameterText.VanquishFluorescenceDetector,             IsGss = false } },
            { "VF-D51-A", new Parameters() { AdaptType = DeviceInfo.DeviceType.Analog,   GssType = GHModuleType.LC, GssModel = GHLCModel.Other,       FriendlyName = ModuleParameterText.VanquishFluorescenceDetector,             IsGss = false } },
            { "VF-P10-A", new Parameters() { AdaptType = DeviceInfo.DeviceType.Pump,     GssType = GHModuleType.LC, GssModel = GHLCModel.Other,       FriendlyName = ModuleParameterText.VanquishBinaryPump,                       IsGss = false } },
            { "VF-P20-A", new Parameters() { AdaptType = DeviceInfo.DeviceType.Pump,     GssType = GHModuleType.LC, GssModel = GHLCModel.Other,       FriendlyName = ModuleParameterText.VanquishQuaternaryPump,                   IsGss = false } },
            { "VF-P32-A", new Parameters() { AdaptType = DeviceInfo.DeviceType.Pump,     GssType = GHModuleType.LC, GssModel = GHLCModel.Other,       FriendlyName = ModuleParameterText.VanquishDualPump,                         IsGss = false } },

            { "VH-A10-A", new Parameters() { AdaptType = DeviceInfo.DeviceType.AS,       GssType = GHModuleType.LC, GssModel = GHLCModel.Other,       FriendlyName = ModuleParameterText.VanquishAutosampler,                      IsGss = false } },
            { "VH-A40-A", new Parameters() { AdaptType = DeviceInfo.DeviceType.AS,       GssType = GHModuleType.LC, GssModel = GHLCModel.Other,       FriendlyName = ModuleParameterText.VanquishAutosampler,                      IsGss = false } },
            { "VH-C10-A", new Parameters() { AdaptType = DeviceInfo.DeviceType.Oven,     GssType = GHModuleType.LC, GssModel = GHLCModel.Other,       FriendlyName = ModuleParameterText.VanquishColumnCompartment,                IsGss = false } },
            { "VH-D10-A", new Parameters() { AdaptType = DeviceInfo.DeviceType.Lamp,     GssType = GHModuleType.LC, GssModel = GHLCModel.Other,       FriendlyName = ModuleParameterText.VanquishDiodeArrayDetector,               IsGss = false } },
            { "VH-D20-A", new Parameters() { AdaptType = DeviceInfo.DeviceType.Analog,   GssType = GHModuleType.LC, GssModel = GHLCModel.Other,       FriendlyName = ModuleParameterText.VanquishChargedAerosolDetector,           IsGss = false } },
            { "VH-P10-A", new Parameters() { AdaptType = DeviceInfo.DeviceType.Pump,     GssType = GHModuleType.LC, GssModel = GHLCModel.Other,       FriendlyName = ModuleParameterText.VanquishBinaryPump,                       IsGss = false } },

            { "VN-C10-A", new Parameters() { AdaptType = DeviceInfo.DeviceType.Oven,     GssType = GHModuleType.LC, GssModel = GHLCModel.Other,       FriendlyName = ModuleParameterText.VanquishColumnCompartmentNano,            IsGss = false } },
            { "VN-P10-A", new Parameters() { AdaptType = DeviceInfo.DeviceType.Pump,     GssType = GHModuleType.LC, GssModel = GHLCModel.Other,       FriendlyName = ModuleParameterText.VanquishBinaryPumpNano,                   IsGss = false } },
            { "VN-A10-A", new Parameters() { AdaptType = DeviceInfo.DeviceType.AS,       GssType = GHModuleType.LC, GssModel = GHLCModel.Other,       FriendlyName = ModuleParameterText.VanquishAutosamplerNano,                  IsGss = false } },

            { "VR-P32-A", new Parameters() { AdaptType = DeviceInfo.DeviceType.Pump,     GssType = GHModuleType.LC, GssModel = GHLCModel.Other,       FriendlyName = ModuleParameterText.VanquishDualPump,                         IsGss = false } },

            // UHPLC Parameters
            { "DGP-3600A", new Parameters() { AdaptType = DeviceInfo.DeviceType.Pump,    GssType = GHModuleType.LC, GssModel = GHLCModel.Other,       FriendlyName = ModuleParameterText.DGP3600Pump,                              IsGss = false } },
            { "DGP-3600BM", new Parameters() { AdaptType = DeviceInfo.DeviceType.Pump,   GssType = GHModuleType.LC, GssModel = GHLCModel.Other,       FriendlyName = ModuleParameterText.DGP3600BMPump,                            IsGss = false } },
            { "DGP-3600RS", new Parameters() { AdaptType = DeviceInfo.DeviceType.Pump,   GssType = GHModuleType.LC, GssModel = GHLCModel.Other,       FriendlyName = ModuleParameterText.DGP3600RSPump,                            IsGss = false } },
            { "DGP-3600SD", new Parameters() { AdaptType = DeviceInfo.DeviceType.Pump,   GssType = GHModuleType.LC, GssModel = GHLCModel.Other,       FriendlyName = ModuleParameterText.DGP3600SDPump,                            IsGss = false } },

            { "HPG-3200", new Parameters() { AdaptType = DeviceInfo.DeviceType.Pump,     GssType = GHModuleType.LC, GssModel = GHLCModel.Other,       FriendlyName = ModuleParameterText.HPG3x00Pump,                              IsGss = false } },
            { "HPG-3200BX", new Parameters() { AdaptType = DeviceInfo.DeviceType.Pump,   GssType = GHModuleType.LC, GssModel = GHLCModel.Other,       FriendlyName = ModuleParameterText.HPG3200BXPump,                            IsGss = false } },
            { "HPG-3200P", new Parameters() { AdaptType = DeviceInfo.DeviceType.Pump,    GssType = GHModuleType.LC, GssModel = GHLCModel.Other,       FriendlyName = ModuleParameterText.HPG3x00Pump,                              IsGss = false } },
            { "HPG-3200RS", new Parameters() { AdaptType = DeviceInfo.DeviceType.Pump,   GssType = GHModuleType.LC, GssModel = GHLCModel.Other,       FriendlyName = ModuleParameterText.HPG3x00RSPump,                            IsGss = false } },
            { "HPG-3200SD", new Parameters() { AdaptType = DeviceInfo.DeviceType.Pump,   GssType = GHModuleType.LC, GssModel = GHLCModel.Other,       FriendlyName = ModuleParameterText.HPG3x00SDPump,                            IsGss = false } },

            { "HPG-3400", new Parameters() { AdaptType = DeviceInfo.DeviceType.Pump,     GssType = GHModuleType.LC, GssModel = GHLCModel.Other,       FriendlyName = ModuleParameterText.HPG3x00Pump,                              IsGss = false } },
            { "HPG-3400RS", new Parameters() { AdaptType = DeviceInfo.DeviceType.Pump,   GssType = GHModuleType.LC, GssModel = GHLCModel.Other,       FriendlyName = ModuleParameterText.HPG3x00RSPump,                            IsGss = false } },
            { "HPG-3400SD", new Parameters() { AdaptType = DeviceInfo.DeviceType.Pump,   GssType = GHModuleType.LC, GssModel = GHLCModel.Other,       FriendlyName = ModuleParameterText.HPG3x00SDPump,                            IsGss = false } },

            { "LPG-3400A", new Parameters() { AdaptType = DeviceInfo.DeviceType.Pump,    GssType = GHModuleType.LC, GssModel = GHLCModel.Other,       FriendlyName = ModuleParameterText.LPG3x00Pump,                              IsGss = false } },
            { "LPG-3400RS", new Parameters() { AdaptType = DeviceInfo.DeviceType.Pump,   GssType = GHModuleType.LC, GssModel = GHLCModel.Other,       FriendlyName = ModuleParameterText.LPG3400RSPump,                            IsGss = false } },
            { "LPG-3400BM", new Parameters() { AdaptType = DeviceInfo.DeviceType.Pump,   GssType = GHModuleType.LC, GssModel = GHLCModel.Other,       FriendlyName = ModuleParameterText.LPG3400BMPump,                            IsGss = false } },
            { "LPG-3400SD", new Parameters() { AdaptType = DeviceInfo.DeviceType.Pump,   GssType = GHModuleType.LC, GssModel = GHLCModel.Other,       FriendlyName = ModuleParameterText.LPG3400SDPump,                            IsGss = false } },
            { "LPG-3400XRS", new Parameters() { AdaptType = DeviceInfo.DeviceType.Pump,  GssType = GHModuleType.LC, GssModel = GHLCModel.Other,       FriendlyName = ModuleParameterText.LPG3400XRSPump,                           IsGss = false } },
            { "LPG-3x00", new Parameters() { AdaptType = DeviceInfo.DeviceType.Pump,     GssType = GHModuleType.LC, GssModel = GHLCModel.Other,       FriendlyName = ModuleParameterText.DGP3600Pump,                              IsGss = false } },

            { "NCP-3200RS", new Parameters() { AdaptType = DeviceInfo.DeviceType.Pump,   GssType = GHModuleType.LC, GssModel = GHLCModel.Other,       FriendlyName = ModuleParameterText.NCP3200RSNanoCapPump,                     IsGss = false } },
            { "NCS-3500RS", new Parameters() { AdaptType = DeviceInfo.DeviceType.Pump,   GssType = GHModuleType.LC, GssModel = GHLCModel.Other,       FriendlyName = ModuleParameterText.NCS3500RSNanoCapSystem,                   IsGss = false } },

            { "TCC-3000", new Parameters() { AdaptType = DeviceInfo.DeviceType.Oven,     GssType = GHModuleType.LC, GssModel = GHLCModel.Other,       FriendlyName = ModuleParameterText.TCC3x00RSColumnCompartment,               IsGss = false } },
            { "TCC-3100", new Parameters() { AdaptType = DeviceInfo.DeviceType.Oven,     GssType = GHModuleType.LC, GssModel = GHLCModel.Other,       FriendlyName = ModuleParameterText.TCC3x00RSColumnCompartment,               IsGss = false } },
            { "TCC-3200", new Parameters() { AdaptType = DeviceInfo.DeviceType.Oven,     GssType = GHModuleType.LC, GssModel = GHLCModel.Other,       FriendlyName = ModuleParameterText.TCC3x00RSColumnCompartment,               IsGss = false } },

            { "VWD-3100", new Parameters() { AdaptType = DeviceInfo.DeviceType.UvVis,    GssType = GHModuleType.LC, GssModel = GHLCModel.Other,       FriendlyName = ModuleParameterText.VWD3x00RSDetector,                        IsGss = false } },
            { "VWD-3400", new Parameters() { AdaptType = DeviceInfo.DeviceType.UvVis,    GssType = GHModuleType.LC, GssModel = GHLCModel.Other,       FriendlyName = ModuleParameterText.VWD3x00RSDetector,                        IsGss = false } },

            { "WPS-3000", new Parameters() { AdaptType = DeviceInfo.DeviceType.AS,       GssType = GHModuleType.LC, GssModel = GHLCModel.RSLCNano,    FriendlyName = ModuleParameterText.WPS3000Autosampler,                       IsGss = false } },
            { "DAD-3000RS", new Parameters() { AdaptType = DeviceInfo.DeviceType.Lamp,   GssType = GHModuleType.LC, GssModel = GHLCModel.Other,       FriendlyName = ModuleParameterText.DAD3000RSDetector,                        IsGss = false } },
            { "DAD-3000", new Parameters() { AdaptType = DeviceInfo.DeviceType.Lamp,     GssType = GHModuleType.LC, GssModel = GHLCModel.Other,       FriendlyName = ModuleParameterText.DAD3000RSDetector,                        IsGss = false } },

            { "FLM-3100", new Parameters() { AdaptType = DeviceInfo.DeviceType.Analog,   GssType = GHModuleType.LC, GssModel = GHLCModel.Other,       FriendlyName = ModuleParameterText.FLM3X00FlowManager,                       IsGss = false } },
            { "FLM-3200", new Parameters() { AdaptType = DeviceInfo.DeviceType.Analog,   GssType = GHModuleType.LC, GssModel = GHLCModel.Other,       FriendlyName = ModuleParameterText.FLM3X00FlowManager,                       IsGss = false } },
            { "FLM-3300", new Parameters() { AdaptType = DeviceInfo.DeviceType.Analog,   GssType = GHModuleType.LC, GssModel = GHLCModel.Other,       FriendlyName = ModuleParameterText.FLM3X00FlowManager,                       IsGss = false } },

            // Gateshead
            { "VN-S10-A", new Parameters() { AdaptType = DeviceInfo.DeviceType.AS,       GssType = GHModuleType.LC, GssModel = GHLCModel.GatesheadLC, FriendlyName = ModuleParameterText.VanquishNeo,                              IsGss = true} }
        };

        /// <summary>
        /// One row of the module table. Several codes may point to rows with the same values, but
        /// each row is a separate mutable object, so changing one row does not change the others.
        /// </summary>
        public class Parameters
        {
            /// <summary>
            /// Display name; several model codes share one name.
            /// </summary>
            public string FriendlyName { get; set; }
            /// <summary>
            /// Device category reported for the module.
            /// </summary>
            public DeviceInfo.DeviceType AdaptType { get; set; }
            /// <summary>
            /// Every row in the table uses the LC module type.
            /// </summary>
            public GHModuleType GssType { get; set; }
            /// <summary>
            /// Every row uses Other except the WPS-3000 and VN-S10-A rows.
            /// </summary>
            public GHLCModel GssModel { get; set; }
            /// <summary>
            /// True only for the VN-S10-A row; every other row is false.
            /// </summary>
            public bool IsGss { get; set; }
        }
    }
}
