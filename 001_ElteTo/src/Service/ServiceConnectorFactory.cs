/*
 * Turns an account into a connector chosen by its API type: REST and SOAP accounts each get their
 * own connector built from that account, and any other API type throws NotImplementedException,
 * which callers must expect.
 */
using System;
using ElteTo.Service.SOAPConnector;
using ElteTo.Model;

namespace ElteTo.Service
{
    public class ServiceConnectorFactory
    {
        #region Public Method

        /// <summary>
        /// Creates an instance of a Connector.
        /// </summary>
        /// <param name="account">Account whose API type selects the connector.</param>
        /// <returns></returns>
        public static IObtaviaConnector CreateConnector(IObtaviaAccount account)
        {
            // A null account fails on this read, before any connector is built.
            switch (account.APIType)
            {
                case Model.ObtaviaAPITypes.REST:
                    return new RESTConnector.ObtaviaRestConnector(account);
                case Model.ObtaviaAPITypes.SOAP:
                    return new SOAPConnector.ObtaviaSoapConnector(account);
                default:
                    throw new NotImplementedException("Current API Type is not supported.");
            }
        }

        #endregion
    }
}
