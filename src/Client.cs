using System;
using System.Linq;
using System.Runtime.Serialization;

namespace GarsaNex.PAW.LicenseServer
{
    [DataContract()]
    public class Client
    {
        /// <summary>
        /// IP address of client
        /// </summary>
        [DataMember()]
        public string IpAddress { get; set; }

        /// <summary>
        /// Name of client
        /// </summary>
        [DataMember()]
        public string Name { get; set; }

        /// <summary>
        /// Current status of client
        /// </summary>
        [DataMember()]
        public ClientStatus Status { get; set; }

        /// <summary>
        /// Time when client is started a connection with the server
        /// </summary>
        [DataMember()]
        public DateTime ConnectionStart { get; set; }

        /// <summary>
        /// Time of last message sent from client
        /// </summary>
        [DataMember()]
        public DateTime LastConnection { get; set; }

        /// <summary>
        /// Other informations about the client
        /// </summary>
        [DataMember()]
        public string Comment { get; set; }
    }
}
