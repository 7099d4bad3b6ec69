using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Net;
using System.Reflection;
using System.Security;
using System.Xml.Linq;
using System.Xml.Serialization;
using Microsoft.Exchange.WebServices.Data;
using DistributionServer;

namespace DDCExchangeMB
{
    public partial class DDCExchange
    {
        #region Global Variables
        /// <summary>
        /// The last error of a start, in the words shown to the user.
        /// </summary>
        public string ErrorString { get; set; } = string.Empty;

        /// <summary>
        /// The number of items that DeClassifyMbItems declassified.
        /// </summary>
        protected int idelete = 0;

        /// <summary>
        /// Set by ReClassifyFailedItemsMb when the item is no longer in the mailbox.
        /// </summary>
        protected bool m_bNoItemFound = false;

        private const string ItemNotFoundMessage = "The specified object was not found in the store.";
        #endregion End Global Variables

        /// <summary>
        /// Finds the item that a detail row names: the folder under the mailbox's root whose path
        /// is MailPath, then the item in it whose lp_ddc property is the GUID. Null when either is
        /// not there.
        /// </summary>
        private static Item FindMbItem(ExchangeService xService, ExchReclassificationDetail objDetail)
        {
            string sMailboxName = objDetail.MailBoxName.Replace("LEP_SYML", "<").Replace("LEP_SYMG", ">");
            string sMailPath = objDetail.MailPath.Replace("LEP_SYML", "<").Replace("LEP_SYMG", ">");

            FolderId rootFolderId = new FolderId(WellKnownFolderName.MsgFolderRoot, new Mailbox(sMailboxName));
            FolderView folderView = new FolderView(1) { Traversal = FolderTraversal.Deep };
            Folder objFolder = xService.FindFolders(rootFolderId, new SearchFilter.IsEqualTo(Prop_FolderPath, sMailPath), folderView).FirstOrDefault();
            if (objFolder == null)
            {
                return null;
            }
            Item objItem = xService.FindItems(objFolder.Id, new SearchFilter.IsEqualTo(SysazoItem, objDetail.GUID), new ItemView(1)).FirstOrDefault();
            // The search returns no body, so the item's first-class properties are loaded.
            objItem?.Load();
            return objItem;
        }

        /// <summary>
        /// The content that is classified: the item's subject and body text.
        /// </summary>
        private static string GetItemText(Item objItem)
        {
            return objItem.Subject + Environment.NewLine + objItem.Body.Text;
        }

        private static string SerializePatterns(PatternCollection objPatterns)
        {
            StringWriter stringWriter = new StringWriter();
            new XmlSerializer(typeof(PatternCollection)).Serialize(stringWriter, objPatterns);
            return stringWriter.ToString();
        }

        /// <summary>
        /// Takes every content type of the group out of the item's subject and body and saves the
        /// item. sXML receives what is still detected on it, as a serialised PatternCollection:
        /// empty when the item is not found, as the item stood when the server failed.
        /// </summary>
        public bool DeClassifyMbItems(IGrouping<string, ExchDeclassificationDetail> grpItem, EwsEditorAppSettings appSetting, ExchangeService xService, XMLManager.Profile Objprofile, DDEngine.DataDiscovery objDDEngine, List<TempVsPattern> objtemp, ref string sStatusMessage, ref string sXML)
        {
            bool bReturn = false;
            PatternCollection objPatterns = new PatternCollection();
            try
            {
                Item objItem = FindMbItem(xService, grpItem.First());
                if (objItem == null)
                {
                    sStatusMessage = ItemNotFoundMessage;
                }
                else
                {
                    objPatterns = objDDEngine.Classify(GetItemText(objItem));
                    foreach (ExchDeclassificationDetail objDetail in grpItem)
                    {
                        objItem.Subject = objDDEngine.RemovePattern(objDetail.ContentType, objItem.Subject);
                        objItem.Body.Text = objDDEngine.RemovePattern(objDetail.ContentType, objItem.Body.Text);
                    }
                    objItem.Update(ConflictResolutionMode.AlwaysOverwrite);
                    objPatterns = objDDEngine.Classify(GetItemText(objItem));
                    idelete++;
                    bReturn = true;
                }
            }
            catch (Exception ex)
            {
                sStatusMessage = ex.Message;
                WriteDeErrorLog("DeClassifyMbItems error -> " + ex.Message);
            }
            sXML = SerializePatterns(objPatterns);
            return bReturn;
        }

