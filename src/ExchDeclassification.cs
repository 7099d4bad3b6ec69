/*
 * Removes pattern matches from classified Exchange mailbox items and brings their rows in
 * tblExchangeSensitiveData up to date. StartDeclassification builds a template-to-pattern map from
 * the profile and loads database settings into m_DBInfo through ReadDBInfo. It then works out the
 * mailbox server and EWS schema, using EWS and PowerShell probes for on-premise servers, logs on
 * through ServiceDialog, and hands each item, grouped by mail path and GUID, to DeClassifyMbItems.
 * The pattern XML that call returns is filtered and totalled, and the item's row is either updated
 * with the new totals or deleted when nothing is left. m_DBInfo is the shared state: ReadDBInfo
 * must fill it before any SQL helper runs, since each helper builds its own connection string from
 * it, and failures go to tblExchErrorInfo through InsertFailedInformation.
 */
using System;
using System.Text.RegularExpressions;
using System.Data.SqlClient;
using System.Data;
using System.Collections.Generic;
using System.IO;
using System.Linq;

using System.Security.Cryptography;
using System.Text;
using DAL = DataAccessLayer;
using Microsoft.Exchange.WebServices.Data;
using System.Net;

using DDCExchangeMB;
using LM = XMLManager;
using System.Management.Automation.Runspaces;
using System.Management.Automation;
using System.Xml.XPath;
using System.Xml.Linq;
using System.Xml.Serialization;
using System.Net.Security;

