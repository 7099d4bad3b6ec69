/*
 * Saves interim Exchange processing output as randomly named files under an ExchCache folder next
 * to the running assembly. It also defines the MAPI property definitions and the plain data types
 * that the rest of the DDCExchange class works with. Both commit methods follow one pattern. They
 * write the content into a per-profile Failed or Success folder, or into the matching
 * TempFileServer folder when the static m_bReclassify flag is set. They then sweep the per-profile
 * folder into the TempFileServer folder once it holds more than five matching files or its newest
 * file is over a minute old.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Reflection;
using Microsoft.Exchange.WebServices.Data;
using System.Net.Security;
using System.IO.Compression;
using System.Security.Cryptography.X509Certificates;
using X509Certificate = System.Security.Cryptography.X509Certificates.X509Certificate;
using DistributionServer;
using System.Security.Principal;

namespace DDCExchangeMB
{
    public partial class DDCExchange : IDisposable
    {
        #region Global Variables
        /// <summary>
        /// Shared by every instance and by both commit methods. When true, new files skip the
        /// per-profile folder and go straight into the TempFileServer folder, so the sweep that
        /// follows only sees files left there by earlier calls.
        /// </summary>
        private static bool m_bReclassify = false;

        /// <summary>
        /// Writes interimFileContent to a new file in the profile's Failed folder, then decides
        /// whether to move that folder's files into the TempFileServer staging folder. The
        /// extension both names the new file and filters which files the sweep looks at, so files
        /// with other extensions in the same folder are never moved by this call.
        /// </summary>
        public static void CommitToFileFailed(string interimFileContent, string extension = ".exch", string ProfileName = "")
        {
            // GetRandomFileName returns an 8.3-style name; dropping the dot leaves eleven random
            // characters, so the extension argument becomes the only extension and a clash with an
            // existing file in either folder is unlikely.
            string filename = Path.GetRandomFileName().Replace(".", "") + extension;
            // A failure here, including the write itself, is logged; the caller gets no other
            // signal that nothing was saved.
            try
            {


                // Paths are anchored to the executing assembly's folder rather than the working
                // directory, so the cache sits next to the binaries whichever directory the host
                // starts in.
                string directory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

                string failedFolderPath = directory + @"/DDCModule/ExchCache/" + ProfileName + @"/Failed";
                string Temppath = directory + @"/DDCModule/ExchCache/TempFileServer/" + ProfileName + @"/Failed";
                // This is the same string as failedFolderPath, so the sweep below reads the folder
                // the new file was just written to when m_bReclassify is false.
                string DispatchFailedFolderPath = directory + @"/DDCModule/ExchCache/" + ProfileName + @"/Failed";

                // CreateDirectory also builds any missing parent folders, so a new profile gets
                // its whole ExchCache path in one call.
                if (!Directory.Exists(failedFolderPath))
                {
                    Directory.CreateDirectory(failedFolderPath);
                }
                if (!Directory.Exists(Temppath))
                {
                    Directory.CreateDirectory(Temppath + @"/");
                }

                if (!m_bReclassify)
                {
                    File.WriteAllText(failedFolderPath + @"/" + filename, interimFileContent);
                }
                else
                {
                    File.WriteAllText(Temppath + @"/" + filename, interimFileContent);
                }
                // The sweep has its own empty catch, so a failed move never reaches the outer
                // handler and is not logged. File.Move throws if the target already holds a file
                // of that name, and every file after that one in the list stays where it is.
                try
                {
                    if (Directory.Exists(DispatchFailedFolderPath))
                    {
                        DirectoryInfo errorfileDirectoryInfo = new DirectoryInfo(DispatchFailedFolderPath);
                        FileInfo[] fileInfoList = errorfileDirectoryInfo.GetFiles("*" + extension);
                        // Sorting oldest first by LastWriteTime makes LastOrDefault below return
                        // the newest file.
                        List<FileInfo> files = fileInfoList.OrderBy(file => file.LastWriteTime).ToList();
                        if (files.Count > 0)
                        {
                            // When m_bReclassify is false, the count includes the file just
                            // written. Five older files plus the new one gives six, so all six
                            // move at once, the new file included.
                            if (files.Count > 5)
                            {
                                foreach (var file in files)
                                {
                                    File.Move(file.FullName, Temppath + @"/" + file.Name);
                                }
                            }
                            else
                            {
                                // If the new file was written to this folder, it is normally the
                                // newest, so its age is near zero and this branch moves nothing on
                                // that call. With m_bReclassify set, the age is that of the latest
                                // earlier file. files is non-empty here, so LastOrDefault cannot
                                // return null.
                                var diff = DateTime.Now - files.LastOrDefault().LastWriteTime;
                                // TotalMinutes is the whole age of the newest file: a folder
                                // quiet for more than a minute moves, a 61-minute gap included.
                                if (diff.TotalMinutes > 1)
                                {
                                    foreach (var file in files)
                                    {
                                        File.Move(file.FullName, Temppath + @"/" + file.Name);
                                    }
                                }
                            }
                        }
                    }

                }
                catch (Exception)
                { }

            }
            catch (Exception ex)
            {
                WriteErrorLog("Function Name : CommitToFileFailed , Error :" + ex.Message);
            }

        }
        /// <summary>
        /// Runs the same write-then-sweep sequence as CommitToFileFailed against the profile's
        /// Success folder, but reports an outcome: a path string on success, or null when folder
        /// setup or the write throws. Failures inside the sweep are swallowed and still return the
        /// path.
        /// </summary>
        public static string CommitToFileSuccess(string interimFileContent, string extension = ".exch", string ProfileName = "")
        {
            string filename = Path.GetRandomFileName().Replace(".", "") + extension;
            try
            {

                string directory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

                string successFolderPath = directory + @"/DDCModule/ExchCache/" + ProfileName + @"/Success";
                string Temppath = directory + @"/DDCModule/ExchCache/TempFileServer/" + ProfileName + @"/Success";
                string DispatchSuccessFolderPath = directory + @"/DDCModule/ExchCache/" + ProfileName + @"/Success";

                if (!Directory.Exists(successFolderPath))
                {
                    Directory.CreateDirectory(successFolderPath + @"/");
                }
                if (!Directory.Exists(Temppath))
                {
                    Directory.CreateDirectory(Temppath + @"/");
                }
                if (!m_bReclassify)
                {
                    File.WriteAllText(successFolderPath + @"/" + filename, interimFileContent);
                }
                else
                {
                    File.WriteAllText(Temppath + @"/" + filename, interimFileContent);
                }
                try
                {
                    if (!Directory.Exists(Temppath))
                    {
                        Directory.CreateDirectory(Temppath + @"/");
                    }
                    if (Directory.Exists(DispatchSuccessFolderPath))
                    {
                        DirectoryInfo errorfileDirectoryInfo = new DirectoryInfo(DispatchSuccessFolderPath);
                        FileInfo[] fileInfoList = errorfileDirectoryInfo.GetFiles("*" + extension);
                        List<FileInfo> files = fileInfoList.OrderBy(file => file.LastWriteTime).ToList();
                        if (files.Count > 0)
                        {
                            // Same threshold as the Failed sweep: more than five matching files,
                            // counting the new one when it was written here, moves all of them.
                            if (files.Count > 5)
                            {
                                foreach (var file in files)
                                {
                                    File.Move(file.FullName, Temppath + @"/" + file.Name);
                                }
                            }
                            else
                            {
                                var diff = DateTime.Now - files.LastOrDefault().LastWriteTime;
                                if (diff.TotalMinutes > 1)
                                {
                                    foreach (var file in files)
                                    {
                                        File.Move(file.FullName, Temppath + @"/" + file.Name);
                                    }
                                }
                            }
                        }
                    }

                }
                catch (Exception)
                { }

                // The returned path is built from the DDCModule/cache folder, the profile name and
                // the generated file name, not from the ExchCache folder used for the write. Only
                // the generated file name links it to the written file.
                return directory + @"/DDCModule/cache/" + ProfileName + @"/" + filename;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Tagged MAPI properties, each addressed by a numeric tag and a type. EWS returns their
        /// values only when they are included in the PropertySet passed to a bind, load or find
        /// call.
        /// </summary>
        private static ExtendedPropertyDefinition Prop_PR_IS_HIDDEN = new ExtendedPropertyDefinition(0x10F4, MapiPropertyType.Boolean);
        /// <summary>
        /// Same tag and type as Prop_PR_IS_HIDDEN, so both fields refer to one property.
        /// </summary>
        private static ExtendedPropertyDefinition Prop_PR_ATTR_HIDDEN = new ExtendedPropertyDefinition(0x10F4, MapiPropertyType.Boolean);
        private static ExtendedPropertyDefinition Prop_PR_ATTR_READONLY = new ExtendedPropertyDefinition(0x10F6, MapiPropertyType.Boolean);
        private static ExtendedPropertyDefinition Prop_PR_ATTR_SYSTEM = new ExtendedPropertyDefinition(0x10F5, MapiPropertyType.Boolean);
        private static ExtendedPropertyDefinition Prop_PR_FOLDER_CHILD_COUNT = new ExtendedPropertyDefinition(0x6638, MapiPropertyType.Integer);
        private static ExtendedPropertyDefinition Prop_PR_CONTENT_COUNT = new ExtendedPropertyDefinition(0x3602, MapiPropertyType.Integer);
        private static ExtendedPropertyDefinition Prop_PR_CONTENT_UNREAD = new ExtendedPropertyDefinition(0x3603, MapiPropertyType.Integer);
        private static ExtendedPropertyDefinition Prop_PR_CONTAINER_CLASS = new ExtendedPropertyDefinition(0x3613, MapiPropertyType.String);
        private static ExtendedPropertyDefinition Prop_PR_COMMENT = new ExtendedPropertyDefinition(0x3004, MapiPropertyType.String);
        private static ExtendedPropertyDefinition Prop_PR_CREATION_TIME = new ExtendedPropertyDefinition(0x3007, MapiPropertyType.SystemTime);
        private static ExtendedPropertyDefinition Prop_PR_LAST_MODIFICATION_TIME = new ExtendedPropertyDefinition(0x3008, MapiPropertyType.SystemTime);
        private static ExtendedPropertyDefinition Prop_PR_HAS_RULES = new ExtendedPropertyDefinition(0x663A, MapiPropertyType.Boolean);

        /// <summary>
        /// MapiPropertyType.Long is a 64-bit integer, so sizes above the 32-bit range are carried
        /// without overflow.
        /// </summary>
        private static ExtendedPropertyDefinition PR_MESSAGE_SIZE_EXTENDED = new ExtendedPropertyDefinition(0x0E08, MapiPropertyType.Long);
        private static ExtendedPropertyDefinition PR_DELETED_MESSAGE_SIZE_EXTENDED = new ExtendedPropertyDefinition(0x669B, MapiPropertyType.Long);
        private static ExtendedPropertyDefinition PR_DELETED_MSG_COUNT = new ExtendedPropertyDefinition(0x6640, MapiPropertyType.Integer);
        /// <summary>
        /// Same tag and type as Prop_PR_CONTENT_UNREAD above, so either field can be used to
        /// request the unread count.
        /// </summary>
        private static ExtendedPropertyDefinition PR_CONTENT_UNREAD = new ExtendedPropertyDefinition(0x3603, MapiPropertyType.Integer);
        /// <summary>
        /// Retention and archive properties. The Binary ones come back as byte arrays and are not
        /// parsed in this code.
        /// </summary>
        private static ExtendedPropertyDefinition Prop_PR_START_DATE_ETC = new ExtendedPropertyDefinition(0x301B, MapiPropertyType.Binary);
        private static ExtendedPropertyDefinition Prop_PR_RETENTION_FLAGS = new ExtendedPropertyDefinition(0x301D, MapiPropertyType.Integer);
        private static ExtendedPropertyDefinition Prop_PR_RETENTION_PERIOD = new ExtendedPropertyDefinition(0x301A, MapiPropertyType.Integer);
        private static ExtendedPropertyDefinition Prop_PR_RETENTION_DATE = new ExtendedPropertyDefinition(0x301C, MapiPropertyType.SystemTime);
        private static ExtendedPropertyDefinition Prop_PR_POLICY_TAG = new ExtendedPropertyDefinition(0x3019, MapiPropertyType.Binary);
        private static ExtendedPropertyDefinition Prop_PR_ARCHIVE_TAG = new ExtendedPropertyDefinition(0x3018, MapiPropertyType.Binary);
        private static ExtendedPropertyDefinition Prop_PR_ARCHIVE_PERIOD = new ExtendedPropertyDefinition(0x301E, MapiPropertyType.Integer);
        private static ExtendedPropertyDefinition Prop_PR_ARCHIVE_DATE = new ExtendedPropertyDefinition(0x301F, MapiPropertyType.SystemTime);
        private static ExtendedPropertyDefinition Prop_PR_ENTRYID = new ExtendedPropertyDefinition(0x0FFF, MapiPropertyType.Binary);
        private static ExtendedPropertyDefinition Prop_PR_STORE_ENTRYID = new ExtendedPropertyDefinition(0x0FFB, MapiPropertyType.Binary);
        private static ExtendedPropertyDefinition Prop_PR_EXTENDED_FOLDER_FLAGS = new ExtendedPropertyDefinition(0x36DA, MapiPropertyType.Binary);
        private static ExtendedPropertyDefinition Prop_FolderPath = new ExtendedPropertyDefinition(0x66B5, MapiPropertyType.String);
        private static ExtendedPropertyDefinition Prop_PR_FOLDER_TYPE = new ExtendedPropertyDefinition(0x3601, MapiPropertyType.Integer);
        /// <summary>
        /// SysazoItem and Lepidecheck are named string properties, identified by a property-set
        /// GUID plus a name instead of a numeric tag. Both share one GUID and differ only by name,
        /// so changing either part addresses a different property.
        /// </summary>
        private static ExtendedPropertyDefinition SysazoItem = new ExtendedPropertyDefinition(new Guid("{00020329-0000-0000-C000-000000000046}"), "lp_ddc", MapiPropertyType.String);
        private static ExtendedPropertyDefinition Lepidecheck = new ExtendedPropertyDefinition(new Guid("{00020329-0000-0000-C000-000000000046}"), "PCHK", MapiPropertyType.String);
        #endregion End Global Variables
        /// <summary>
        /// Nested in DDCExchange, so code outside the class refers to it as DDCExchange.Users.
        /// isMapped stays false until a caller sets it.
        /// </summary>
        public class Users
        {
            public string Email { get; set; }
            public string UserName { get; set; }
            public string DisplayName { get; set; }
            public bool isMapped { get; set; }
        }
        /// <summary>
        /// Also nested in DDCExchange. All members are plain settable properties with no
        /// validation: unset strings stay null, the int stays zero and both bools stay false.
        /// </summary>
        public class ExchangeReClassifyMbList
        {
            public bool bIsFolderHidden { get; set; }
            public string strMbEmailId { get; set; }
            public string strFolderPath { get; set; }
            public string strMbName { get; set; }
            public string strEventType { get; set; }
            public string strFolderName { get; set; }
            public string strSubject { get; set; }
            public string strReserve { get; set; }
            public int iReserver { get; set; }
            public string strSkipFolderPath { get; set; }
            public bool bSkipProcessFolder { get; set; }
        }

    }

    public class ExchangeMailboxesInfo
    {
        public string DisplayName { get; set; }
        public string MicrosoftOnlineServicesID { get; set; }
        public string UniqueName { get; set; }
        public string PrimarySmtpAddress { get; set; }
        public string SamAccountName { get; set; }
        public string ServerNameForGroupping { get; set; }
    }

    /// <summary>
    /// Pairs an EWS Folder object with the path, mailbox and folder-class strings kept alongside
    /// it. Folder is a reference type, so this holds the same object the caller bound, not a copy.
    /// </summary>
    public class MailboxFolderListWithPath
    {
        public Folder folder { get; set; }
        public string FolderPath { get; set; }
        public string strMailboxName { get; set; }
        public string strMbEmailAddress { get; set; }
        public string strFolderClass { get; set; }
    }


    /// <summary>
    /// Has exactly the same members as DeClassifyExchangeMbItems, but the two are separate types,
    /// so a value of one cannot be passed where the other is expected.
    /// </summary>
    public class ReClassifyExchangeMbItems
    {
        public Folder folder { get; set; }
        public string FolderName { get; set; }
        public string ContentType { get; set; }
        public string MbName { get; set; }
        public string PrimarySmtpAddress { get; set; }
        public string EmailPath { get; set; }
        public string MessageGuid { get; set; }
    }

    public class DeClassifyExchangeMbItems
    {
        public Folder folder { get; set; }
        public string FolderName { get; set; }
        public string ContentType { get; set; }
        public string MbName { get; set; }
        public string PrimarySmtpAddress { get; set; }
        public string EmailPath { get; set; }
        public string MessageGuid { get; set; }
    }
    /// <summary>
    /// Plain settable properties with no checks. bIsInLinePic is false until set, and the string
    /// members stay null.
    /// </summary>
    public class InLineAttachment
    {
        public string strFilePath { get; set; }
        public string strFileName { get; set; }
        public string strContentId { get; set; }
        public string strContentType { get; set; }
        public bool bIsInLinePic { get; set; }
    }
    /// <summary>
    /// Shares DisplayName, SamAccountName, PrimarySmtpAddress and MicrosoftOnlineServicesID with
    /// ExchangeMailboxesInfo and adds Name. The two types are unrelated, so values have to be
    /// copied member by member between them.
    /// </summary>
    public class ExchangeMailboxes
    {
        public string Name { get; set; }
        public string DisplayName { get; set; }
        public string SamAccountName { get; set; }
        public string PrimarySmtpAddress { get; set; }
        public string MicrosoftOnlineServicesID { get; set; }
    }
}
