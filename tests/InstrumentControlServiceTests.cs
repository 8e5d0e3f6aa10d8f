using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.ServiceModel;
using Brimerel.SiiXcalibur.Services;
using Xunit;
using Resources = Brimerel.SiiXcalibur.InstrumentControl.Properties.Resources;

namespace Brimerel.SiiXcalibur.InstrumentControl.Tests
{
    /// <summary>
    /// The WCF instrument control service that the driver's constructor creates and opens. Mono's
    /// client cannot call its net.pipe endpoint, so the operations are called on the host's service
    /// object; another process may hold the pipe address, so the host's state is not asserted.
    /// </summary>
    public class InstrumentControlServiceTests
    {
        [Fact]
        public void Operations_GiveTheMethodXml_TakeGoodXmlAndRefuseBad_AndAnswerCommandsAsWritten()
        {
            using (var driver = new VirtualInstrument())
            {
                IInstrumentControl service = ServiceOf(driver);

                string xml = service.GetMethodXML();
                Assert.IsType<SiiMethod>(SiiMethod.ReadXML(xml));
                Assert.True(service.SendMethodXML(xml));
                Assert.False(service.SendMethodXML(xml.Substring(0, xml.Length / 2)));
                Assert.False(service.SendMethodXML("<Other />"));
                Assert.False(service.SendMethodXML(string.Empty));
                Assert.False(service.SendCommand(new Command()));
                Assert.Equal(string.Empty, service.GetStatus().Text);
            }
        }

        [Fact]
        public void GetStatus_GivesTheStatusTextTheDriverSet_WhenARequiredServiceDoesNotStart()
        {
            string settings = Path.Combine(Path.GetDirectoryName(typeof(VirtualInstrument).Assembly.Location), "SiiXcalibur.config");
            string original = File.ReadAllText(settings);
            try
            {
                File.WriteAllText(settings, original.Replace("key=\"SqlServiceName\" value=\"\"", "key=\"SqlServiceName\" value=\"SiiXcaliburTestsNoSuchService\""));
                Driver.SetDeviceType(Common.XcaliburDeviceType.InternalAutosampler);
                using (var driver = new VirtualInstrument())
                {
                    Assert.True(driver.Initialize());

                    Assert.Equal(VirInstStatus.Error, driver.GetStatus());
                    Assert.Equal(Resources.DataVaultConnectionFail, ServiceOf(driver).GetStatus().Text);
                }
            }
            finally
            {
                File.WriteAllText(settings, original);
            }
        }

        /// <summary>The service object of the driver's WCF host (no entry point exposes the host).</summary>
        private static IInstrumentControl ServiceOf(VirtualInstrument driver)
        {
            var hosts = (List<ServiceHost>)typeof(VirtualInstrument).GetField("m_Hosts", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(driver);
            return Assert.Single(hosts).SingletonInstance as IInstrumentControl;
        }
    }
}
