/*
 * Reclassifies Exchange mail items that previously failed and keeps the error table
 * tblExchErrorInfo in step with the results. StartReclassification first loads database settings
 * from the profile into m_DBInfo. It then finds the Exchange server and schema version:
 * on-premises through a host-name lookup, EWS and PowerShell, or online through the tenant region.
 * After logging on through ServiceDialog, it hands each item group, grouped by mail path and then
 * by GUID, to ReClassifyFailedItemsMb. Successful groups have their error rows deleted, and failed
 * groups may have them deleted and replaced. Every SQL helper builds its own connection from
 * m_DBInfo, so ReadDBInfo must succeed before any of them runs.
 */
using System;
using System.Linq;
using System.Text;
using System.Collections.Generic;
using System.IO;
using XMLManager;
using System.Text.RegularExpressions;
using DataAccessLayer;
using Microsoft.Exchange.WebServices.Data;
using System.Net;
using System.Net.Security;
using System.Data.SqlClient;
using System.Data;
using System.Xml.Linq;
using DDEngine;

namespace DDCExchangeMB
{
    public class ExchReclassification : DDCExchange
    {
        /// <summary>
        /// Results are reported only through ErrorString and the log, since nothing is returned. A
        /// null profile or null detail list ends the call straight after the start line is logged,
        /// with no finish line.
        /// </summary>
        public void StartReclassification(Profile Objprofile, List<ExchReclassificationDetail> pExchReclassificationDetail, string DllPath)
        {

            WriteErrorLog("Start Reclassification......");

            // Counts the GUID groups handled within the current mail-path group, whether they
            // succeeded or failed, and is reset to zero at the start of each mail-path group.
            int classifiedCount = 0;

            if (Objprofile == null || pExchReclassificationDetail == null) return;

            try
            {

                // This overload parses Profile.DBConnectionString into m_DBInfo. On failure it has
                // already put the exception text into ErrorString, which is logged here before
                // returning.
                bool blnresult = ReadDBInfo(Objprofile);
                if (blnresult == false)
                {
                    WriteErrorLog(ErrorString);
                    return;
                }


                // One DataDiscovery instance is built per run and passed to every
                // ReClassifyFailedItemsMb call below.
                DDEngine.DataDiscovery objDataDiscoveryForRemoteAgent = new DDEngine.DataDiscovery(Objprofile);

                // Starts at the 2013 schema. On-premises, this is lowered to 2010 when only that
                // version answers EWS, or replaced by the version parsed from the PowerShell
                // output.
                int nExchangeServerVer = (int)ExchangeVersion.Exchange2013;
                string sServerError = String.Empty;

                string sUserName = Objprofile.Dataset.Username;

                string sPassword = "";
                // If decryption throws, or returns an empty string, the stored password is used
                // unchanged.
                try
                {
                    sPassword = SysazoEncryption.DecryptString(Objprofile.Dataset.Password);
                }
                catch {

                    sPassword = Objprofile.Dataset.Password;
                }
                if (sPassword == "") sPassword = Objprofile.Dataset.Password;

                string sExchServerPath = "";
                string sServer = "";
                // The comparison is made in lower case, so any casing of "Exchange OnPremise"
                // matches. Every other component value takes the online path.
                string component = Objprofile.Dataset.Component.ToLower();
                bool isExchangeOnline = true;
                string serverDetails = "";


                if (component == "exchange onpremise")
                {
                    isExchangeOnline = false;
                    // Only the first share folder is used. An empty Sharefolders list throws here,
                    // and the outer catch ends the run.
                    sExchServerPath = Objprofile.Dataset.Sharefolders[0].Server;

                    sServer = getHostName(sExchServerPath);
                    // When the host-name lookup gives nothing, EWS is tried at the current version
                    // first and then at 2010. The version is switched to 2010 only if that second
                    // attempt returns a server name.
                    if (sServer == "")
                    {
                        sServer = GetServerNameUsingEWS(sUserName, sPassword, sExchServerPath, isExchangeOnline, nExchangeServerVer, ref sServerError);

                        if (sServer == "")
                        {
                            sServer = GetServerNameUsingEWS(sUserName, sPassword, sExchServerPath, isExchangeOnline, (int)ExchangeVersion.Exchange2010, ref sServerError);
                            if (sServer != "")
                                nExchangeServerVer = (int)ExchangeVersion.Exchange2010;
                        }


                    }
                    if (sServer == "")
                    {
                        ErrorString = "The server is not operational.";
                        WriteErrorLog(ErrorString);
                        return;
                    }
                    // An empty result with no error text is read as an outdated PowerShell. That
                    // branch sets ErrorString but returns without writing it to the log.
                    serverDetails = GetExchangeServerDetailsUsingPs(sServer, sUserName, sPassword, false, ref sServerError);
                    if (serverDetails == "" && sServerError == "")
                    {
                        ErrorString = "Please update the version of powershell.";
                        return;
                    }

                    if (serverDetails == "")
                    {
                        // When PowerShell fails, sServerError holds its error text. The text is
                        // matched to a shorter user-facing message, and anything unmatched falls back
                        // to the services message.
                        if (sServerError != "")
                        {
                            if (sServerError.StartsWith("The response received from the service didn't contain valid XML", StringComparison.OrdinalIgnoreCase))
                            {
                                ErrorString = "Please make sure all exchange server services are running.";
                            }
                            else if (sServerError.Contains("The user name or password is incorrect."))
                            {
                                ErrorString = "The user name or password is incorrect";

                            }
                            else if (sServerError.Contains("configuration for accessing the computer is correct"))
                            {
                                ErrorString = "The server is not operational.";
                            }
                            else
                            {
                                ErrorString = "Please make sure all exchange server services are running.";
                            }
                        }
                        WriteErrorLog(ErrorString);
                        return;
                    }

                    // The details are split on single spaces. The second token, minus its last two
                    // characters, is parsed as an integer and mapped through
                    // GetExchangeServerSchema; for a token "1512" the parsed value is 15. A
                    // non-numeric token throws and ends the run in the outer catch.
                    string[] arrDetailsOfExchange = serverDetails.Split(' ');
                    if (arrDetailsOfExchange.Count() >= 2)
                    {
                        if (arrDetailsOfExchange[1].Length > 2)
                        {
                            nExchangeServerVer = GetExchangeServerSchema(Convert.ToInt32(arrDetailsOfExchange[1].Substring(0, arrDetailsOfExchange[1].Length - 2)));
                        }
                    }
                }
                else
                {
                    // For Exchange Online the tenant region takes the place of the server path in
                    // the logon call below.
                    sExchServerPath = Objprofile.Dataset.TenantRegion;

                }

                EwsEditorAppSettings settings = null;
                ExchangeService service = null;


                // This replaces the process-wide certificate callback, so it applies to every
                // later HTTPS request made in this process, not only to EWS.
                System.Net.ServicePointManager.ServerCertificateValidationCallback = new System.Net.Security.RemoteCertificateValidationCallback(ValidationCallbackHelper.CertificateValidationCallBack);

                ServiceDialog frmTempConnection = new ServiceDialog();

                try
                {
                    // On failure, two known messages are mapped to shorter user-facing text in
                    // ErrorString. The log still records the raw exception message.
                    frmTempConnection.OnstartLogon(sUserName, sPassword, sExchServerPath, nExchangeServerVer);
                }
                catch (Exception ex)
                {

                    ErrorString = ex.Message;
                    if (ErrorString.StartsWith("The response received from the service didn't contain valid XML", StringComparison.OrdinalIgnoreCase))
                    {
                        ErrorString = "Please make sure all exchange server services are running.";
                    }
                    else if (ErrorString.StartsWith("The request failed. The remote name could not be resolved: 'outlook.office", StringComparison.OrdinalIgnoreCase))
                    {
                        ErrorString = "Make sure you are connected to internet and try again.";
                    }
                    WriteErrorLog("Logon Failed due to Error :" + ex.Message);

                    return;
                }
                service = frmTempConnection.CurrentService;
                // The server's major version decides, below, whether an on-premises run may read
                // the server name from the response headers.
                int availableServerVersion = service.ServerInfo.MajorVersion;

                settings = frmTempConnection.CurrentAppSettings;
                if (isExchangeOnline)
                {
                    try
                    {

                        // For online runs, the server name always comes from the X-BEServer header
                        // of the logon response. If reading it throws, the message is kept in
                        // ErrorString and the run ends without a log entry.
                        sServer = service.HttpResponseHeaders["X-BEServer"];

                    }
                    catch (Exception ex)
                    {
                        ErrorString = ex.Message;
                        return;
                    }

                }
                if (!isExchangeOnline && sServer == "" && availableServerVersion >= 14)
                {
                    try
                    {
                        sServer = service.HttpResponseHeaders["X-BEServer"];

                    }
                    catch (Exception ex)
                    {
                        ErrorString = ex.Message;
                        return;
                    }

                }

                // Last check before any item is processed: without a server name no group is
                // attempted.
                if (sServer == "")
                {
                    ErrorString = "The server is not operational.";
                    return;
                }

                // Items are grouped first by MailPath and then by GUID. Each GUID group is one
                // unit of work for ReClassifyFailedItemsMb and for the SQL that follows it.
                foreach (var classificationGroup in pExchReclassificationDetail.ToList().GroupBy(x => x.MailPath))
                {
                    // Reset once per mail-path group and passed by ref to each GUID group's
                    // reclassify call.
                    string reclassifyErrorMsg = "";
                    classifiedCount = 0;
                    List<ExchReclassificationDetail> itemGroup = new List<ExchReclassificationDetail>();



                    #region
                    foreach (var mailguidGroup in classificationGroup.ToList().GroupBy(x => x.GUID))
                    {

                        // Copied to a list so that InsertReItemFailedInformation receives the same
                        // items that were just attempted.
                        itemGroup = mailguidGroup.ToList();
                        if (ReClassifyFailedItemsMb(mailguidGroup, settings, service, Objprofile, objDataDiscoveryForRemoteAgent, ref reclassifyErrorMsg))
                        {
                            WriteErrorLog("Items ReClassified successfully...");


                            string cmdText = "";
                            // On success, every error row for the group's items is deleted in one
                            // batch. Each item appends its own DELETE with index-suffixed
                            // parameters, so two items give @MailPath0 and @MailPath1 in a single
                            // command text.
                            string ConnString = new SqlConnectionStringBuilder()
                            {
                                DataSource = m_DBInfo.ServerName,
                                InitialCatalog = m_DBInfo.DatabaseName,
                                IntegratedSecurity = m_DBInfo.WindowsAuthentication,
                                UserID = m_DBInfo.WindowsAuthentication ? string.Empty : m_DBInfo.UserName,
                                Password = m_DBInfo.WindowsAuthentication ? string.Empty : m_DBInfo.Password
                            }.ConnectionString.Replace("Integrated Security=True", "Integrated Security=SSPI");

                            // Any trailing semicolon is trimmed before the 300-second connect
                            // timeout is appended, so the result never holds ";;". Commands
                            // separately get 180 seconds to run.
                            using (SqlConnection SQLConnection = new SqlConnection(ConnString.TrimEnd(';') + ";Connection TimeOut=300"))
                            {
                                using (SqlCommand SQLcommand = new SqlCommand())
                                {
                                    SQLcommand.Connection = SQLConnection;
                                    SQLcommand.CommandTimeout = 180;

                                    if (SQLConnection.State != ConnectionState.Open)
                                    {
                                        SQLConnection.Open();
                                    }
                                    int index = 0;
                                    foreach (var data in mailguidGroup)
                                    {
                                        cmdText += String.Format(@"delete from tblExchErrorInfo where MailPath= @MailPath{0} and 
                                                                   ExchangeServer = @ExchangeServer{0} and  ItemGUID = @ItemGUID{0} and MailboxName = @MailboxName{0} and ReservedDateTime = @ReservedDateTime{0}
                                    
                                  ", index);
                                        // The LEP_SYML and LEP_SYMG markers are turned back into
                                        // "<" and ">" so the values match the stored columns. A
                                        // null MailPath or MailBoxName throws here, and the outer
                                        // catch ends the run.
                                        SQLcommand.Parameters.AddWithValue("@MailPath" + index, data.MailPath.Replace("LEP_SYML", "<").Replace("LEP_SYMG", ">"));
                                        SQLcommand.Parameters.AddWithValue("@ExchangeServer" + index, data.ExchangeServer ?? string.Empty);
                                        SQLcommand.Parameters.AddWithValue("@ItemGUID" + index, data.GUID ?? string.Empty);
                                        SQLcommand.Parameters.AddWithValue("@MailboxName" + index, data.MailBoxName.Replace("LEP_SYML", "<").Replace("LEP_SYMG", ">"));
                                        SQLcommand.Parameters.AddWithValue("@ReservedDateTime" + index, data.ReceiveDate ?? string.Empty);
                                        index++;
                                    }
                                    SQLcommand.CommandText = cmdText;

                                    // All DELETEs for the group run in one round trip, with no
                                    // explicit transaction.
                                    SQLcommand.ExecuteNonQuery();
                                }

                            }
                            classifiedCount = classifiedCount + 1;


                        }
                        else if (!String.IsNullOrEmpty(reclassifyErrorMsg))
                        {
                            WriteErrorLog("Failed : ReClassify Error : " + reclassifyErrorMsg);
                            // Rows are deleted for every error except the server-busy message,
                            // which leaves them in place.
                            if (!reclassifyErrorMsg.StartsWith("The server cannot service this request right now. Try again later.", StringComparison.OrdinalIgnoreCase))
                            {
                                DeleteReItemFromDBWhenItemDoesNotAvail(mailguidGroup);
                            }
                            // When m_bNoItemFound is set, a new error row carrying the new message
                            // is written. Because the group holds one GUID, this adds at most one
                            // row.
                            if (m_bNoItemFound)
                            {
                                InsertReItemFailedInformation(Objprofile.ProfileID, itemGroup, reclassifyErrorMsg);

                            }


                            // Failed groups are counted the same way as successful ones.
                            classifiedCount = classifiedCount + 1;

                        }

                    }

                    #endregion 

                }       // outer group loop

            }
            catch (Exception ex)
            {
                // Any exception ends the whole run, including the mail-path and GUID groups not
                // yet processed.
                ErrorString = ex.Message;
                WriteErrorLog(ex.Message);
            }

            // An exception inside the main block is left in ErrorString, and this line is logged
            // even when processing stopped part way.
            WriteErrorLog("Finish Reclassification......");

        }


        /// <summary>
        /// Runs the same batched DELETE as the success path and is given a single GUID group.
        /// Exceptions are not caught here and reach the caller. Null ExchangeServer, GUID and
        /// ReceiveDate values are matched as empty strings.
        /// </summary>
        public void DeleteReItemFromDBWhenItemDoesNotAvail(IGrouping<string, ExchReclassificationDetail> classificationGroup)
        {
            string cmdText = "";
            string ConnString = new SqlConnectionStringBuilder()
            {
                DataSource = m_DBInfo.ServerName,
                InitialCatalog = m_DBInfo.DatabaseName,
                IntegratedSecurity = m_DBInfo.WindowsAuthentication,
                UserID = m_DBInfo.WindowsAuthentication ? string.Empty : m_DBInfo.UserName,
                Password = m_DBInfo.WindowsAuthentication ? string.Empty : m_DBInfo.Password
            }.ConnectionString.Replace("Integrated Security=True", "Integrated Security=SSPI");

            using (SqlConnection SQLConnection = new SqlConnection(ConnString.TrimEnd(';') + ";Connection TimeOut=300"))
            {
                using (SqlCommand SQLcommand = new SqlCommand())
                {
                    SQLcommand.Connection = SQLConnection;
                    SQLcommand.CommandTimeout = 180;

                    if (SQLConnection.State != ConnectionState.Open)
                    {
                        SQLConnection.Open();
                    }
                    int index = 0;
                    foreach (var data in classificationGroup)
                    {
                        // An empty group would leave CommandText empty, which SqlCommand rejects.
                        // Groups produced by GroupBy always hold at least one item.
                        cmdText += String.Format(@"delete from tblExchErrorInfo where MailPath= @MailPath{0} and 
                                                                   ExchangeServer = @ExchangeServer{0} and  ItemGUID = @ItemGUID{0} and MailboxName = @MailboxName{0} and ReservedDateTime = @ReservedDateTime{0}
                                    
                                  ", index);
                        SQLcommand.Parameters.AddWithValue("@MailPath" + index, data.MailPath.Replace("LEP_SYML", "<").Replace("LEP_SYMG", ">"));
                        SQLcommand.Parameters.AddWithValue("@ExchangeServer" + index, data.ExchangeServer ?? string.Empty);
                        SQLcommand.Parameters.AddWithValue("@ItemGUID" + index, data.GUID ?? string.Empty);
                        SQLcommand.Parameters.AddWithValue("@MailboxName" + index, data.MailBoxName.Replace("LEP_SYML", "<").Replace("LEP_SYMG", ">"));
                        SQLcommand.Parameters.AddWithValue("@ReservedDateTime" + index, data.ReceiveDate ?? string.Empty);
                        index++;
                    }
                    SQLcommand.CommandText = cmdText;

                    SQLcommand.ExecuteNonQuery();
                }

            }
        }

        /// <summary>
        /// Writes one error row per distinct GUID in the list, using the first item of each GUID.
        /// All rows share the same message and timestamp format. Any exception is logged and
        /// swallowed, so a failed insert does not end the run.
        /// </summary>
        public void InsertReItemFailedInformation(int iProfileID, List<ExchReclassificationDetail> pExchReclassificationDetail, string ErrorMSG)
        {
            try
            {
                string ConnString = new SqlConnectionStringBuilder()
                {
                    DataSource = m_DBInfo.ServerName,
                    InitialCatalog = m_DBInfo.DatabaseName,
                    IntegratedSecurity = m_DBInfo.WindowsAuthentication,
                    UserID = m_DBInfo.WindowsAuthentication ? string.Empty : m_DBInfo.UserName,
                    Password = m_DBInfo.WindowsAuthentication ? string.Empty : m_DBInfo.Password
                }.ConnectionString.Replace("Integrated Security=True", "Integrated Security=SSPI");

                using (SqlConnection SQLConnection = new SqlConnection(ConnString.TrimEnd(';') + ";Connection TimeOut=300"))
                {
                    using (SqlCommand SQLcommand = new SqlCommand())
                    {
                        SQLcommand.Connection = SQLConnection;
                        SQLcommand.CommandTimeout = 180;

                        // A new connection starts closed, so this branch runs and all inserts
                        // happen inside it.
                        if (SQLConnection.State != ConnectionState.Open)
                        {
                            SQLConnection.Open();
                            string cmdText = "";
                            // Grouping by GUID writes one row per GUID, even when the same GUID
                            // appears on several items.
                            foreach (var guidGroup in pExchReclassificationDetail.ToList().GroupBy(x => x.GUID))
                            {
                                ExchReclassificationDetail classificationGroup = guidGroup.FirstOrDefault();
                                cmdText = "";
                                if (classificationGroup != null)
                                {


                                    DateTime Timenow = DateTime.Now;
                                    // Built from local time as year-month-day and a 24-hour clock.
                                    // At 3:05:09 PM, for example, the time part is 15:05:09.
                                    string errorTime = Timenow.ToString("yyyy") + "-" + Timenow.ToString("MM") + "-" + Timenow.ToString("dd") + " " + Timenow.ToString("HH") + ":" + Timenow.ToString("mm") + ":" + Timenow.ToString("ss");

                                    cmdText = String.Format(@"INSERT INTO [tblExchErrorInfo] (ClassifierType, AgentServer, MailPath, ErrorMessage, errorTime, Criticality, ExchangeServer,
                                                                         ProfileId,ItemGUID,Subject,MailboxName,ReservedDateTime)
                                                                         Values (@ClassifierType, @AgentServer, @MailPath, @ErrorMessage, @ErrorTime, @Criticality, @ExchangeServer, @ProfileId ,@ItemGUID,@Subject,@MailboxName,@ReservedDateTime) {0}",
                                                                      Environment.NewLine);

                                    // The same command object is reused for each GUID. Without
                                    // clearing, the second insert would add duplicate parameter
                                    // names and fail.
                                    SQLcommand.Parameters.Clear();
                                    SQLcommand.Parameters.AddWithValue("@ClassifierType", "DCEX");
                                    SQLcommand.Parameters.AddWithValue("@AgentServer", Environment.MachineName);
                                    SQLcommand.Parameters.AddWithValue("@MailPath", classificationGroup.MailPath.Replace("LEP_SYML", "<").Replace("LEP_SYMG", ">"));
                                    SQLcommand.Parameters.AddWithValue("@ErrorMessage", ErrorMSG ?? string.Empty);
                                    SQLcommand.Parameters.AddWithValue("@ErrorTime", errorTime);
                                    SQLcommand.Parameters.AddWithValue("@Criticality", "");
                                    SQLcommand.Parameters.AddWithValue("@ExchangeServer", classificationGroup.ExchangeServer ?? string.Empty);
                                    SQLcommand.Parameters.AddWithValue("@ProfileId", iProfileID);
                                    SQLcommand.Parameters.AddWithValue("@ItemGUID", classificationGroup.GUID ?? string.Empty);
                                    // A null Subject or MailBoxName throws here. The catch below
                                    // logs it, and the remaining GUIDs are not written.
                                    SQLcommand.Parameters.AddWithValue("@Subject", classificationGroup.Subject.Replace("LEP_SYML", "<").Replace("LEP_SYMG", ">"));
                                    SQLcommand.Parameters.AddWithValue("@MailboxName", classificationGroup.MailBoxName.Replace("LEP_SYML", "<").Replace("LEP_SYMG", ">"));
                                    SQLcommand.Parameters.AddWithValue("@ReservedDateTime", classificationGroup.ReceiveDate ?? string.Empty);

                                    SQLcommand.CommandText = cmdText;

                                    SQLcommand.ExecuteNonQuery();
                                }
                            }
                        }

                    }

                }
            }
            catch (Exception ex)
            {
                WriteErrorLog("Function Name : InsertReItemFailedInformation , Error :" + ex.Message);
            }
        }

        /// <summary>
        /// Writes one error row for a single declassification item, with the same columns and
        /// timestamp format as the reclassification insert. A null item writes nothing, and any
        /// exception is swallowed without a log entry.
        /// </summary>
        public void InsertFailedInformation(int iProfileID, ExchDeclassificationDetail classificationGroup, string ErrorMSG)
        {
            try
            {
                string ConnString = new SqlConnectionStringBuilder()
                {
                    DataSource = m_DBInfo.ServerName,
                    InitialCatalog = m_DBInfo.DatabaseName,
                    IntegratedSecurity = m_DBInfo.WindowsAuthentication,
                    UserID = m_DBInfo.WindowsAuthentication ? string.Empty : m_DBInfo.UserName,
                    Password = m_DBInfo.WindowsAuthentication ? string.Empty : m_DBInfo.Password
                }.ConnectionString.Replace("Integrated Security=True", "Integrated Security=SSPI");

                using (SqlConnection SQLConnection = new SqlConnection(ConnString.TrimEnd(';') + ";Connection TimeOut=300"))
                {
                    using (SqlCommand SQLcommand = new SqlCommand())
                    {
                        SQLcommand.Connection = SQLConnection;
                        SQLcommand.CommandTimeout = 180;

                        if (SQLConnection.State != ConnectionState.Open)
                        {
                            SQLConnection.Open();
                            if (classificationGroup != null)
                            {

                                DateTime Timenow = DateTime.Now;
                                string errorTime = Timenow.ToString("yyyy") + "-" + Timenow.ToString("MM") + "-" + Timenow.ToString("dd") + " " + Timenow.ToString("HH") + ":" + Timenow.ToString("mm") + ":" + Timenow.ToString("ss");

                                string cmdText = String.Format(@"INSERT INTO [tblExchErrorInfo] (ClassifierType, AgentServer, MailPath, ErrorMessage, errorTime, Criticality, ExchangeServer,
                                                                         ProfileId,ItemGUID,Subject,MailboxName,ReservedDateTime)
                                                                         Values (@ClassifierType, @AgentServer, @MailPath, @ErrorMessage, @ErrorTime, @Criticality, @ExchangeServer, @ProfileId ,@ItemGUID,@Subject,@MailboxName,@ReservedDateTime) {0}",
                                                                  Environment.NewLine);

                                // The parameters are not cleared because the command runs only
                                // once.
                                SQLcommand.Parameters.AddWithValue("@ClassifierType", "DCEX");
                                SQLcommand.Parameters.AddWithValue("@AgentServer", Environment.MachineName);
                                SQLcommand.Parameters.AddWithValue("@MailPath", classificationGroup.MailPath.Replace("LEP_SYML", "<").Replace("LEP_SYMG", ">"));
                                SQLcommand.Parameters.AddWithValue("@ErrorMessage", ErrorMSG ?? string.Empty);
                                SQLcommand.Parameters.AddWithValue("@ErrorTime", errorTime);
                                SQLcommand.Parameters.AddWithValue("@Criticality", "");
                                SQLcommand.Parameters.AddWithValue("@ExchangeServer", classificationGroup.ExchangeServer ?? string.Empty);
                                SQLcommand.Parameters.AddWithValue("@ProfileId", iProfileID);
                                SQLcommand.Parameters.AddWithValue("@ItemGUID", classificationGroup.GUID ?? string.Empty);
                                SQLcommand.Parameters.AddWithValue("@Subject", classificationGroup.Subject.Replace("LEP_SYML", "<").Replace("LEP_SYMG", ">"));
                                SQLcommand.Parameters.AddWithValue("@MailboxName", classificationGroup.MailBoxName.Replace("LEP_SYML", "<").Replace("LEP_SYMG", ">"));
                                SQLcommand.Parameters.AddWithValue("@ReservedDateTime", classificationGroup.ReceiveDate ?? string.Empty);

                                SQLcommand.CommandText = cmdText;

                                SQLcommand.ExecuteNonQuery();
                            }
                        }

                    }

                }
            }
            catch
            {
            }
        }

