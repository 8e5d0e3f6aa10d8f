/*
 * Exposes an Instrument over a local named-pipe WCF endpoint so other processes can read and write
 * its method as XML and read its status. CreateServiceHost builds one service object bound to a
 * single Instrument and wraps it in a ServiceHost on the fixed base address; the returned host is
 * not yet opened. The operations return null or false when the instrument or the XML conversion
 * fails, instead of throwing.
 */
using System;

using System.ServiceModel;
using System.ServiceModel.Channels;

using Brimerel.SiiXcalibur.Services;

namespace Brimerel.SiiXcalibur.InstrumentControl.Services
{
    /// <summary>
    /// Single instance mode lets the one pre-built object passed to ServiceHost serve every call.
    /// </summary>
    [ServiceBehavior(Namespace = "Brimerel.SiiXcalibur.Services", InstanceContextMode = InstanceContextMode.Single)]
    class InstrumentControlService : IInstrumentControl
    {
        public const string BaseAddress = @"net.pipe://localhost/Brimerel.SiiXcalibur.Services";
        public const string Address = @"IInstrumentControl";

        readonly Instrument m_instrument;

        private InstrumentControlService(Instrument instrument)
        {
            if (instrument == null)
            {
                throw new ArgumentNullException("No device object provided.");
            }

            m_instrument = instrument;
        }

        public static ServiceHost CreateServiceHost(Instrument instrument)
        {
            var binding = new NetNamedPipeBinding();

            var serviceHost = new ServiceHost(new InstrumentControlService(instrument), new Uri(BaseAddress));
            // The endpoint resolves to the base address plus IInstrumentControl.
            serviceHost.AddServiceEndpoint(typeof(IInstrumentControl), binding, Address);

            return serviceHost;
        }

        public bool SendCommand(Command command)
        {
            return false;
        }

        public string GetMethodXML()
        {
            SiiMethod method;

            if (!m_instrument.GetMethod(out method))
            {
                return null;
            }

            string xml;

            if (!method.WriteXML(out xml))
            {
                return null;
            }

            return xml;
        }

        public bool SendMethodXML(string xml)
        {
            // A null result from ReadXML is treated as a parse failure.
            var method = SiiMethod.ReadXML(xml);

            if (method == null)
            {
                return false;
            }

            return m_instrument.SendMethod(method);
        }

        public SiiStatus GetStatus()
        {
            SiiStatus status;

            if (!m_instrument.GetStatus(out status))
            {
                return null;
            }

            return status;
        }
    }
}