namespace DDCExchangeMB
{
    /// <summary>
    /// Declassification runner built on DDCExchange, from which it takes the logging calls,
    /// ErrorString and the Exchange lookup helpers it calls. One instance keeps one set of database
    /// settings in m_DBInfo for all its SQL work.
    /// </summary>
    public class ExchDeclassification : DDCExchange
    {
        /// <summary>
        /// Database settings shared by every SQL method here. Until ReadDBInfo succeeds it holds a
        /// freshly constructed DatabaseInfo, so the connection strings built from it carry whatever
        /// defaults that type has.
        /// </summary>
        private DataAccessLayer.DatabaseInfo m_DBInfo = new DataAccessLayer.DatabaseInfo();
        /// <summary>
        /// Runs one declassification pass for the given detail rows. The steps are: null check,
        /// template map, database settings, server and schema discovery, EWS logon, then per-item
        /// work. Any step that fails returns early, and most of them first record the error against
        /// every detail row. Nothing is thrown to the caller, because the outer catch turns any
        /// exception into failure rows.
        /// </summary>
        public void StartDeclassification(XMLManager.Profile Objprofile, List<ExchDeclassificationDetail> pExchDeclassificationDetail, string DllPath)
        {
            WriteErrorLog("Start Declassification......");
            WriteDeErrorLog("Start Declassification......");
            // A null profile or list ends the call before the try, so no failure rows can be
            // written; only the start messages are logged.
            if (Objprofile == null || pExchDeclassificationDetail == null)
            {
                return;
            }

            try
            {
                WriteDeErrorLog("Profile id -> " + Objprofile.ProfileID);
                WriteDeErrorLog("pExchDeclassificationDetail -> " + pExchDeclassificationDetail.Count());
                WriteDeErrorLog("DllPath -> " + DllPath);

                // Maps each template name to the distinct pattern names reachable through its
                // tags. A null Templates, Tags or Patterns node is skipped, leaving an empty list.
                // A pattern used by two templates appears in both lists, but only once within each
                // list.
                List<TempVsPattern> objtemp = new List<TempVsPattern>();
                if (Objprofile.Templates != null)
                {
                    for (int itempcount = 0; itempcount < Objprofile.Templates.TemplateList.Count(); itempcount++)
                    {
                        TempVsPattern objTemp = new TempVsPattern();
                        objTemp.Temp = Objprofile.Templates.TemplateList[itempcount].Name;
                        objTemp.Pattern = new List<string>();

                        if (Objprofile.Templates.TemplateList[itempcount].Tags != null)
                        {
                            for (int itagcount = 0; itagcount < Objprofile.Templates.TemplateList[itempcount].Tags.TagList.Count(); itagcount++)
                            {
                                if (Objprofile.Templates.TemplateList[itempcount].Tags.TagList[itagcount].Patterns != null)
                                {
                                    for (int ipatterncount = 0; ipatterncount < Objprofile.Templates.TemplateList[itempcount].Tags.TagList[itagcount].Patterns.PatternList.Count(); ipatterncount++)
                                    {
                                        // Contains keeps the list free of duplicates when several
                                        // tags of one template share a pattern name.
                                        if (!objTemp.Pattern.Contains(Objprofile.Templates.TemplateList[itempcount].Tags.TagList[itagcount].Patterns.PatternList[ipatterncount].Name))
                                        {
                                            objTemp.Pattern.Add(Objprofile.Templates.TemplateList[itempcount].Tags.TagList[itagcount].Patterns.PatternList[ipatterncount].Name);
                                        }
                                    }
                                }
                            }
                        }
                        objtemp.Add(objTemp);
                    }
                }

                if (Objprofile == null)
                {
                    return;
                }
                // Fills m_DBInfo from the profile's connection string. It must run before any SQL
                // below, including the InsertFailedInformation calls on later failure paths.
                bool bDbStatus = ReadDBInfo(Objprofile);

                if (!bDbStatus)
                {
                    WriteErrorLog(ErrorString);
                    WriteDeErrorLog("bDbStatus error -> " + ErrorString);
                    return;
                }
                // Built once and passed to DeClassifyMbItems for every item group.
                DDEngine.DataDiscovery objDDEngine = new DDEngine.DataDiscovery(Objprofile);

                // Default schema for the logon. The on-premise discovery below may lower it to
                // Exchange2010 or replace it with the value GetExchangeServerSchema gives for the
                // PowerShell version.
                int iExchangeSchema = (int)ExchangeVersion.Exchange2013;

                string sServerError = string.Empty;
                string sUserName = Objprofile.Dataset.Username;
                string sPwd = string.Empty;
                // The stored password may or may not be encrypted. If decryption throws, or
                // returns an empty string, the stored text is used as is.
                try
                {
                    sPwd = SysazoEncryption.DecryptString(Objprofile.Dataset.Password);
                }
                catch
                {
                    sPwd = Objprofile.Dataset.Password;
                }
                if (sPwd == "")
                {
                    sPwd = Objprofile.Dataset.Password;
                }

                string sExchangeURL = string.Empty;
                string sMailboxServer = string.Empty;
                string sMailboxType = Objprofile.Dataset.MailboxType;
                // The component is compared in lower case, so any casing of "exchange onpremise"
                // selects the on-premise path; every other value, including an unknown one, is
                // treated as online.
                string sComponentType = Objprofile.Dataset.Component.ToLower();

                bool bIsExchangeOnline = true;
                if (sComponentType == "exchange onpremise")
                {
                    bIsExchangeOnline = false;
                    // The first share folder's Server value is used as the EWS URL. The profile
                    // must therefore have at least one share folder, or the index throws and the
                    // outer catch records the failure.
                    sExchangeURL = Objprofile.Dataset.Sharefolders[0].Server;
                    // Discovery tries three sources in order: the host name taken from the URL,
                    // then an EWS lookup with the Exchange2013 schema, then one with Exchange2010.
                    // Each later source runs only when the earlier one gave an empty string.
                    sMailboxServer = getHostName(sExchangeURL);

                    if (sMailboxServer == "")
                    {
                        sMailboxServer = GetServerNameUsingEWS(sUserName, sPwd, sExchangeURL, bIsExchangeOnline, iExchangeSchema, ref sServerError);

                        if (sMailboxServer == "")
                        {
                            sMailboxServer = GetServerNameUsingEWS(sUserName, sPwd, sExchangeURL, bIsExchangeOnline, (int)ExchangeVersion.Exchange2010, ref sServerError);


                            if (sMailboxServer != "")
                            {
                                // A server found only through the Exchange2010 lookup also fixes
                                // the schema used for the logon below.
                                iExchangeSchema = (int)ExchangeVersion.Exchange2010;
                            }
                        }
                    }

                    // No source produced a server name, so the attempt is recorded as failed for
                    // every detail row before returning.
                    if (sMailboxServer == "")
                    {
                        ErrorString = "The server is not operational.";
                        WriteErrorLog(ErrorString);

                        InsertFailedInformation(Objprofile.ProfileID, pExchDeclassificationDetail, ErrorString);

                        return;
                    }

                    // sServerError is passed by ref and receives the server's error text when the
                    // PowerShell call fails. If both the version and that text are empty, nothing
                    // is known about the failure, so a PowerShell version problem is reported.
                    string sPsVersion = GetExchangeServerDetailsUsingPs(sMailboxServer, sUserName, sPwd, false, ref sServerError);
                    if (sPsVersion == "" && sServerError == "")
                    {
                        this.ErrorString = "Please update the version of powershell.";
                        return;
                    }
                    if (sPsVersion == "")
                    {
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
                        WriteErrorLog(this.ErrorString);
                        return;
                    }
                    
                    // The version text is split on spaces, and the second token, less its last two
                    // characters, goes to GetExchangeServerSchema. For example, a second token
                    // "15.1" becomes "15", which is passed as 15. A second token of two characters
                    // or fewer leaves the schema unchanged.
                    string[] arrDetailsOfExchange = sPsVersion.Split(' ');
                    if (arrDetailsOfExchange.Count() >= 2)
                    {
                        if(arrDetailsOfExchange[1].Length > 2)
                            iExchangeSchema = GetExchangeServerSchema(Convert.ToInt32(arrDetailsOfExchange[1].Substring(0, arrDetailsOfExchange[1].Length - 2)));
                    }
                    if (sPsVersion == "")
                    {
                        iExchangeSchema = (int)ExchangeVersion.Exchange2013;
                    }

                }
                else
                {
                    // For online tenants the tenant region stands in the URL slot passed to the
                    // logon, and the schema stays at Exchange2013.
                    sExchangeURL = Objprofile.Dataset.TenantRegion;
                }

                List<Folder> folders = new List<Folder>();
                EwsEditorAppSettings appSetting = null;
                ExchangeService xService = null;
                // Sets the process-wide certificate callback. It therefore applies to every later
                // HTTPS request in the process, the EWS logon included.
                System.Net.ServicePointManager.ServerCertificateValidationCallback = new RemoteCertificateValidationCallback(ValidationCallbackHelper.CertificateValidationCallBack);

                ServiceDialog objServiceDialog = new ServiceDialog();
                if (xService != null)
                {
                    objServiceDialog.CurrentService = xService;
                }

                if (appSetting != null)
                {
                    objServiceDialog.CurrentAppSettings = appSetting;
                }

                try
                {
                    // Logs on with the discovered URL and schema. On success the dialog's
                    // CurrentService and CurrentAppSettings are read back below and used for every
                    // item.
                    objServiceDialog.OnstartLogon(sUserName, sPwd, sExchangeURL, iExchangeSchema);
                }
                catch (Exception ex)
                {
                    // ErrorString takes the raw message in every case. Only the two recognized
                    // messages below are rewritten and recorded against the detail rows; any other
                    // logon failure is only written to the error log.
                    ErrorString = ex.Message;

                    if (ErrorString.StartsWith("The response received from the service didn't contain valid XML", StringComparison.OrdinalIgnoreCase))
                    {
                        ErrorString = "Please make sure all exchange server services are running.";
                        InsertFailedInformation(Objprofile.ProfileID, pExchDeclassificationDetail, ErrorString);
                    }
                    else if (ErrorString.StartsWith("The request failed. The remote name could not be resolved: 'outlook.office", StringComparison.OrdinalIgnoreCase))
                    {
                        ErrorString = "Make sure you are connected to internet and try again.";
                        InsertFailedInformation(Objprofile.ProfileID, pExchDeclassificationDetail, ErrorString);
                    }

                    WriteErrorLog("Logon Failed due to Error :" + ex.Message);
                    return;
                }
                // Both values read here come from the dialog after a successful logon and are
                // passed to DeClassifyMbItems for each item group.
                xService = objServiceDialog.CurrentService;
                int MajorVersion = xService.ServerInfo.MajorVersion;
                appSetting = objServiceDialog.CurrentAppSettings;
                // For online tenants the mailbox server name comes from the X-BEServer response
                // header. If that lookup throws, its message is recorded for every row and the run
                // stops.
                if (bIsExchangeOnline)
                {
                    try
                    {
                        sMailboxServer = xService.HttpResponseHeaders["X-BEServer"];
                    }
                    catch (Exception ex)
                    {
                        ErrorString = ex.Message;
                        InsertFailedInformation(Objprofile.ProfileID, pExchDeclassificationDetail, ErrorString);
                        return;
                    }
                }
                // On-premise servers read the same header only when discovery left the name empty
                // and the server reports major version 14 or above.
                if (!bIsExchangeOnline && sMailboxServer == "" && MajorVersion >= 14)
                {
                    try
                    {
                        sMailboxServer = xService.HttpResponseHeaders["X-BEServer"];
                    }
                    catch (Exception ex)
                    {
                        ErrorString = ex.Message;
                        InsertFailedInformation(Objprofile.ProfileID, pExchDeclassificationDetail, ErrorString);
                        return;
                    }
                }

                // Last guard before item work: without a mailbox server name the run is recorded
                // as failed for every row.
                if (sMailboxServer == "")
                {
                    this.ErrorString = "The server is not operational.";

                    InsertFailedInformation(Objprofile.ProfileID, pExchDeclassificationDetail, ErrorString);

                    return;
                }
                WriteDeErrorLog("Validation complete ");

                // Rows are grouped first by MailPath and then by GUID. Each GUID group is one
                // mailbox item whose rows each name one pattern (ContentType) to take off.
                var matchedResultset = pExchDeclassificationDetail.ToList().GroupBy(x => x.MailPath);
                foreach (IGrouping<string, ExchDeclassificationDetail> classificationGroup in matchedResultset)
                {
                    string sStatusMessage = "";
                    int iStatuscount = 0;
                    List<ExchDeclassificationDetail> lstExchMatchedResultSet = new List<ExchDeclassificationDetail>();
                    // sStatusMessage is declared per mail path and passed by ref. A message set
                    // for one GUID group is therefore still present for the next group in the same
                    // path unless the call overwrites it.
                    var itemsGroupedByGuid = classificationGroup.ToList().GroupBy(x => x.GUID);
                    foreach (IGrouping<string, ExchDeclassificationDetail> grpbyGuid in itemsGroupedByGuid)
                    {
                        XmlSerializer xmlS = new XmlSerializer(typeof(DistributionServer.PatternCollection));

                        lstExchMatchedResultSet = grpbyGuid.ToList();
                        string strItemID = "";
                        List<string> sctypelist = new List<string>();
                        // Collects the patterns to remove. Since the group is keyed by GUID, every
                        // row carries the same GUID, and a null GUID becomes an empty item ID.
                        for (int scount = 0; scount < lstExchMatchedResultSet.Count(); scount++)
                        {
                            sctypelist.Add(lstExchMatchedResultSet[scount].ContentType);
                            strItemID = lstExchMatchedResultSet[scount].GUID ?? "";
                        }

                        string sXML = "";


                        // DeClassifyMbItems fills sXML with the item's pattern collection. Both
                        // outcomes below deserialize that XML, so an empty or invalid sXML makes
                        // Deserialize throw, and the outer catch records the failure for every
                        // detail row.
                        if (DeClassifyMbItems(grpbyGuid, appSetting, xService, Objprofile, objDDEngine, objtemp, ref sStatusMessage, ref sXML))
                        {
                            WriteDeErrorLog("DeClassifyMbItems return true ");

                            string sqlquery = "";
                            SqlConnectionStringBuilder sSQLConnectionStringBuilder = new SqlConnectionStringBuilder();
                            sSQLConnectionStringBuilder.DataSource = m_DBInfo.ServerName;
                            sSQLConnectionStringBuilder.InitialCatalog = m_DBInfo.DatabaseName;
                            sSQLConnectionStringBuilder.IntegratedSecurity = m_DBInfo.WindowsAuthentication;
                            sSQLConnectionStringBuilder.UserID = m_DBInfo.WindowsAuthentication ? string.Empty : m_DBInfo.UserName;
                            sSQLConnectionStringBuilder.Password = m_DBInfo.WindowsAuthentication ? string.Empty : m_DBInfo.Password;
                            // SqlConnectionStringBuilder writes "Integrated Security=True" when
                            // Windows authentication is on, and this swaps it for the SSPI form.
                            // The text appended below sets a 300-second connect timeout, while
                            // commands get 180 seconds.
                            string sConnectionString = sSQLConnectionStringBuilder.ConnectionString.Replace("Integrated Security=True", "Integrated Security=SSPI");

                            using (SqlConnection mConnection = new SqlConnection(sConnectionString.TrimEnd(';') + ";Connection TimeOut=300"))
                            {
                                using (SqlCommand mcommand = new SqlCommand())
                                {
                                    mcommand.Connection = mConnection;
                                    mcommand.CommandTimeout = 180;
                                    if (mConnection.State != ConnectionState.Open)
                                    {
                                        mConnection.Open();
                                    }

                                    // sXML, sctypelist and strItemID do not change inside this
                                    // loop, so each pass builds the same statement. The command
                                    // text and parameters left by the last pass are what runs once
                                    // after the loop.
                                    foreach (var MappingResult in grpbyGuid)
                                    {
                                        StringReader stringReader = new StringReader(sXML);
                                        DistributionServer.PatternCollection xmlPatterns = (DistributionServer.PatternCollection)xmlS.Deserialize(stringReader);

                                        List<DistributionServer.PatternDDC> xmlFilteredPatterns = new List<DistributionServer.PatternDDC>();
                                        // Keeps only the patterns not being removed from this
                                        // item. Each kept pattern gets the names of all templates
                                        // whose pattern list contains it, added to any Templates
                                        // text already in the XML.
                                        foreach (DistributionServer.PatternDDC ptn in xmlPatterns.Patterns)
                                        {
                                            if (!sctypelist.Contains(ptn.Name))
                                            {
                                                for (int iTpcount = 0; iTpcount < objtemp.Count(); iTpcount++)
                                                {
                                                    if (objtemp[iTpcount].Pattern.Contains(ptn.Name))
                                                    {
                                                        if (ptn.Templates == null)
                                                        {
                                                            ptn.Templates = objtemp[iTpcount].Temp;
                                                        }
                                                        else
                                                        {
                                                            // Example: pattern P listed under templates T1 and
                                                            // T2 with null Templates ends as "T1,T2". A kept
                                                            // pattern that no template lists and that has null
                                                            // Templates makes the Split below throw, which
                                                            // reaches the outer catch.
                                                            ptn.Templates = ptn.Templates + "," + objtemp[iTpcount].Temp;
                                                        }
                                                    }
                                                }
                                                xmlFilteredPatterns.Add(ptn);
                                            }
                                        }

                                        // The totals are weighted by match count. For example,
                                        // patterns with Count 3, MonetaryValue "10", RiskLevel 2
                                        // and Count 1, MonetaryValue "5", RiskLevel 4 give count
                                        // 4, monetary value 35 and risk value 10.
                                        long lTotalMatchCound = 0;
                                        long lTotalMonitoryValue = 0;
                                        long lTotalRiskLevelValue = 0;

                                        string sTotalPatternNames = "";
                                        string sTotalTemplateNames = "";
                                        string sTotalMatchCound = "";
                                        string sTotalRiskLevelValue = "";
                                        string sTotalMonitoryValue = "";

                                        List<String> dtemplatenames = new List<string>();


                                        List<string> ltempItemnames = new List<string>();
                                        foreach (DistributionServer.PatternDDC pt in xmlFilteredPatterns)
                                        {
                                            lTotalMatchCound += pt.Count;
                                            // MonetaryValue is text converted with
                                            // Convert.ToInt32, so a non-numeric value throws and
                                            // ends the run through the outer catch.
                                            lTotalMonitoryValue += pt.Count * Convert.ToInt32(pt.MonetaryValue);
                                            lTotalRiskLevelValue += pt.Count * pt.RiskLevel;

                                            // Each name gets a " ; " prefix. The TrimStart below
                                            // strips the leading semicolons and spaces, so "A" and
                                            // "B" end as "A ; B".
                                            sTotalPatternNames += " ; " + pt.Name;
                                            sTotalMatchCound += " ; " + pt.Count.ToString();
                                            sTotalMonitoryValue += " ; " + pt.MonetaryValue;
                                            sTotalRiskLevelValue += " ; " + pt.RiskLevel.ToString();
                                            string[] arrpttemplate = pt.Templates.Split(',');
                                            dtemplatenames.AddRange(arrpttemplate);
                                            sTotalTemplateNames += ";" + pt.Templates;
                                        }
                                        // Template names come from splitting each pattern's comma
                                        // list, and Distinct keeps the first occurrence of each.
                                        // The loop's sTotalTemplateNames is then replaced by this
                                        // " ; "-joined list.
                                        ltempItemnames.AddRange(dtemplatenames.Distinct());
                                        sTotalPatternNames = sTotalPatternNames.TrimStart(new char[] { ';', ' ' });
                                        sTotalMatchCound = sTotalMatchCound.TrimStart(new char[] { ';', ' ' });
                                        sTotalMonitoryValue = sTotalMonitoryValue.TrimStart(new char[] { ';', ' ' });
                                        sTotalRiskLevelValue = sTotalRiskLevelValue.TrimStart(new char[] { ';', ' ' });
                                        sTotalTemplateNames = string.Join(" ; ", ltempItemnames);
                                        string sResult = "";
                                        mcommand.Parameters.Clear();
                                        // With no patterns left, the names are empty and the
                                        // totals are zero, so the item's row is deleted instead of
                                        // updated.
                                        if ((sTotalPatternNames == "") && (sTotalTemplateNames == "") && (lTotalRiskLevelValue == 0) && (lTotalMonitoryValue == 0))
                                        {
                                            sResult = "Delete FROM tblExchangeSensitiveData Where ItemGUID = @ItemGUID";
                                        }
                                        else
                                        {
                                            // The three numeric totals are written into the SQL
                                            // text, while the name lists and the GUID go in as
                                            // parameters. Parameters.Clear above stops a second
                                            // pass from adding duplicate names.
                                            sResult = "UPDATE tblExchangeSensitiveData SET " +
                                                                "ClassificationType = @ClassificationType, " +
                                                                "RiskLevel = " + lTotalRiskLevelValue + ", " +
                                                                "MonetaryValue = " + lTotalMonitoryValue + " ," +
                                                                "Count =  " + lTotalMatchCound + " ," +
                                                                "Compliance = @Compliance " +
                                                 "Where ItemGUID = @ItemGUID";
                                            mcommand.Parameters.Add("@ClassificationType", SqlDbType.NVarChar).Value = sTotalPatternNames;
                                            mcommand.Parameters.Add("@Compliance", SqlDbType.NVarChar).Value = sTotalTemplateNames;
                                        }
                                        mcommand.Parameters.Add("@ItemGUID", SqlDbType.NVarChar).Value = strItemID;
                                        sqlquery = sResult;
                                    }
                                    mcommand.CommandText = sqlquery;
                                    mcommand.ExecuteNonQuery();
                                }
                            }
                            iStatuscount++;
                        }
                        else
                        {
                            // Same totals as the success branch, but patterns keep only the
                            // Templates text already in the XML, with no names added from the
                            // profile map. The row is still updated or deleted, through
                            // FlatinsertionDeClassification.
                            StringReader stringReader = new StringReader(sXML);
                            DistributionServer.PatternCollection xmlPatterns = (DistributionServer.PatternCollection)xmlS.Deserialize(stringReader);

                            List<DistributionServer.PatternDDC> xmlFilteredPatterns = new List<DistributionServer.PatternDDC>();
                            foreach (DistributionServer.PatternDDC ptn in xmlPatterns.Patterns)
                            {
                                if (!sctypelist.Contains(ptn.Name))
                                {
                                    xmlFilteredPatterns.Add(ptn);
                                }
                            }

                            long lTotalMatchCound = 0;
                            long lTotalMonitoryValue = 0;
                            long lTotalRiskLevelValue = 0;

                            string sTotalPatternNames = "";
                            string sTotalTemplateNames = "";
                            string sTotalMatchCound = "";
                            string sTotalRiskLevelValue = "";
                            string sTotalMonitoryValue = "";

                            List<String> dtemplatenames = new List<string>();


                            List<string> ltempItemnames = new List<string>();
                            foreach (DistributionServer.PatternDDC pt in xmlFilteredPatterns)
                            {
                                lTotalMatchCound += pt.Count;
                                lTotalMonitoryValue += pt.Count * Convert.ToInt32(pt.MonetaryValue);
                                lTotalRiskLevelValue += pt.Count * pt.RiskLevel;

                                sTotalPatternNames += " ; " + pt.Name;
                                sTotalMatchCound += " ; " + pt.Count.ToString();
                                sTotalMonitoryValue += " ; " + pt.MonetaryValue;
                                sTotalRiskLevelValue += " ; " + pt.RiskLevel.ToString();
                                // A kept pattern whose XML has no Templates makes this Split
                                // throw, which the outer catch records for every detail row.
                                string[] arrpttemplate = pt.Templates.Split(',');
                                dtemplatenames.AddRange(arrpttemplate);
                                sTotalTemplateNames += ";" + pt.Templates;
                            }
                            ltempItemnames.AddRange(dtemplatenames.Distinct());
                            sTotalPatternNames = sTotalPatternNames.TrimStart(new char[] { ';', ' ' });
                            sTotalMatchCound = sTotalMatchCound.TrimStart(new char[] { ';', ' ' });
                            sTotalMonitoryValue = sTotalMonitoryValue.TrimStart(new char[] { ';', ' ' });
                            sTotalRiskLevelValue = sTotalRiskLevelValue.TrimStart(new char[] { ';', ' ' });
                            sTotalTemplateNames = string.Join(" ; ", ltempItemnames);
                            string sResult = "";
                            List<SqlParameter> lstParameters = new List<SqlParameter>();
                            if ((sTotalPatternNames == "") && (sTotalTemplateNames == "") && (lTotalRiskLevelValue == 0) && (lTotalMonitoryValue == 0))
                            {
                                sResult = "Delete FROM tblExchangeSensitiveData Where ItemGUID = @ItemGUID";
                            }
                            else
                            {
                                sResult = "UPDATE tblExchangeSensitiveData SET " +
                                                    "ClassificationType = @ClassificationType, " +
                                                    "RiskLevel = " + lTotalRiskLevelValue + ", " +
                                                    "MonetaryValue = " + lTotalMonitoryValue + " ," +
                                                    "Count =  " + lTotalMatchCound + " ," +
                                                    "Compliance = @Compliance " +
                                     "Where ItemGUID = @ItemGUID";
                                lstParameters.Add(new SqlParameter("@ClassificationType", SqlDbType.NVarChar) { Value = sTotalPatternNames });
                                lstParameters.Add(new SqlParameter("@Compliance", SqlDbType.NVarChar) { Value = sTotalTemplateNames });
                            }
                            lstParameters.Add(new SqlParameter("@ItemGUID", SqlDbType.NVarChar) { Value = strItemID });
                            // Runs on its own connection built from m_DBInfo, not on the one used
                            // by the success branch.
                            FlatinsertionDeClassification(sResult, lstParameters.ToArray());

                            // A status message from DeClassifyMbItems is logged and recorded
                            // against this item's rows only, after its database row has been
                            // updated.
                            if (!string.IsNullOrEmpty(sStatusMessage))
                            {
                                WriteErrorLog("Deleted Items : DeClassify Error : " + sStatusMessage);
                                InsertFailedInformation(Objprofile.ProfileID, lstExchMatchedResultSet, sStatusMessage);
                                iStatuscount++;
                            }
                        }
                    }

                }
                WriteErrorLog("Total Count : " + idelete.ToString());
            }
            catch (Exception ex)
            {
                // Any exception from the steps above records its message against every detail row
                // passed in, including rows of items already finished.
                InsertFailedInformation(Objprofile.ProfileID, pExchDeclassificationDetail, ex.Message);
            }
            WriteErrorLog("Finish Declassification......");
        }

