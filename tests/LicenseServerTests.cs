/*
 * Each test writes Settings.xml into a shared folder with a chosen product key and deletes
 * NCPAWServer.bin, opens a fresh host through Program.CreateHost, and then calls it over duplex
 * net.tcp channels as a manager (IPAWManager) or a client (IPAWServer), with Notices as the
 * callback object. xUnit builds a new instance for each test and calls Dispose afterwards, which
 * aborts that test's host so the next one can reopen the same address. The tests share the folder,
 * port 48802, Console output and the event-log files, so the assembly attribute runs them one at a
 * time.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.ServiceModel;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GarsaNex.PAW.LicenseServer.Tests
{
    /// <summary>
    /// The server as the start hosts it, never activated, talked to over net.tcp as clients and managers do
    /// </summary>
    public class LicenseServerTests : IDisposable
    {
        /// <summary>
        /// Tests write Settings.xml here and check NCPAWServer.bin here, so the server under test
        /// is expected to use this folder.
        /// </summary>
        private const string Folder = "/usr/share/GarsaNex/PAW Server/";
        /// <summary>
        /// Ten characters long: the row that appends "0" gives eleven, which draws the "must be 10
        /// characters long" error.
        /// </summary>
        private const string ProductKey = "PRODUCTKEY";
        private PAWServer server;
        private ServiceHost host;

        /// <summary>
        /// With no synchronization context, callbacks run on WCF's own threads, so ServerStopped
        /// can set the event while the test thread is blocked in Wait.
        /// </summary>
        [CallbackBehavior(UseSynchronizationContext = false, ConcurrencyMode = ConcurrencyMode.Multiple)]
        private class Notices : IPAWCallBackManager, IPAWCallBack
        {
            /// <summary>
            /// Once set, it stays set, so a notice that arrives before Wait starts is still seen.
            /// </summary>
            public readonly ManualResetEventSlim Stopped = new ManualResetEventSlim();

            public void ClientsChanges(string message)
            {
            }

            public void ServerStopped()
            {
                Stopped.Set();
            }
        }

        /// <summary>
        /// The template from the output folder must contain an empty "&lt;Key&gt;&lt;/Key&gt;"
        /// exactly; otherwise Replace changes nothing and the key is not set. CreateDirectory runs
        /// first because File.Delete throws on a missing folder, though not on a missing file.
        /// </summary>
        private void Start(string key)
        {
            Directory.CreateDirectory(Folder);
            File.Delete(Folder + "NCPAWServer.bin");
            File.WriteAllText(Folder + "Settings.xml", File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Settings.xml")).Replace("<Key></Key>", "<Key>" + key + "</Key>"));
            server = new PAWServer();
            host = Program.CreateHost(server);
            host.Open();
        }

        private T Channel<T>(string endpoint, Notices notices = null)
        {
            return new DuplexChannelFactory<T>(new InstanceContext(notices ?? new Notices()), new NetTcpBinding(SecurityMode.None), host.BaseAddresses[0] + endpoint).CreateChannel();
        }

        private IPAWManager Manager(string ipAddress, Notices notices = null)
        {
            IPAWManager manager = Channel<IPAWManager>("PAWManager", notices);
            // A manager whose Subscribe returns false fails the test here.
            Assert.True(manager.Subscribe(ipAddress));
            return manager;
        }

        private static int LogEntries(string text)
        {
            // The variable must have the form "local:<folder>"; if it is unset, Substring throws
            // on null.
            string folder = Environment.GetEnvironmentVariable("MONO_EVENTLOG_TYPE").Substring("local:".Length);
            // Counts files rather than occurrences, so a count rises only when the text lands in a
            // file that did not hold it before.
            return Directory.GetFiles(folder, "*.log", SearchOption.AllDirectories).Count(f => File.ReadAllText(f).Contains(text));
        }

        public void Dispose()
        {
            // Abort does not wait for open channels. The null check covers a test that failed
            // before Start assigned the host.
            host?.Abort();
        }

        [Fact]
        public void StartHostsOnLocalhostAndStopNotifiesSubscribedManagersOnly()
        {
            Start(string.Empty);
            // The address comes from server.GetUri().
            Assert.Equal(new Uri("net.tcp://localhost:48802/"), host.BaseAddresses[0]);
            Notices subscribed = new Notices();
            Notices unsubscribed = new Notices();
            Manager("127.0.0.2", subscribed);
            // This manager subscribes and then unsubscribes, so it serves as the control that must
            // get no notice.
            Manager("127.0.0.3", unsubscribed).UnSubscribe("127.0.0.3");
            Thread.Sleep(500);

            // Called on the server object directly, as Main does, rather than through a channel.
            server.ServerStopped();

            Assert.True(subscribed.Stopped.Wait(10000));
            // A one-second wait with no notice is taken as proof that the unsubscribed manager was
            // skipped.
            Assert.False(unsubscribed.Stopped.Wait(1000));
        }

        [Fact]
        public void UnlicensedServerAnswersNoLicence()
        {
            Start(string.Empty);
            IPAWManager manager = Manager("127.0.0.2");

            Assert.Equal("Not Specified", manager.GetLicenseType());
            // -1 stands for no remaining days and no allowed clients when there is no licence.
            Assert.Equal(-1, manager.GetRemainDays());
            Assert.Equal(-1, manager.GetNumberOfAllowClients());
        }

        [Fact]
        public void GetProductAnswersTheKeyInSettings()
        {
            Start(ProductKey);

            Assert.Equal(ProductKey, Manager("127.0.0.2").GetProduct());
        }

        [Fact]
        public void GetSystemInfoAnswersThisMachinesIds()
        {
            Start(string.Empty);

            string info = Manager("127.0.0.2").GetSystemInfo();

            Assert.Matches("^[0-9]{42}$", info);
            // Splits the 42 digits into three 14-digit parts at offsets 0, 14 and 28. It fails
            // only when all three parts are equal, which the message takes to mean no id was read.
            Assert.False(info.Substring(0, 14) == info.Substring(14, 14) && info.Substring(14, 14) == info.Substring(28), "no id was read: " + info);
        }

        [Theory]
        [InlineData("", "Invalid product key in ini file")]
        [InlineData(ProductKey, "The activation key is not valid")]
        public void IsActivateRefusesWithoutKeys(string key, string expectedError)
        {
            // With an empty key the ini-file check fails first. With a key but no stored
            // activation key, the activation-key check fails instead.
            Start(key);
            string error;

            Assert.False(Manager("127.0.0.2").IsActivate(out error));
            Assert.Equal(expectedError, error);
        }

        [Theory]
        [InlineData("SHORT", "", "Invalid product key")]
        [InlineData(ProductKey + "0", "00000000000000000000000000000000000", "Invalid product key in ini file. Key must be 10 characters long.")]
        [InlineData(ProductKey, "", "Invalid product key OR activation key")]
        [InlineData(ProductKey, "0123456789", "Invalid activation key size")]
        [InlineData(ProductKey, "00000000000000000000000000000000000", "Invalid checksum for validation key")]
        [InlineData(ProductKey, "23760000000000000000000000000000000", "Invalid validation key format")]
        public void ActivationByEmailRefusesWrongKeysAndStoresNothing(string productKey, string activationKey, string expectedError)
        {
            // The Settings key is left empty, so the keys under test arrive only as arguments. The
            // snapshot taken next shows that a refusal writes nothing.
            Start(string.Empty);
            string settings = File.ReadAllText(Folder + "Settings.xml");
            string error;

            Assert.False(Manager("127.0.0.2").ActivationByEmail(productKey, activationKey, out error));
            Assert.Equal(expectedError, error);
            Assert.Equal(settings, File.ReadAllText(Folder + "Settings.xml"));
            Assert.False(File.Exists(Folder + "NCPAWServer.bin"));
        }

        [Fact]
        public void ActivationByInternetIsRefusedByTheActivationServer()
        {
            StringWriter standIn = new StringWriter();
            Console.SetOut(standIn);
            new Thread(() => ActivationServer.Program.Main(new[] { "48880" })) { IsBackground = true }.Start();
            WebRequest.DefaultWebProxy = new WebProxy("http://localhost:48880");
            Start(string.Empty);
            IPAWManager manager = Manager("127.0.0.2");
            string error;

            Assert.False(manager.ActivationByInternet(ProductKey, out error));
            Assert.NotEmpty(error);
            Assert.Contains("app=00002 sys=" + ProductKey + manager.GetSystemInfo(), standIn.ToString());
            string settings = File.ReadAllText(Folder + "Settings.xml");
            Assert.Contains("<Key></Key>", settings);
            Assert.Contains("<ActivationKey></ActivationKey>", settings);
            // The refusal stored no key and no activation key, so the server is still not
            // activated.
            Assert.False(manager.IsActivate(out error));
        }

        [Fact]
        public void ClientIsRefusedWhileUnlicensed()
        {
            Start(string.Empty);
            IPAWManager manager = Manager("127.0.0.2");
            IPAWServer client = Channel<IPAWServer>("PAWServer");
            int? licenseType;
            int? remainDays;

            Assert.False(client.Connect(new Client { IpAddress = "127.0.0.5", Name = "client" }, out licenseType, out remainDays));
            // KeepConnection for an address that never connected, and Disconnect for a refused
            // one, must complete without a fault.
            client.KeepConnection("127.0.0.6");
            client.Disconnect("127.0.0.5");

            Assert.Empty(manager.GetClients());
            // A fresh channel is refused too, so the first refusal left no state that admits the
            // address.
            Assert.False(Channel<IPAWServer>("PAWServer").Connect(new Client { IpAddress = "127.0.0.5" }, out licenseType, out remainDays));
        }

        [Fact]
        public void EventLogKeepsErrorsAndManagerConnections()
        {
            Start(string.Empty);
            // Counts are taken before the calls, so entries left from earlier runs do not matter.
            int connections = LogEntries("Manager ip: 127.0.0.7\tStatus: Connected");
            int errors = LogEntries("Invalid activation key size");
            string error;

            // A ten-character activation key draws "Invalid activation key size", which is
            // expected to reach the log once, next to the Subscribe connection entry.
            Manager("127.0.0.7").ActivationByEmail(ProductKey, "0123456789", out error);

            Assert.Equal(connections + 1, LogEntries("Manager ip: 127.0.0.7\tStatus: Connected"));
            Assert.Equal(errors + 1, LogEntries("Invalid activation key size"));
        }
    }
}
