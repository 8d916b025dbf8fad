using System;
using System.ServiceModel;
using System.Threading;

namespace GarsaNex.PAW.LicenseServer
{
    /// <summary>
    /// Self-hosts the license server on net.tcp until Enter is pressed
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Host the one server instance at its Uri, with endpoints for clients and managers
        /// </summary>
        /// <param name="server"></param>
        /// <returns></returns>
        public static ServiceHost CreateHost(PAWServer server)
        {
            NetTcpBinding binding = new NetTcpBinding(SecurityMode.None);
            ServiceHost host = new ServiceHost(server, new Uri(server.GetUri()));
            host.AddServiceEndpoint(typeof(IPAWServer), binding, "PAWServer");
            host.AddServiceEndpoint(typeof(IPAWManager), binding, "PAWManager");
            return host;
        }

        public static void Main()
        {
            PAWServer server = new PAWServer();
            ServiceHost host = CreateHost(server);
            host.Open();
            Console.WriteLine("Listening on {0} (PAWServer, PAWManager). Press Enter to stop.", host.BaseAddresses[0]);
            Console.ReadLine();
            server.ServerStopped();
            //Let the stop notices reach clients and managers before the host closes
            Thread.Sleep(2000);
            host.Close();
        }
    }
}