        private bool ReadDBInfo(string DataBaseInfoPath)
        {
            bool bResult = false;
            try
            {
                string[] DBInfo = File.ReadAllLines(DataBaseInfoPath, System.Text.Encoding.Unicode);
                if (DBInfo.Length > 5)
                {
                    m_DBInfo = new DatabaseInfo();

                    m_DBInfo.ServerName = DBInfo[1];
                    m_DBInfo.WindowsAuthentication = true;
                    // A flag of 0 selects SQL login, and any other number keeps Windows
                    // authentication. If parsing throws, m_DBInfo has already been replaced with a
                    // new object holding only the server name.
                    if (int.Parse(DBInfo[2]) == 0)
                    {
                        m_DBInfo.WindowsAuthentication = false;
                        m_DBInfo.UserName = DBInfo[3];
                        m_DBInfo.Password = SysazoEncryption.DecryptString(DBInfo[4]);
                    }
                    m_DBInfo.DatabaseName = DBInfo[5];

                    bResult = true;
                }
            }
            catch (Exception ex)
            {
                WriteErrorLog("Function Name : ReadDBInfo , Error :" + ex.Message);
            }

            return bResult;
        }

        /// <summary>
        /// Parses the connection string by splitting on "&lt;/" and taking the text after the last
        /// "&gt;" in each piece. For example, "&lt;s&gt;A&lt;/s&gt;&lt;d&gt;B&lt;/d&gt;" gives "A"
        /// from piece 0 and "B" from piece 1. Five pieces are indexed before the length check, so
        /// shorter input throws and returns false with the reason in ErrorString.
        /// </summary>
        private bool ReadDBInfo(Profile ObjProfile)
        {
            bool bResult = false;
            try
            {

                string decString = ObjProfile.DBConnectionString.ToString();

                string[] strDStr = Regex.Split(decString, "</");

                string server = Regex.Split(strDStr[0], ">").LastOrDefault();
                string database = Regex.Split(strDStr[1], ">").LastOrDefault();
                string username = Regex.Split(strDStr[2], ">").LastOrDefault();
                string password = Regex.Split(strDStr[3], ">").LastOrDefault();
                string authType = Regex.Split(strDStr[4], ">").LastOrDefault();

                if (strDStr.Length > 3)
                {
                    m_DBInfo = new DatabaseInfo();

                    m_DBInfo.ServerName = server;
                    m_DBInfo.WindowsAuthentication = true;
                    // An auth value of 0 switches to SQL login with a decrypted password, and any
                    // other number keeps Windows authentication. As in the file-based overload, a
                    // throw here leaves m_DBInfo partly filled.
                    if (int.Parse(authType) == 0)
                    {
                        m_DBInfo.WindowsAuthentication = false;
                        m_DBInfo.UserName = username;
                        m_DBInfo.Password = SysazoEncryption.DecryptString(password);
                    }
                    m_DBInfo.DatabaseName = database;

                    bResult = true;
                }
            }
            catch (Exception ex)
            {
                ErrorString = ex.Message;
            }

            return bResult;
        }

