/*
 * Declares the duplex, session-based service contracts for the license server. IPAWServer is for
 * connecting clients, which receive a stop notification through IPAWCallBack. IPAWManager is for
 * management consoles, which subscribe, query license state, activate and receive client-change
 * and stop callbacks. The enums are exchanged as data contracts.
 */
using System.Collections.Generic;
using System.ServiceModel;
using System.ServiceModel.Description;
using System.Runtime.Serialization;

namespace GarsaNex.PAW.LicenseServer
{
    #region Server Contracts
    /// <summary>
    /// Callback contract for connected clients; its one-way operation does not wait for a reply.
    /// </summary>
    public interface IPAWCallBack
    {
        [OperationContract(IsOneWay = true)]
        void ServerStopped();
    }

    /// <summary>
    /// Sessions are required: Connect must be the first call, and Disconnect ends the session.
    /// </summary>
    [ServiceContract(CallbackContract = typeof(IPAWCallBack), SessionMode = SessionMode.Required)]
    public interface IPAWServer
    {
        /// <summary>
        /// Returns the license type and remaining days through nullable out parameters alongside
        /// the connection result.
        /// </summary>
        [OperationContract(IsInitiating = true)]
        bool Connect(Client c, out int? licenseType, out int? remainDays);

        [OperationContract(IsInitiating = false, IsTerminating = true, IsOneWay = true)]
        void Disconnect(string IpAddress);

        /// <summary>
        /// One-way call made within an existing session.
        /// </summary>
        [OperationContract(IsOneWay=true)]
        void KeepConnection(string IpAddress);
    }
    #endregion

    #region Manager Contracts
    /// <summary>
    /// Every operation except GetClients and Subscribe is non-initiating, so a management session
    /// must begin with Subscribe or GetClients, and UnSubscribe closes it.
    /// </summary>
    [ServiceContract(CallbackContract = typeof(IPAWCallBackManager), SessionMode = SessionMode.Required)]
    public interface IPAWManager
    {
        [OperationContract(IsInitiating = false)]
        string GetProduct();
        [OperationContract(IsInitiating = false)]
        string GetSystemInfo();

        [OperationContract(IsInitiating = false)]
        bool IsActivate(out string error);

        [OperationContract(IsInitiating = false)]
        int GetRemainDays();

        [OperationContract(IsInitiating = false)]
        bool ActivationByInternet(string productkey, out string error);

        [OperationContract(IsInitiating = false)]
        bool ActivationByEmail(string productkey, string activationKey, out string error);

        [OperationContract(IsInitiating = false)]
        string GetLicenseType();

        [OperationContract(IsInitiating = false)]
        int GetNumberOfAllowClients();

        [OperationContract]
        List<Client> GetClients();

        [OperationContract(IsInitiating = true)]
        bool Subscribe(string IpAddress);

        [OperationContract(IsInitiating = false, IsTerminating = true, IsOneWay = true)]
        void UnSubscribe(string IpAddress);
    }

    public interface IPAWCallBackManager
    {
        [OperationContract(IsOneWay = true)]
        void ClientsChanges(string message);

        /// <summary>
        /// Name sets the wire name to ServerHasStopped, so it differs from the method name.
        /// </summary>
        [OperationContract(IsOneWay=true, Name="ServerHasStopped")]
        void ServerStopped();
    }
    #endregion

    #region Enums
    /// <summary>
    /// Values line up with ValidateActivationKey's parsing: an old-format digit times ten gives 0,
    /// 20, 40 or 60, while new-format keys carry two digits such as 12, 14 or 16.
    /// </summary>
    [DataContract(Name = "LicenseType")]
    public enum LicenseTypes
    {
        [EnumMember]
        NOT_SPECIFIED = -1,
        [EnumMember]
        Premium = 0,
        [EnumMember]
        LegacyStandard = 20,
        [EnumMember]
        Enhanced = 40,
        [EnumMember]
        Standard = 60,
        [EnumMember]
        OfficeProfessional = 1,
        [EnumMember]
        WordProfessional = 12,
        [EnumMember]
        OfficeStandard = 14,
        [EnumMember]
        WordStandard = 16,
    }

    /// <summary>
    /// Serialized as ClientStatus with two members, Connected and Disconnected.
    /// </summary>
    [DataContract(Name ="ClientStatus")]
    public enum ClientStatus
    {
        [EnumMember]
        Connected,
        [EnumMember]
        Disconnected,
    }
    #endregion
}
