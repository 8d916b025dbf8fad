/*
 * Runs as a single WCF service instance that answers license queries, admits client connections up
 * to the licensed count, and pushes status changes to subscribed manager applications. License
 * queries and activation calls go through one LicenseManager, and the static IsActive flag they
 * set decides whether Connect admits anyone. Connected clients are tracked twice: by callback
 * channel in clients, and as one Client record per IP in ClientsList, whose entries stay after
 * disconnect with a Disconnected status. Changes are sent to managers on thread-pool threads via
 * ClientsChanges, which drops managers whose callback fails. Because calls may run concurrently,
 * the dictionaries are changed under locks on themselves.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using System.Threading;
using System.Diagnostics;

namespace GarsaNex.PAW.LicenseServer
{
    /// <summary>
    /// Defines the class which serves as callback between client and server to perform events between them.
    /// </summary>
    [CallbackBehavior(ConcurrencyMode = ConcurrencyMode.Multiple)]
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple)]
    public class PAWServer : IPAWManager, IPAWServer
    {
        #region [Private Members]

        /// <summary>
        /// Maps each client callback channel to its IP; one IP may own several channels, so client
        /// counts use the distinct values.
        /// </summary>
        private Dictionary<IPAWCallBack, string> clients;
        /// <summary>
        /// One record per IP, reused on reconnect and kept after disconnect; GetClients hands this
        /// same list out.
        /// </summary>
        private List<Client> ClientsList;
        private LicenseManager licenseManager;
        /// <summary>
        /// Static activation state: set by the constructor and the activation checks, and cleared
        /// by any failing license query; Connect admits nobody while it is false.
        /// </summary>
        private static bool IsActive;
        private EventLog eventLogPAW;
        #endregion

        #region [Server methods]

        /// <summary>
        /// Get product key
        /// </summary>
        /// <returns></returns>
        public string GetProduct()
        {
            string result = string.Empty;
            try
            {
                // As in the other queries of this region, an exception is logged, clears IsActive
                // and yields the default result, here an empty string.
                result = licenseManager.GetProductkey;
            }
            catch (Exception ex)
            {
                eventLogPAW.WriteEntry(ex.Message, System.Diagnostics.EventLogEntryType.Error, 1, 1);
                IsActive = false;
            } return result;
        }

        /// <summary>
        /// Get system info
        /// </summary>
        /// <returns></returns>
        public string GetSystemInfo()
        {
            string result = string.Empty;
            try
            {
                result = licenseManager.GetSystemInfo;
            }
            catch (Exception ex)
            {
                eventLogPAW.WriteEntry(ex.Message, System.Diagnostics.EventLogEntryType.Error, 1, 1);
                IsActive = false;
            } return result;
        }

        /// <summary>
        /// Get remain day
        /// </summary>
        /// <returns></returns>
        public int GetRemainDays()
        {
            int result = -1;
            try
            {
                result = licenseManager.RemainDay;
            }
            catch (Exception ex)
            {
                eventLogPAW.WriteEntry(ex.Message, System.Diagnostics.EventLogEntryType.Error, 1, 1);
                IsActive = false;
            } return result;
        }

        /// <summary>
        /// Get license type
        /// </summary>
        /// <returns></returns>
        public string GetLicenseType()
        {
            string result = "";
            try
            {
                // The license type arrives as an integer, is cast to LicenseTypes and is turned
                // into display text by Utilities.GetEnumResourceString.
                result = Utilities.GetEnumResourceString((LicenseTypes)licenseManager.GetLicenseType);
            }
            catch (Exception ex)
            {
                eventLogPAW.WriteEntry(ex.Message, System.Diagnostics.EventLogEntryType.Error, 1, 1);
                IsActive = false;
            } return result;
        }

        /// <summary>
        /// Get number of allowable users
        /// </summary>
        /// <returns></returns>
        public int GetNumberOfAllowClients()
        {
            // -1 is returned when AllowClient cannot be read.
            int result = -1;
            try
            {
                result = licenseManager.AllowClient;
            }
            catch (Exception ex)
            {
                eventLogPAW.WriteEntry(ex.Message, System.Diagnostics.EventLogEntryType.Error, 1, 1);
                IsActive = false;
            } return result;
        }

        /// <summary>
        /// Check activation by internet
        /// </summary>
        /// <param name="productkey"></param>
        /// <param name="error"></param>
        /// <returns></returns>
        public bool ActivationByInternet(string productkey, out string error)
        {
            error = string.Empty;
            try
            {
                // Online activation passes no activation key and true as the last argument;
                // ActivationByEmail passes the supplied key and false. The outcome becomes the
                // server-wide IsActive state.
                IsActive = licenseManager.CheckNewLicense(productkey, string.Empty, out error, true);
                if (!IsActive)
                    eventLogPAW.WriteEntry(error, System.Diagnostics.EventLogEntryType.Error, 1, 1);
            }
            catch (Exception ex)
            {
                eventLogPAW.WriteEntry(ex.Message, System.Diagnostics.EventLogEntryType.Error, 1, 1);
                // Any text CheckNewLicense placed in error before throwing is kept, and the
                // exception message is appended to it.
                error = error + ex.Message;
                IsActive = false;
            } return IsActive;
        }

        /// <summary>
        /// Check activation by email
        /// </summary>
        /// <param name="productkey"></param>
        /// <param name="activationKey"></param>
        /// <param name="error"></param>
        /// <returns></returns>
        public bool ActivationByEmail(string productkey, string activationKey, out string error)
        {
            error = string.Empty;
            try
            {
                IsActive = licenseManager.CheckNewLicense(productkey, activationKey, out error, false);
                if (!IsActive)
                    eventLogPAW.WriteEntry(error, System.Diagnostics.EventLogEntryType.Error, 1, 1);
            }
            catch (Exception ex)
            {
                eventLogPAW.WriteEntry(ex.Message, System.Diagnostics.EventLogEntryType.Error, 1, 1);
                error = error + ex.Message;
                IsActive = false;
            } return IsActive;
        }

        /// <summary>
        /// Check validation
        /// </summary>
        /// <param name="error"></param>
        /// <returns></returns>
        public bool IsActivate(out string error)
        {
            error = string.Empty;
            try
            {
                // Re-checks the stored activation and overwrites IsActive, so a successful check
                // re-enables Connect after a failed query.
                IsActive = licenseManager.IsActivated(out error);
            }
            catch (Exception ex)
            {
                eventLogPAW.WriteEntry(ex.Message, System.Diagnostics.EventLogEntryType.Error, 1, 1);
                error = error + ex.Message;
                IsActive = false;
            } return IsActive;
        }

        /// <summary>
        /// Get clients list
        /// </summary>
        /// <returns></returns>
        public List<Client> GetClients()
        {
            // Returns the live list itself, including records of IPs that are no longer connected.
            return ClientsList;
        }

        #endregion

        #region[Manager methods]

        /// <summary>
        /// Subscribe callback
        /// </summary>
        /// <param name="IpAddress"></param>
        /// <returns></returns>
        public bool Subscribe(string IpAddress)
        {
            bool result = false;
            try
            {
                //Get current service context
                IPAWCallBackManager manager = OperationContext.Current.GetCallbackChannel<IPAWCallBackManager>();
                // The manager's callback channel is stored by IP; if that IP is already
                // subscribed, the earlier channel is kept and the call still returns true.
                if(manager != null)
                {
                    if (!managers.ContainsKey(IpAddress))
                    {
                        lock(managers)
                        {
                            managers.Add(IpAddress, manager);
                        }
                    }
                }
                result = true;
            }
            catch (Exception ex)
            {
                // Reached, for example, when there is no current operation context; the
                // subscription is then reported as failed.
                eventLogPAW.WriteEntry(ex.Message, System.Diagnostics.EventLogEntryType.Error, 2, 2);
                result = false;
            }
            if(result)
                eventLogPAW.WriteEntry(string.Format("Manager ip: {0}\tStatus: {1}\tAt: {2}", IpAddress, ClientStatus.Connected, DateTime.Now.ToShortTimeString()), System.Diagnostics.EventLogEntryType.Information, 3, 3);

            return result;
        }

        /// <summary>
        /// UnSubscribe callback
        /// </summary>
        /// <param name="IpAddress"></param>
        public void UnSubscribe(string IpAddress)
        {
            bool isRemoved = false;
            lock(managers)
            {
                // Only an actual removal is logged, so unsubscribing an unknown IP leaves no
                // trace.
                if(managers.ContainsKey(IpAddress))
                {
                    isRemoved =  managers.Remove(IpAddress);
                }
            }
            if (isRemoved)
                eventLogPAW.WriteEntry(string.Format("Manager ip: {0}\tStatus: {1}\tAt: {2}", IpAddress, ClientStatus.Disconnected, DateTime.Now.ToShortTimeString()), System.Diagnostics.EventLogEntryType.Information, 3, 3);
        }

        #endregion

        /// <summary>
        /// Admits a client when the server is activated and either its IP already has a channel or
        /// the number of distinct connected IPs is below AllowClient. Example: with AllowClient 3
        /// and IPs A and B connected, C is admitted (2 &lt; 3); D is then refused (3 &lt; 3 fails),
        /// while another connection from A is still accepted.
        /// </summary>
        public bool Connect(Client c , out int? licenseType, out int? remainDays)
        {
            bool result = false;
            licenseType = null;
            remainDays = null;
            try
            {
                // License type and remaining days are returned even when the connection is
                // refused; they stay null only if reading them throws.
                licenseType = licenseManager.GetLicenseType;
                remainDays = licenseManager.RemainDay;

                bool isContainClients = clients.ContainsValue(c.IpAddress);      
                if(IsActive)
                {
                    if(isContainClients || clients.Values.Distinct().Count() < licenseManager.AllowClient)
                    {
                        //Get current service context
                        IPAWCallBack callback = OperationContext.Current.GetCallbackChannel<IPAWCallBack>();
                        if (callback != null)
                        {
                            // Both Faulted and Closed on this channel lead to ClientDisconnected,
                            // so a dropped or closed session removes its callback even without a
                            // call to Disconnect.
                            OperationContext.Current.Channel.Faulted += new EventHandler(ClientDisconnected);
                            OperationContext.Current.Channel.Closed += new EventHandler(ClientDisconnected);
                            if (!clients.ContainsKey(callback))
                            {
                                lock (clients)
                                {
                                    clients.Add(callback, c.IpAddress);
                                }
                            }
                        }
                        // An existing record for the IP is overwritten field by field rather than
                        // replaced, so ClientsList keeps one entry per IP and references already
                        // handed out stay current.
                        Client freeClient = SearchForClient(c.IpAddress);
                        c.ConnectionStart = DateTime.Now;
                        c.Status = ClientStatus.Connected;
                        c.LastConnection = DateTime.Now;
                        if (freeClient == null)
                        {
                            ClientsList.Add(c);
                        }
                        else
                        {
                            freeClient.Status = c.Status;
                            freeClient.LastConnection = c.LastConnection;
                            freeClient.ConnectionStart = c.ConnectionStart;
                            freeClient.Comment = c.Comment;
                            freeClient.IpAddress = c.IpAddress;
                            freeClient.Name = c.Name;
                        }
                        result = true;
                    }
                }               
            }
            catch (Exception ex)
            {
                eventLogPAW.WriteEntry(ex.Message, System.Diagnostics.EventLogEntryType.Error, 2, 2);
                result = false;
            }
            if(result)
            {
                // Managers and the event log get the same summary, with the distinct-IP count
                // taken after this client's channel was added.
                ClientsChanges(string.Format("Number of connected clients :{0}\rClient ip: {1}\tStatus: {2}\tAt: {3}", clients.Values.Distinct().Count(), c.IpAddress, c.Status, c.ConnectionStart.ToShortTimeString()));
                eventLogPAW.WriteEntry(string.Format("Number of connected clients: {0}\rClient ip: {1}\tStatus: {2}\tAt: {3}", clients.Values.Distinct().Count(), c.IpAddress, c.Status, c.ConnectionStart.ToShortTimeString()), System.Diagnostics.EventLogEntryType.Information, 3, 3);
            }
            return result;
        }

        public void Disconnect(string IpAddress)
        {
            // The IpAddress argument is not used; the caller is identified by its own callback
            // channel.
            RemoveClient(OperationContext.Current.GetCallbackChannel<IPAWCallBack>());
        }

        public void KeepConnection(string IpAddress)
        {
            // Heartbeat: refreshes the IP's record and tells managers; an IP with no record is
            // ignored and nothing is sent.
            Client connectedClient = SearchForClient(IpAddress);
            if(connectedClient != null)
            {
                connectedClient.Status = ClientStatus.Connected;
                connectedClient.LastConnection = DateTime.Now;
                ClientsChanges(string.Format("Last message received from ip: {0}\tAt: {1}", IpAddress, connectedClient.LastConnection.ToShortTimeString()));
            }
        }

        public PAWServer()
        {
            try
            {
                // The event log and its source are set up first, so that later failures in this
                // constructor, such as one from LicenseManager, can be written to it.
                if (eventLogPAW == null)
                    eventLogPAW = new EventLog();
                //Create log source if not exist
                if (!EventLog.SourceExists("CommonLookOfficeServerLog"))
                    EventLog.CreateEventSource("CommonLookOfficeServerLog", "CommonLookOfficeServer");

                eventLogPAW.Source = "CommonLookOfficeServerLog";

                if (licenseManager == null)
                {
                    licenseManager = new LicenseManager();
                }
                string error;                
                // The server starts activated only if the stored license checks out; otherwise the
                // reason is logged.
                IsActive = licenseManager.IsActivated(out error);
                if (!IsActive)
                    eventLogPAW.WriteEntry(error, System.Diagnostics.EventLogEntryType.Error, 1, 1);

                ClientsList = new List<Client>();
                clients = new Dictionary<IPAWCallBack, string>();
            }
            catch (Exception ex)
            {
                eventLogPAW.WriteEntry(ex.Message, System.Diagnostics.EventLogEntryType.Error, 1, 1);
                IsActive = false;
            }

        }

        /// <summary>
        /// Get Uri of self-host service endpoint
        /// </summary>
        /// <returns></returns>
        public string GetUri()
        {
            string uri = string.Empty;
            try
            {
                // Reading the URI also announces it to subscribed managers.
                uri = licenseManager.GetUri;
                ClientsChanges("Listening for connections on " + uri);
            }
            catch (Exception ex)
            {
                eventLogPAW.WriteEntry(ex.Message, System.Diagnostics.EventLogEntryType.Error, 1, 1);
                IsActive = false;
            }
            return uri;
        }

        /// <summary>
        /// Search for client by Ip Address
        /// </summary>
        /// <param name="IpAddress"></param>
        /// <returns></returns>
        private Client SearchForClient(string IpAddress)
        {
            Client client = null;
            // Finds the first record whose IP matches exactly, or returns null.
            IEnumerable<Client> freeClient = ClientsList.Where(item => item.IpAddress == IpAddress);
            if (freeClient.Count() > 0)
                client = freeClient.First();
            return client;
        }

        /// <summary>
        /// Client disconnected
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void ClientDisconnected(object sender, EventArgs e)
        {
            // Handler for a channel's Faulted and Closed events; RemoveClient does nothing for a
            // sender that is not a registered callback key.
            IPAWCallBack remoteMachine = sender as IPAWCallBack;
            IEnumerable<KeyValuePair<IPAWCallBack, string>> freeClient = clients.Where(c => c.Key == remoteMachine);
            if (freeClient != null)
            {
                RemoveClient(remoteMachine);
            }
        }

        /// <summary>
        /// Remove from list
        /// </summary>
        /// <param name="remoteMachine"></param>
        private void RemoveClient(IPAWCallBack remoteMachine)
        {
            // Removes one callback channel, and the IP counts as disconnected only when no other
            // channel with that IP remains. With two channels from one IP, closing the first
            // changes nothing visible; closing the second marks the record Disconnected and
            // notifies managers.
            bool allDisconnected = false;
            string ip = null;
            lock (clients)
            {
                if (clients.ContainsKey(remoteMachine))
                {
                    ip = clients[remoteMachine];
                    clients.Remove(remoteMachine);
                    allDisconnected = !clients.ContainsValue(ip);
                }
            }

            if (allDisconnected)
            {
                Client connectedClient = SearchForClient(ip);
                if (connectedClient != null)
                {
                    connectedClient.Status = ClientStatus.Disconnected;
                    connectedClient.LastConnection = DateTime.Now;
                }
                ClientsChanges(string.Format("Number of connected clients :{0}\rClient ip: {1}\tStatus: {2}\tAt :{3}", clients.Values.Distinct().Count(), ip, connectedClient.Status, connectedClient.LastConnection.ToShortTimeString()));
                eventLogPAW.WriteEntry(string.Format("Number of connected clients: {0}\rClient ip: {1}\tStatus: {2}\tAt: {3}", clients.Values.Distinct().Count(), ip, connectedClient.Status, connectedClient.LastConnection.ToShortTimeString()), System.Diagnostics.EventLogEntryType.Information, 3, 3);
            }
        }

        /// <summary>
        /// Notify all clients and managers that the server stopped
        /// </summary>
        public void ServerStopped()
        {
            // Notifications run on thread-pool threads, so this method returns before any callback
            // is made; each work item holds its dictionary's lock while calling out.
            ThreadPool.QueueUserWorkItem(c =>
            {
                List<string> result;
                lock (clients)
                {
                    result = new List<string>();
                    foreach (var item in clients)
                    {
                        try
                        {
                            item.Key.ServerStopped();
                        }
                        catch (Exception)
                        {
                            // Clients whose callback throws are collected by IP.
                            result.Add(item.Value);
                        }
                    }
                    foreach (string value in result)                    
                    {
                    }
                }
            });
            //Close managers also
            ThreadPool.QueueUserWorkItem(c =>
            {
                List<string> result;
                lock (managers)
                {
                    result = new List<string>();
                    foreach (var item in managers)
                    {
                        try
                        {
                            // Managers that fail to receive the stop notice are removed after the
                            // loop, since removing entries during the foreach would make the
                            // enumerator throw.
                            item.Value.ServerStopped();
                        }
                        catch (Exception)
                        {
                            result.Add(item.Key);
                        }
                    }
                    foreach (string value in result)
                    {
                        managers.Remove(value);
                    }
                }
            });
        }

        /// <summary>
        /// Send tracked changes about clients and server status to managers
        /// </summary>
        private void ClientsChanges(string message)
        {
            // Broadcasts to every subscribed manager in the background. A manager whose callback
            // throws is treated as gone and removed after the loop, because a Dictionary cannot be
            // changed while it is being enumerated.
            ThreadPool.QueueUserWorkItem(c =>
            {
                List<string> result;
                lock (managers)
                {
                    result = new List<string>();
                    foreach (var item in managers)
                    {
                        try
                        {
                            item.Value.ClientsChanges(message);
                        }
                        catch (Exception)
                        {
                            result.Add(item.Key);
                        }
                    }
                    foreach (string value in result)
                    {
                        managers.Remove(value);
                    }
                }
            });
        }

        //Managers subscribed for notifications, by ip address
        private static Dictionary<string, IPAWCallBackManager> managers = new Dictionary<string, IPAWCallBackManager>();
    }
}
