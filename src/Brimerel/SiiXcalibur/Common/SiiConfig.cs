using System;
using System.Configuration;
using System.Globalization;
using System.IO;
using System.ServiceProcess;
using Microsoft.Win32;

namespace Brimerel.SiiXcalibur.Common
{
    /// <summary>
    /// The driver's settings, read from the settings file SiiXcalibur.config beside the driver
    /// (an appSettings list of key/value pairs), and the starting of the Windows services the
    /// instrument system needs.
    /// </summary>
    public class SiiConfig
    {
        #region Member Variables

        private static readonly string s_ConfigurationFileName = "SiiXcalibur.config";
        private static readonly TimeSpan s_ServiceStartTimeout = TimeSpan.FromSeconds(60);
        private static readonly int s_AutomaticStart = 2;

        private readonly string m_SqlServiceName;
        private readonly string m_InstrumentServiceName;

        #endregion

        #region Constructors

        private SiiConfig(KeyValueConfigurationCollection settings)
        {
            InstrumentSystemUri = settings["InstrumentSystemUri"]?.Value ?? string.Empty;
            UserName = settings["UserName"]?.Value ?? string.Empty;
            Password = settings["Password"]?.Value ?? string.Empty;
            string queueSize = settings["InjectionQueueSize"]?.Value;
            InjectionQueueSize = queueSize.IsNullOrEmpty() ? 0 : uint.Parse(queueSize, CultureInfo.InvariantCulture);
            m_SqlServiceName = settings["SqlServiceName"]?.Value;
            m_InstrumentServiceName = settings["InstrumentServiceName"]?.Value;
        }

        #endregion

        #region Properties

        /// <summary>
        /// The status text set when the driver terminates on an unhandled exception.
        /// </summary>
        public static string Termination => "Terminated";

        /// <summary>
        /// URI of the instrument system in the instrument service host.
        /// </summary>
        public string InstrumentSystemUri { get; }

        /// <summary>
        /// User name to sign in to the instrument service host with.
        /// </summary>
        public string UserName { get; }

        /// <summary>
        /// Password to sign in to the instrument service host with.
        /// </summary>
        public string Password { get; }

        /// <summary>
        /// Number of injections to queue ahead; 0 when not set, meaning the driver's default.
        /// </summary>
        public uint InjectionQueueSize { get; }

        #endregion

        #region Methods

        /// <summary>
        /// Reads the settings file SiiXcalibur.config from the folder of the driver assembly.
        /// </summary>
        /// <returns>The settings read.</returns>
        /// <exception cref="FileNotFoundException">The settings file is not there.</exception>
        public static SiiConfig ReadConfiguration()
        {
            string path = Path.Combine(Path.GetDirectoryName(typeof(SiiConfig).Assembly.Location), s_ConfigurationFileName);
            if (!File.Exists(path))
            {
                throw new FileNotFoundException("Settings file not found", path);
            }
            var map = new ExeConfigurationFileMap { ExeConfigFilename = path };
            Configuration configuration = ConfigurationManager.OpenMappedExeConfiguration(map, ConfigurationUserLevel.None);
            return new SiiConfig(configuration.AppSettings.Settings);
        }

        /// <summary>
        /// Makes the SQL server service named in the settings automatic and starts it; does
        /// nothing when the settings name no such service.
        /// </summary>
        /// <exception cref="Exception">The service is not installed or does not start in time.</exception>
        public static void StartSqlService()
        {
            StartService(ReadConfiguration().m_SqlServiceName);
        }

        /// <summary>
        /// Makes the instrument service named in the settings automatic and starts it; does
        /// nothing when the settings name no such service.
        /// </summary>
        /// <exception cref="Exception">The service is not installed or does not start in time.</exception>
        public static void StartInstrumentService()
        {
            StartService(ReadConfiguration().m_InstrumentServiceName);
        }

        private static void StartService(string serviceName)
        {
            if (serviceName.IsNullOrEmpty())
            {
                return;
            }
            // The start type lives in the service's registry key; 2 is automatic start.
            string keyName = @"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Services\" + serviceName;
            if (!(Registry.GetValue(keyName, "Start", null) is int startType))
            {
                throw new InvalidOperationException("Service \"" + serviceName + "\" is not installed");
            }
            if (startType != s_AutomaticStart)
            {
                Registry.SetValue(keyName, "Start", s_AutomaticStart, RegistryValueKind.DWord);
            }
            using (var controller = new ServiceController(serviceName))
            {
                if (controller.Status == ServiceControllerStatus.Running)
                {
                    return;
                }
                if (controller.Status != ServiceControllerStatus.StartPending)
                {
                    controller.Start();
                }
                controller.WaitForStatus(ServiceControllerStatus.Running, s_ServiceStartTimeout);
            }
        }

        #endregion
    }
}