        /// <summary>
        /// Classifies the item again and commits the result to TempFileServer staging as an .exch
        /// cache file named after the profile's id.
        /// </summary>
        public bool ReClassifyFailedItemsMb(IGrouping<string, ExchReclassificationDetail> grpItem, EwsEditorAppSettings appSetting, ExchangeService xService, XMLManager.Profile Objprofile, DDEngine.DataDiscovery objDDEngine, ref string sErrorMessage)
        {
            m_bNoItemFound = false;
            try
            {
                ExchReclassificationDetail objDetail = grpItem.First();
                Item objItem = FindMbItem(xService, objDetail);
                if (objItem == null)
                {
                    m_bNoItemFound = true;
                    sErrorMessage = ItemNotFoundMessage;
                    return false;
                }
                string sResult = new XElement("ExchangeItem",
                    new XElement("GUID", objDetail.GUID),
                    new XElement("MailBoxName", objDetail.MailBoxName.Replace("LEP_SYML", "<").Replace("LEP_SYMG", ">")),
                    new XElement("MailPath", objDetail.MailPath.Replace("LEP_SYML", "<").Replace("LEP_SYMG", ">")),
                    XElement.Parse(SerializePatterns(objDDEngine.Classify(GetItemText(objItem))))).ToString();

                // While set, the commit writes to staging instead of the profile's Success folder.
                m_bReclassify = true;
                try
                {
                    CommitToFileSuccess(sResult, ".exch", Objprofile.ProfileID.ToString());
                }
                finally
                {
                    m_bReclassify = false;
                }
                return true;
            }
            catch (Exception ex)
            {
                sErrorMessage = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Signs in over EWS and returns the back-end server's name from the X-BEServer response
        /// header, or "" with the error text in sError.
        /// </summary>
        public string GetServerNameUsingEWS(string sUserName, string sPassword, string sUrl, bool bFlag, int iSchema, ref string sError)
        {
            try
            {
                ServiceDialog objLogon = new ServiceDialog();
                objLogon.OnstartLogon(sUserName, sPassword, sUrl, iSchema);
                return objLogon.CurrentService.HttpResponseHeaders["X-BEServer"];
            }
            catch (Exception ex)
            {
                sError = ex.Message;
                return "";
            }
        }

        /// <summary>
        /// Runs Get-ExchangeServer in a remote PowerShell runspace on the server's Exchange
        /// endpoint and returns its AdminDisplayVersion, such as "Version 15.1 (Build 2507.6)", or
        /// "" with the error text in sError.
        /// </summary>
        public string GetExchangeServerDetailsUsingPs(string sServer, string sUserName, string sPassword, bool bFlag, ref string sError)
        {
            try
            {
                SecureString securePassword = new SecureString();
                foreach (char c in sPassword)
                {
                    securePassword.AppendChar(c);
                }
                WSManConnectionInfo connectionInfo = new WSManConnectionInfo(new Uri("http://" + sServer + "/PowerShell/"), "http://schemas.microsoft.com/powershell/Microsoft.Exchange", new PSCredential(sUserName, securePassword));
                using (Runspace runspace = RunspaceFactory.CreateRunspace(connectionInfo))
                {
                    runspace.Open();
                    using (PowerShell powershell = PowerShell.Create())
                    {
                        powershell.Runspace = runspace;
                        powershell.AddCommand("Get-ExchangeServer");
                        foreach (PSObject objServer in powershell.Invoke())
                        {
                            return Convert.ToString(objServer.Properties["AdminDisplayVersion"].Value);
                        }
                        if (powershell.Streams.Error.Count > 0)
                        {
                            sError = powershell.Streams.Error[0].ToString();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                sError = ex.Message;
            }
            return "";
        }

        /// <summary>
        /// The ExchangeVersion, as int, for a server major version: 8 is Exchange2007_SP1, 14
        /// Exchange2010, and 15 and above, like any other, Exchange2013.
        /// </summary>
        public int GetExchangeServerSchema(int iMajorVersion)
        {
            if (iMajorVersion == 8)
            {
                return (int)ExchangeVersion.Exchange2007_SP1;
            }
            if (iMajorVersion == 14)
            {
                return (int)ExchangeVersion.Exchange2010;
            }
            return (int)ExchangeVersion.Exchange2013;
        }

        /// <summary>
        /// The DNS host name of the URL's host, or "" when it can't be resolved.
        /// </summary>
        public string getHostName(string sUrl)
        {
            try
            {
                return Dns.GetHostEntry(new Uri(sUrl).Host).HostName;
            }
            catch
            {
                return "";
            }
        }

        public static void WriteErrorLog(string sMessage)
        {
            WriteLog("ExchErrorLog.txt", sMessage);
        }

        public void WriteDeErrorLog(string sMessage)
        {
            WriteLog("ExchDeclassificationLog.txt", sMessage);
        }

        /// <summary>
        /// Appends a time-stamped line to the log file beside the assembly. A log that can't be
        /// written never stops the caller.
        /// </summary>
        private static void WriteLog(string sFileName, string sMessage)
        {
            try
            {
                string directory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                File.AppendAllText(Path.Combine(directory, sFileName), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + sMessage + Environment.NewLine);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Nothing is held between calls: every method closes its own connections.
        /// </summary>
        public void Dispose()
        {
            GC.SuppressFinalize(this);
        }
    }
}
