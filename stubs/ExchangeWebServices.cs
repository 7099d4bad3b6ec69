// STAND-IN for the EWS Managed API (Microsoft.Exchange.WebServices.Data), which no registry here
// serves. It is a plain stand-in for an Exchange server, not a rebuilt one, with only the members
// that DDCExchangeMB calls. ExchangeService.Url is a file: URI that names a mailbox store folder on
// this machine: one folder per mailbox (named by its address), a folder per mail folder below it,
// and one small XML file per item:
//   <Item><Subject>..</Subject><Body>..</Body><Property Name="lp_ddc">..</Property></Item>
// Credentials are not checked.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace Microsoft.Exchange.WebServices.Data
{
    public enum ExchangeVersion { Exchange2007_SP1 = 0, Exchange2010 = 1, Exchange2013 = 4 }

    public enum MapiPropertyType { Binary, Boolean, Integer, Long, String, SystemTime }

    public enum WellKnownFolderName { MsgFolderRoot }

    public enum FolderTraversal { Shallow, Deep }

    public enum ConflictResolutionMode { AlwaysOverwrite }

    public class ServiceRequestException : Exception
    {
        public ServiceRequestException(string message) : base(message) { }
    }

    public class ServiceResponseException : Exception
    {
        public ServiceResponseException(string message) : base(message) { }
    }

    public class WebCredentials
    {
        public WebCredentials(string username, string password)
        {
            Username = username;
        }

        internal string Username { get; }
    }

    public class ExchangeServerInfo
    {
        public int MajorVersion { get; internal set; }
    }

    public class Mailbox
    {
        public Mailbox(string smtpAddress)
        {
            Address = smtpAddress;
        }

        internal string Address { get; }
    }

    public class FolderId
    {
        public FolderId(WellKnownFolderName folderName, Mailbox mailbox) : this(mailbox.Address, "") { }

        internal FolderId(string mailbox, string path)
        {
            MailboxAddress = mailbox;
            FolderPath = path;
        }

        internal string MailboxAddress { get; }

        /// <summary>The folder's path below the mailbox root, such as \Inbox\Finance.</summary>
        internal string FolderPath { get; }
    }

    public class ExtendedPropertyDefinition
    {
        // PR_FOLDER_PATHNAME: the server computes it from where the folder stands.
        internal const string FolderPathKey = "0x66B5";

        public ExtendedPropertyDefinition(int tag, MapiPropertyType mapiType)
        {
            Key = "0x" + tag.ToString("X4");
        }

        /// <summary>
        /// Only the name becomes the key here; the property set and type are dropped, so same-named
        /// properties of different sets collide, which EWS keeps apart by set.
        /// </summary>
        public ExtendedPropertyDefinition(Guid propertySetId, string name, MapiPropertyType mapiType)
        {
            Key = name;
        }

        internal string Key { get; }
    }

    public abstract class SearchFilter
    {
        internal abstract bool Matches(IDictionary<string, string> properties);

        public class IsEqualTo : SearchFilter
        {
            private readonly string m_Key;
            private readonly string m_Value;

            public IsEqualTo(ExtendedPropertyDefinition propertyDefinition, object value)
            {
                m_Key = propertyDefinition.Key;
                m_Value = Convert.ToString(value);
            }

            internal override bool Matches(IDictionary<string, string> properties)
            {
                return properties.TryGetValue(m_Key, out string value) && value == m_Value;
            }
        }
    }

    public class FolderView
    {
        public FolderView(int pageSize)
        {
            PageSize = pageSize;
        }

        internal int PageSize { get; }

        public FolderTraversal Traversal { get; set; }
    }

    public class ItemView
    {
        public ItemView(int pageSize)
        {
            PageSize = pageSize;
        }

        internal int PageSize { get; }
    }

    public class FindFoldersResults : List<Folder> { }

    public class FindItemsResults<TItem> : List<TItem> { }

    public class Folder
    {
        internal Folder(FolderId id)
        {
            Id = id;
        }

        public FolderId Id { get; }

        public static Folder Bind(ExchangeService service, WellKnownFolderName name)
        {
            // The sign-in user name is taken as the mailbox folder's name here, whereas EWS binds
            // the authenticated account's own mailbox.
            FolderId id = new FolderId(name, new Mailbox(service.Credentials.Username));
            service.Request(id);
            return new Folder(id);
        }
    }

    public class MessageBody
    {
        public string Text { get; set; }
    }

    public class Item
    {
        private readonly ExchangeService m_Service;
        private readonly FolderId m_ParentFolderId;
        private readonly string m_FileName;
        private XElement m_Xml;

        internal Item(ExchangeService service, FolderId parentFolderId, string fileName)
        {
            m_Service = service;
            m_ParentFolderId = parentFolderId;
            m_FileName = fileName;
            Load();
        }

        public string Subject { get; set; }

        public MessageBody Body { get; set; }

        internal IDictionary<string, string> Properties
        {
            get { return m_Xml.Elements("Property").ToDictionary(p => (string)p.Attribute("Name"), p => p.Value); }
        }

        public void Load()
        {
            string file = Path.Combine(m_Service.Request(m_ParentFolderId), m_FileName);
            if (!File.Exists(file))
            {
                throw new ServiceResponseException("The specified object was not found in the store.");
            }
            m_Xml = XElement.Load(file);
            Subject = (string)m_Xml.Element("Subject") ?? "";
            Body = new MessageBody { Text = (string)m_Xml.Element("Body") ?? "" };
        }

        public void Update(ConflictResolutionMode conflictResolutionMode)
        {
            string file = Path.Combine(m_Service.Request(m_ParentFolderId), m_FileName);
            m_Xml.SetElementValue("Subject", Subject);
            m_Xml.SetElementValue("Body", Body.Text);
            m_Xml.Save(file);
        }
    }

    public class ExchangeService
    {
        /// <summary>
        /// The requested version is dropped here; EWS keeps it as RequestedServerVersion and sends
        /// it with every request.
        /// </summary>
        public ExchangeService(ExchangeVersion requestedServerVersion) { }

        public WebCredentials Credentials { get; set; }

        public Uri Url { get; set; }

        public IDictionary<string, string> HttpResponseHeaders { get; } = new Dictionary<string, string>();

        public ExchangeServerInfo ServerInfo { get; private set; }

        public FindFoldersResults FindFolders(FolderId parentFolderId, SearchFilter searchFilter, FolderView view)
        {
            string parent = Request(parentFolderId);
            SearchOption depth = view.Traversal == FolderTraversal.Deep ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly;
            FindFoldersResults results = new FindFoldersResults();
            foreach (string directory in Directory.GetDirectories(parent, "*", depth).OrderBy(d => d, StringComparer.Ordinal))
            {
                string path = parentFolderId.FolderPath + "\\" + Path.GetRelativePath(parent, directory).Replace(Path.DirectorySeparatorChar, '\\');
                Dictionary<string, string> properties = new Dictionary<string, string> { { ExtendedPropertyDefinition.FolderPathKey, path } };
                if (results.Count < view.PageSize && searchFilter.Matches(properties))
                {
                    results.Add(new Folder(new FolderId(parentFolderId.MailboxAddress, path)));
                }
            }
            return results;
        }

        public FindItemsResults<Item> FindItems(FolderId parentFolderId, SearchFilter searchFilter, ItemView view)
        {
            FindItemsResults<Item> results = new FindItemsResults<Item>();
            foreach (string file in Directory.GetFiles(Request(parentFolderId), "*.xml").OrderBy(f => f, StringComparer.Ordinal))
            {
                // Building an Item reads its file, so every found item already holds its subject
                // and body here, unlike EWS, whose FindItems leaves the body out until Load.
                Item item = new Item(this, parentFolderId, Path.GetFileName(file));
                if (results.Count < view.PageSize && searchFilter.Matches(item.Properties))
                {
                    results.Add(item);
                }
            }
            return results;
        }

        /// <summary>
        /// One request to the server: reaches the store, answers with this machine's headers and
        /// returns the folder that the id names.
        /// </summary>
        internal string Request(FolderId folderId)
        {
            // Any Url that is not a file: URI fails here, whereas EWS would send the request over
            // HTTP.
            if (!Url.IsFile)
            {
                throw new ServiceRequestException("The request failed. The remote name could not be resolved: '" + Url.Host + "'");
            }
            if (!Directory.Exists(Url.LocalPath))
            {
                throw new ServiceRequestException("The request failed. The mailbox store '" + Url.LocalPath + "' could not be reached.");
            }
            // These are fixed here: X-BEServer is always this machine's name and MajorVersion
            // always 15, where EWS reports what the answering server sends.
            HttpResponseHeaders["X-BEServer"] = Environment.MachineName;
            ServerInfo = new ExchangeServerInfo { MajorVersion = 15 };

            string mailbox = Path.Combine(Url.LocalPath, folderId.MailboxAddress);
            if (!Directory.Exists(mailbox))
            {
                throw new ServiceResponseException("The SMTP address has no mailbox associated with it.");
            }
            string folder = Path.Combine(new[] { mailbox }.Concat(folderId.FolderPath.Split('\\', StringSplitOptions.RemoveEmptyEntries)).ToArray());
            if (!Directory.Exists(folder))
            {
                throw new ServiceResponseException("The specified folder could not be found in the store.");
            }
            return folder;
        }
    }
}
