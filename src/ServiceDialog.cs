using System;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Exchange.WebServices.Data;

namespace DDCExchangeMB
{
    /// <summary>
    /// Signs in to the mail server over EWS and keeps the service for the caller.
    /// </summary>
    public class ServiceDialog
    {
        public ExchangeService CurrentService { get; set; }

        public EwsEditorAppSettings CurrentAppSettings { get; set; }

        /// <summary>
        /// Signs in with the given schema (an ExchangeVersion value) by binding the user's own
        /// mailbox root. The server's error is thrown on failure, and CurrentService is kept as it was.
        /// </summary>
        public void OnstartLogon(string sUserName, string sPassword, string sUrl, int iSchema)
        {
            ExchangeService service = new ExchangeService((ExchangeVersion)iSchema);
            service.Credentials = new WebCredentials(sUserName, sPassword);
            service.Url = new Uri(sUrl);
            Folder.Bind(service, WellKnownFolderName.MsgFolderRoot);
            CurrentService = service;
        }
    }

    /// <summary>
    /// Settings that the host may hand on from one sign-in to the next; nothing here reads any yet.
    /// </summary>
    public class EwsEditorAppSettings
    {
    }

    public static class ValidationCallbackHelper
    {
        /// <summary>
        /// Accepts a server certificate that the platform validated without errors.
        /// </summary>
        public static bool CertificateValidationCallBack(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {
            return sslPolicyErrors == SslPolicyErrors.None;
        }
    }
}