        /// <summary>
        /// Runs a statement that takes no parameters, through the same path as the parameterized
        /// overload.
        /// </summary>
        public void FlatinsertionDeClassification(string Query)
        {
            FlatinsertionDeClassification(Query, new SqlParameter[0]);
        }

        /// <summary>
        /// Opens a new connection from m_DBInfo for each call and runs one non-query. The
        /// connection and command are disposed by the using blocks, even when the query throws; the
        /// exception itself reaches the caller.
        /// </summary>
        private void FlatinsertionDeClassification(string Query, SqlParameter[] parameters)
        {
            SqlConnectionStringBuilder sSQLConnectionStringBuilder = new SqlConnectionStringBuilder();
            sSQLConnectionStringBuilder.DataSource = m_DBInfo.ServerName;
            sSQLConnectionStringBuilder.InitialCatalog = m_DBInfo.DatabaseName;
            sSQLConnectionStringBuilder.IntegratedSecurity = m_DBInfo.WindowsAuthentication;
            sSQLConnectionStringBuilder.UserID = m_DBInfo.WindowsAuthentication ? string.Empty : m_DBInfo.UserName;
            sSQLConnectionStringBuilder.Password = m_DBInfo.WindowsAuthentication ? string.Empty : m_DBInfo.Password;
            string sConnectionString = sSQLConnectionStringBuilder.ConnectionString.Replace("Integrated Security=True", "Integrated Security=SSPI");

            using (SqlConnection mConnection = new SqlConnection(sConnectionString.TrimEnd(';') + ";Connection TimeOut=300"))
            {
                using (SqlCommand mcommand = new SqlCommand())
                {
                    mcommand.Connection = mConnection;
                    mcommand.CommandTimeout = 180;
                    if (mConnection.State != ConnectionState.Open)
                    {
                        mConnection.Open();
                    }

                    mcommand.CommandText = Query;
                    // AddRange with an empty array adds nothing, which is how the public overload
                    // runs plain text.
                    mcommand.Parameters.AddRange(parameters);
                    mcommand.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Deletes the tblExchangeSensitiveData row of every detail in the group in one batch. A
        /// row must match mail path, Exchange server, item GUID and mailbox name. Exceptions reach
        /// the caller.
        /// </summary>
        public void DeleteFromDBWhenItemDoesNotAvaiable(IGrouping<string, ExchDeclassificationDetail> classificationGroup)
        {
            string sSQL = "";
            SqlConnectionStringBuilder sSQLConnectionStringBuilder = new SqlConnectionStringBuilder();
            sSQLConnectionStringBuilder.DataSource = m_DBInfo.ServerName;
            sSQLConnectionStringBuilder.InitialCatalog = m_DBInfo.DatabaseName;
            sSQLConnectionStringBuilder.IntegratedSecurity = m_DBInfo.WindowsAuthentication;
            sSQLConnectionStringBuilder.UserID = m_DBInfo.WindowsAuthentication ? string.Empty : m_DBInfo.UserName;
            sSQLConnectionStringBuilder.Password = m_DBInfo.WindowsAuthentication ? string.Empty : m_DBInfo.Password;
            string sConnectionString = sSQLConnectionStringBuilder.ConnectionString.Replace("Integrated Security=True", "Integrated Security=SSPI");

            using (SqlConnection mConnection = new SqlConnection(sConnectionString.TrimEnd(';') + ";Connection TimeOut=300"))
            {
                using (SqlCommand mcommand = new SqlCommand())
                {
                    mcommand.Connection = mConnection;
                    mcommand.CommandTimeout = 180;
                    if (mConnection.State != ConnectionState.Open)
                    {
                        mConnection.Open();
                    }
                    // iIndex keeps parameter names unique across the batch. Two details give
                    // @MailPath0 … @MailboxName0 and @MailPath1 … @MailboxName1, each in its own
                    // delete statement.
                    int iIndex = 0;
                    foreach (ExchDeclassificationDetail key in classificationGroup)
                    {
                        sSQL = sSQL + string.Format("delete from tblExchangeSensitiveData where MailPath= @MailPath{0}  and \r\n                                                                   ExchangeServer = @ExchangeServer{0}  and ItemGUID =@ItemGUID{0} and MailboxName = @MailboxName{0}\r\n                                    \r\n                                  ", iIndex);
                        // The stored LEP_SYML and LEP_SYMG tokens are turned back into < and > so
                        // the values match the text in the table. A null MailPath or MailBoxName
                        // throws here, unlike the null-coalesced server and GUID.
                        mcommand.Parameters.Add("@MailPath" + iIndex, SqlDbType.NVarChar).Value = key.MailPath.Replace("LEP_SYML", "<").Replace("LEP_SYMG", ">");
                        mcommand.Parameters.Add("@ExchangeServer" + iIndex, SqlDbType.NVarChar).Value = key.ExchangeServer ?? "";
                        mcommand.Parameters.Add("@ItemGUID" + iIndex, SqlDbType.VarChar).Value = key.GUID ?? "";
                        mcommand.Parameters.Add("@MailboxName" + iIndex, SqlDbType.NVarChar).Value = key.MailBoxName.Replace("LEP_SYML", "<").Replace("LEP_SYMG", ">");
                        iIndex++;
                    }

                    // All delete statements go in one ExecuteNonQuery. An empty group leaves the
                    // command text empty.
                    mcommand.CommandText = sSQL;
                    mcommand.ExecuteNonQuery();
                }
            }
        }
        /// <summary>
        /// Writes one tblExchErrorInfo row per distinct GUID in the list, taken from the first
        /// detail with that GUID, all with the same error text. Every exception is swallowed, so a
        /// failure partway leaves the earlier rows written and the later ones missing.
        /// </summary>
        public void InsertFailedInformation(int iProfileID, List<ExchDeclassificationDetail> pExchDeclassificationDetail, string ErrorMSG)
        {
            try
            {
                SqlConnectionStringBuilder sSQLConnectionStringBuilder = new SqlConnectionStringBuilder();
                sSQLConnectionStringBuilder.DataSource = m_DBInfo.ServerName;
                sSQLConnectionStringBuilder.InitialCatalog = m_DBInfo.DatabaseName;
                sSQLConnectionStringBuilder.IntegratedSecurity = m_DBInfo.WindowsAuthentication;
                sSQLConnectionStringBuilder.UserID = m_DBInfo.WindowsAuthentication ? string.Empty : m_DBInfo.UserName;
                sSQLConnectionStringBuilder.Password = m_DBInfo.WindowsAuthentication ? string.Empty : m_DBInfo.Password;
                string sConnectionString = sSQLConnectionStringBuilder.ConnectionString.Replace("Integrated Security=True", "Integrated Security=SSPI");

                using (SqlConnection mConnection = new SqlConnection(sConnectionString.TrimEnd(';') + ";Connection TimeOut=300"))
                {
                    using (SqlCommand mcommand = new SqlCommand())
                    {
                        mcommand.Connection = mConnection;
                        mcommand.CommandTimeout = 180;
                        // A freshly created connection is closed, so this block always runs; the
                        // inserts happen only inside it.
                        if (mConnection.State != ConnectionState.Open)
                        {
                            mConnection.Open();
                            // Grouping by GUID records one error per item even when the item has
                            // several rows, one per pattern.
                            var matchedResultset = pExchDeclassificationDetail.ToList().GroupBy(x => x.GUID);

                            foreach (IGrouping<string, ExchDeclassificationDetail> classificationGroup in matchedResultset)
                            {
                                ExchDeclassificationDetail result = classificationGroup.FirstOrDefault();
                                if (result != null)
                                {
                                    DateTime time = DateTime.Now;
                                    // Builds local time as 24-hour "yyyy-MM-dd HH:mm:ss" text,
                                    // which is passed as an NVarChar parameter.
                                    string format = time.ToString("yyyy") + "-" + time.ToString("MM") + "-" + time.ToString("dd") + " " + time.ToString("HH") + ":" + time.ToString("mm") + ":" + time.ToString("ss");
                                    // The profile ID is formatted straight into the SQL text;
                                    // every other value is a parameter. The classifier type is
                                    // fixed as DCEX, and the agent server is this machine's name.
                                    string query = string.Format("INSERT INTO [tblExchErrorInfo] (ClassifierType, AgentServer, MailPath, ErrorMessage, errorTime, Criticality, ExchangeServer,\r\n                                                                         ProfileId,ItemGUID,Subject,MailboxName,ReservedDateTime)\r\n                                                                         Values (@ClassifierType, @AgentServer, @MailPath, @ErrorMessage, @ErrorTime, @Criticality, @ExchangeServer, {0} ,@ItemGUID,@Subject,@MailboxName,@ReservedDateTime) {1}", iProfileID, Environment.NewLine);
                                    mcommand.CommandText = query;
                                    mcommand.Parameters.Clear();
                                    mcommand.Parameters.Add("@ClassifierType", SqlDbType.NVarChar).Value = "DCEX";
                                    mcommand.Parameters.Add("@AgentServer", SqlDbType.NVarChar).Value = Environment.MachineName;
                                    mcommand.Parameters.Add("@MailPath", SqlDbType.NVarChar).Value = result.MailPath.Replace("LEP_SYML", "<").Replace("LEP_SYMG", ">");
                                    mcommand.Parameters.Add("@ErrorMessage", SqlDbType.NVarChar).Value = ErrorMSG ?? "";
                                    mcommand.Parameters.Add("@ErrorTime", SqlDbType.NVarChar).Value = format;
                                    mcommand.Parameters.Add("@Criticality", SqlDbType.NVarChar).Value = "";
                                    mcommand.Parameters.Add("@ExchangeServer", SqlDbType.NVarChar).Value = result.ExchangeServer ?? "";
                                    mcommand.Parameters.Add("@ItemGUID", SqlDbType.NVarChar).Value = result.GUID ?? "";
                                    // A null Subject or MailBoxName throws here, and the empty
                                    // catch ends the loop without recording the remaining groups.
                                    mcommand.Parameters.Add("@Subject", SqlDbType.NVarChar).Value = result.Subject.Replace("LEP_SYML", "<").Replace("LEP_SYMG", ">");
                                    mcommand.Parameters.Add("@MailboxName", SqlDbType.NVarChar).Value = result.MailBoxName.Replace("LEP_SYML", "<").Replace("LEP_SYMG", ">");
                                    mcommand.Parameters.Add("@ReservedDateTime", SqlDbType.NVarChar).Value = Convert.ToString(result.ReceiveDate) ?? "";
                                    mcommand.ExecuteNonQuery();

                                }
                            }
                        }
                    }
                }
            }
            catch
            {
            }
        }
        /// <summary>
        /// Single-row form of InsertFailedInformation, writing the same columns for one detail. A
        /// null detail writes nothing, and every exception is swallowed.
        /// </summary>
        public void InsertFailedInformation(int iProfileID, ExchDeclassificationDetail classificationGroup, string ErrorMSG)
        {
            try
            {
                SqlConnectionStringBuilder sSQLConnectionStringBuilder = new SqlConnectionStringBuilder();
                sSQLConnectionStringBuilder.DataSource = m_DBInfo.ServerName;
                sSQLConnectionStringBuilder.InitialCatalog = m_DBInfo.DatabaseName;
                sSQLConnectionStringBuilder.IntegratedSecurity = m_DBInfo.WindowsAuthentication;
                sSQLConnectionStringBuilder.UserID = m_DBInfo.WindowsAuthentication ? string.Empty : m_DBInfo.UserName;
                sSQLConnectionStringBuilder.Password = m_DBInfo.WindowsAuthentication ? string.Empty : m_DBInfo.Password;
                string sConnectionString = sSQLConnectionStringBuilder.ConnectionString.Replace("Integrated Security=True", "Integrated Security=SSPI");

                using (SqlConnection mConnection = new SqlConnection(sConnectionString.TrimEnd(';') + ";Connection TimeOut=300"))
                {
                    using (SqlCommand mcommand = new SqlCommand())
                    {
                        mcommand.Connection = mConnection;
                        mcommand.CommandTimeout = 180;
                        if (mConnection.State != ConnectionState.Open)
                        {
                            mConnection.Open();
                            // Inside the block that opens the connection, so the insert runs on
                            // each call with a non-null detail.
                            var result = classificationGroup;
                            if (result != null)
                            {
                                DateTime time = DateTime.Now;
                                string format = time.ToString("yyyy") + "-" + time.ToString("MM") + "-" + time.ToString("dd") + " " + time.ToString("HH") + ":" + time.ToString("mm") + ":" + time.ToString("ss");
                                string query = string.Format("INSERT INTO [tblExchErrorInfo] (ClassifierType, AgentServer, MailPath, ErrorMessage, errorTime, Criticality, ExchangeServer,\r\n                                                                         ProfileId,ItemGUID,Subject,MailboxName,ReservedDateTime)\r\n                                                                         Values (@ClassifierType, @AgentServer, @MailPath, @ErrorMessage, @ErrorTime, @Criticality, @ExchangeServer, {0} ,@ItemGUID,@Subject,@MailboxName,@ReservedDateTime) {1}", iProfileID, Environment.NewLine);
                                mcommand.CommandText = query;
                                mcommand.Parameters.Clear();
                                mcommand.Parameters.Add("@ClassifierType", SqlDbType.NVarChar).Value = "DCEX";
                                mcommand.Parameters.Add("@AgentServer", SqlDbType.NVarChar).Value = Environment.MachineName;
                                mcommand.Parameters.Add("@MailPath", SqlDbType.NVarChar).Value = result.MailPath.Replace("LEP_SYML", "<").Replace("LEP_SYMG", ">");
                                mcommand.Parameters.Add("@ErrorMessage", SqlDbType.NVarChar).Value = ErrorMSG ?? "";
                                mcommand.Parameters.Add("@ErrorTime", SqlDbType.NVarChar).Value = format;
                                mcommand.Parameters.Add("@Criticality", SqlDbType.NVarChar).Value = "";
                                mcommand.Parameters.Add("@ExchangeServer", SqlDbType.NVarChar).Value = result.ExchangeServer ?? "";
                                mcommand.Parameters.Add("@ItemGUID", SqlDbType.NVarChar).Value = result.GUID ?? "";
                                mcommand.Parameters.Add("@Subject", SqlDbType.NVarChar).Value = result.Subject.Replace("LEP_SYML", "<").Replace("LEP_SYMG", ">");
                                mcommand.Parameters.Add("@MailboxName", SqlDbType.NVarChar).Value = result.MailBoxName.Replace("LEP_SYML", "<").Replace("LEP_SYMG", ">");
                                mcommand.Parameters.Add("@ReservedDateTime", SqlDbType.NVarChar).Value = Convert.ToString(result.ReceiveDate) ?? "";
                                mcommand.ExecuteNonQuery();

                            }
                        }
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Loads database settings from a Unicode text file into m_DBInfo. It returns true only
        /// when the file has at least six lines and every step succeeds; any exception is logged
        /// and gives false.
        /// </summary>
        private Boolean ReadDBInfo(string DataBaseInfoPath)
        {
            Boolean bReturn = false;

            try
            {
                // Lines are read as UTF-16 text, so a file in another encoding yields unusable
                // values.
                string[] DBInfo = File.ReadAllLines(DataBaseInfoPath, Encoding.Unicode);

                if (DBInfo.Length > 5)
                {
                    m_DBInfo = new DataAccessLayer.DatabaseInfo();
                    m_DBInfo.ServerName = DBInfo[1];

                    m_DBInfo.WindowsAuthentication = true;

                    if (int.Parse(DBInfo[2]) == 0)
                    {
                        m_DBInfo.WindowsAuthentication = false;
                        m_DBInfo.UserName = DBInfo[3];
                        m_DBInfo.Password = SysazoEncryption.DecryptString(DBInfo[4]);
                    }

                    m_DBInfo.DatabaseName = DBInfo[5];
                    bReturn = true;
                }
            }
            catch (Exception EX)
            {
                WriteErrorLog("Function Name : ReadDBInfo , Error :" + EX.Message);
            }
            return bReturn;
        }

        /// <summary>
        /// Reads database settings from the profile's connection string, which holds five
        /// tag-wrapped values in the order server, database, user, password, authentication flag.
        /// It returns true when m_DBInfo was replaced; on failure ErrorString holds the reason, and
        /// m_DBInfo keeps its earlier value.
        /// </summary>
        private Boolean ReadDBInfo(XMLManager.Profile ObjProfile)
        {
            Boolean bReturn = false;

            try
            {
                string dbCstring = ObjProfile.DBConnectionString.ToString();
                // Splitting on "</" and then taking the text after the last ">" of each piece
                // gives the values. For example "<a>srv</a><b>db</b>" splits into "<a>srv",
                // "a><b>db" and "b>", so the first two pieces yield "srv" and "db".
                string[] tagvalue = Regex.Split(dbCstring, "</");
                // Five pieces are indexed before the length check. Fewer pieces throw
                // IndexOutOfRangeException, which the catch turns into a false result with the
                // reason in ErrorString.
                string Servername = Regex.Split(tagvalue[0], ">").LastOrDefault();
                string DBname = Regex.Split(tagvalue[1], ">").LastOrDefault();
                string UserName = Regex.Split(tagvalue[2], ">").LastOrDefault();
                string Userpass = Regex.Split(tagvalue[3], ">").LastOrDefault();
                string authType = Regex.Split(tagvalue[4], ">").LastOrDefault();
                if (tagvalue.Length > 3)
                {
                    m_DBInfo = new DataAccessLayer.DatabaseInfo();
                    m_DBInfo.ServerName = Servername;

                    m_DBInfo.WindowsAuthentication = true;

                    // An authentication flag of 0 selects SQL authentication with the decrypted
                    // password; any other number keeps Windows authentication. Text that is not a
                    // number throws and gives false.
                    if (int.Parse(authType) == 0)
                    {
                        m_DBInfo.WindowsAuthentication = false;
                        m_DBInfo.UserName = UserName;
                        m_DBInfo.Password = SysazoEncryption.DecryptString(Userpass);
                    }
                    m_DBInfo.DatabaseName = DBname;
                    bReturn = true;
                }
            }
            catch (Exception ex) { ErrorString = ex.Message; }
            return bReturn;
        }

        /// <summary>
        /// Opens a connection from m_DBInfo with a 120-second connect timeout and hands it back
        /// through the ref argument, which the caller then owns and must close. Failure is logged
        /// and gives false.
        /// </summary>
        private Boolean MakeSQLConnection(ref SqlConnection ObjSqlConnection)
        {
            Boolean bReturn = false;

            try
            {
                SqlConnectionStringBuilder sb = new SqlConnectionStringBuilder();
                sb.InitialCatalog = m_DBInfo.DatabaseName;
                sb.DataSource = m_DBInfo.ServerName;
                sb.ConnectTimeout = 120;
                // This ORs protocol flags into the process-wide ServicePointManager setting, so
                // the change lasts for the rest of the process and affects other HTTPS clients
                // too.
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Ssl3 | SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                if (m_DBInfo.WindowsAuthentication)
                {
                    sb.IntegratedSecurity = true;
                }
                else
                {
                    sb.UserID = m_DBInfo.UserName;
                    sb.Password = m_DBInfo.Password;
                }
                string sConnectionString = sb.ConnectionString;
                if (m_DBInfo.WindowsAuthentication)
                {
                    sConnectionString = sConnectionString.Replace("Integrated Security=True", "Integrated Security=SSPI");
                }
                // The ref argument is assigned before Open, so if Open throws, the caller still
                // receives an unopened connection while the method returns false.
                ObjSqlConnection = new SqlConnection(sConnectionString);
                ObjSqlConnection.Open();
                bReturn = true;
            }
            catch (Exception EX) { WriteErrorLog("Function Name : MakeSQLConnection , Error :" + EX.Message); }

            return bReturn;
        }

    }

    /// <summary>
    /// One row of an item to declassify: the same fields as a reclassification row, its
    /// ContentType being the pattern to take off the item.
    /// </summary>
    public class ExchDeclassificationDetail : ExchReclassificationDetail
    {
    }
}
