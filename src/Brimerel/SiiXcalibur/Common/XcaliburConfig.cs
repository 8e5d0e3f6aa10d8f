using System;
using System.Globalization;
using Microsoft.Win32;

namespace Brimerel.SiiXcalibur.Common
{
    /// <summary>
    /// The device configuration the data system host keeps for this driver in the registry
    /// (HKEY_CURRENT_USER\Software\Brimerel\SiiXcalibur\InstrumentControl).
    /// </summary>
    public class XcaliburConfig
    {
        #region Member Variables

        private static readonly string s_RegistryKeyName = @"Software\Brimerel\SiiXcalibur\InstrumentControl";
        private static readonly string s_DeviceTypeValueName = "DeviceType";

        #endregion

        #region Constructors

        private XcaliburConfig(XcaliburDeviceType deviceType)
        {
            DeviceType = deviceType;
        }

        #endregion

        #region Properties

        /// <summary>
        /// How injections are made: by the LC's internal autosampler or by an external one.
        /// </summary>
        public XcaliburDeviceType DeviceType { get; }

        #endregion

        #region Methods

        /// <summary>
        /// Reads the configuration from the registry. The value DeviceType holds the name or the
        /// number of an <see cref="XcaliburDeviceType"/> member; when the key or value is missing
        /// or names no member, the device type is <see cref="XcaliburDeviceType.InternalAutosampler"/>.
        /// </summary>
        /// <returns>The configuration read.</returns>
        public static XcaliburConfig ReadFromRegistry()
        {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(s_RegistryKeyName))
            {
                string value = Convert.ToString(key?.GetValue(s_DeviceTypeValueName), CultureInfo.InvariantCulture);
                if (Enum.TryParse(value, true, out XcaliburDeviceType deviceType) && Enum.IsDefined(typeof(XcaliburDeviceType), deviceType))
                {
                    return new XcaliburConfig(deviceType);
                }
                return new XcaliburConfig(XcaliburDeviceType.InternalAutosampler);
            }
        }

        #endregion
    }
}
