/*
 * Declares the enums that classify an account's server, service, API and authentication kind, plus
 * the account contract that holds the server address, login and optional basic-auth credentials,
 * server version and notification timestamp next to the connector that uses them. Explicit values
 * group members by family, with Office values starting at 100 and Garoon values at 200.
 */
using System;
using ElteTo.Service;
using ElteTo.Util;

namespace ElteTo.Model
{
    public enum ObtaviaServerTypes
    {
        Unknown,
        OfficeSoap,
        GaroonSoap,
        GaroonCloudSoap,
        OfficeCloudSoap,
        /// <summary>
        /// The explicit value leaves a gap after the SOAP members, so OfficeRest is 100 and
        /// OfficeCloudRest follows at 101.
        /// </summary>
        OfficeRest = 100,
        OfficeCloudRest,
        GaroonRest = 200,
        GaroonCloudRest,
    }

    public enum ObtaviaServiceTypes
    {
        Unknown,
        Office = 100,
        OfficeCloud,
        Garoon = 200,
        GaroonCloud,
        GaroonDBDistributed,
    }

    public enum ObtaviaAPITypes
    {
        SOAP,
        REST,
    }

    public enum ObtaviaAuthTypes
    {
        Form,
        Windows,
        Basic,
    }

    public interface IObtaviaAccount
    {
        /// <summary>
        /// ID can only be read through this contract, unlike the other settings.
        /// </summary>
        int ID { get; }
        string Name{ get; set; }
        string ServerAddress{ get; set; }
        ObtaviaServerTypes ServerType{ get; set; }
        ObtaviaServiceTypes ServiceType{ get; set; }
        ObtaviaAPITypes APIType{ get; set; }
        ObtaviaAuthTypes AuthType{ get; set; }
        string ServerVersion { get; set; }
        IObtaviaConnector Connector { get; set; }
        DateTime NotificationLastUpdatedAt{ get; set; }
        bool UseBasicAuthentication { get; set; }
        string BasicAuthUsername { get; set; }
        string BasicAuthPassword { get; set; }
        string Username { get; set; }
        string Password { get; set; }
    }
}