        /// <summary>
        /// Opens a connection from m_DBInfo with a 120-second connect timeout and hands it back
        /// through the ref argument. If Open throws, the argument already holds the new, unopened
        /// connection and false is returned after logging.
        /// </summary>
        private bool MakeSQLConnection(ref SqlConnection ObjSqlConnection)
        {
            bool bResult = false;

            try
            {
                //Construct SqlConnectionStringBuilder
                SqlConnectionStringBuilder sqlConnStrBuilder = new SqlConnectionStringBuilder();
                sqlConnStrBuilder.InitialCatalog = m_DBInfo.DatabaseName;
                sqlConnStrBuilder.DataSource = m_DBInfo.ServerName;
                sqlConnStrBuilder.ConnectTimeout = 120;
                // The flags are ORed into the process-wide setting, so protocols enabled earlier
                // stay enabled and later HTTPS requests are affected too.
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Ssl3 | SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;

                if (m_DBInfo.WindowsAuthentication)
                {
                    sqlConnStrBuilder.IntegratedSecurity = true;
                }
                else
                {
                    sqlConnStrBuilder.UserID = m_DBInfo.UserName;
                    sqlConnStrBuilder.Password = m_DBInfo.Password;
                }

                string strConnString = sqlConnStrBuilder.ConnectionString;
                if (m_DBInfo.WindowsAuthentication)
                {
                    // The builder writes "Integrated Security=True", and the replacement turns it
                    // into the SSPI form. The other helpers apply the same replacement whatever
                    // the authentication mode; it changes nothing when SQL login is used.
                    strConnString = strConnString.Replace("Integrated Security=True", "Integrated Security=SSPI");
                }

                ObjSqlConnection = new SqlConnection(strConnString);
                ObjSqlConnection.Open();
                bResult = true;
            }
            catch (Exception ex)
            {
                WriteErrorLog("Function Name : MakeSQLConnection , Error :" + ex.Message);
            }

            return bResult;
        }

        /// <summary>
        /// Shared by every SQL helper in this class. It starts as an empty DatabaseInfo and is
        /// replaced by either ReadDBInfo overload.
        /// </summary>
        private DatabaseInfo m_DBInfo = new DatabaseInfo();
    }
    /// <summary>
    /// Describes one item to reclassify. MailPath, MailBoxName and Subject may carry the LEP_SYML
    /// and LEP_SYMG markers, which the SQL helpers turn into "&lt;" and "&gt;". ReceiveDate is
    /// matched as a string against the ReservedDateTime column.
    /// </summary>
    public class ExchReclassificationDetail
    {
        public string ContentType { get; set; }
        public string ExchangeServer { get; set; }
        public string GUID { get; set; }
        public string MailBoxName { get; set; }
        public string MailPath { get; set; }
        public string profileId { get; set; }
        public string Subject { get; set; }
        public string ReceiveDate { get; set; }

    }

    public class TempVsPattern
    {
        public string Temp { get; set; }
        public List<String> Pattern { get; set; }
    }
}
