/*
 * Builds a per-test site in a temp root: an SQLite database created from schema.sql and a
 * folder-based mailbox store holding one item file. Profile points a job at both, the database
 * through DBConnectionString and the store through TenantRegion as a file URI, and Detail builds
 * matching detail records. Sql and Rows each open a new connection to the same database file.
 * Dispose deletes the whole root but not the cache folder beside the assembly.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DDCExchangeMB;
using Microsoft.Data.Sqlite;
using XMLManager;
using Xunit;

// The cache folders beside the assembly and the reclassify flag are shared by the whole process.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DDCExchangeMB.Tests
{
    /// <summary>
    /// A database made from src/schema.sql and a mailbox store holding one item with two patterns.
    /// </summary>
    internal sealed class TestSite : IDisposable
    {
        public const string Mailbox = "alice@contoso.test";
        /// <summary>
        /// A new GUID for each instance gives every site its own database and store.
        /// </summary>
        public readonly string Root = Path.Combine(Path.GetTempPath(), "ddc-" + Guid.NewGuid().ToString("N"));

        public TestSite()
        {
            Directory.CreateDirectory(Path.Combine(Root, "db"));
            // The mailbox and folder names mirror the MailPath that Detail and the seeded rows
            // use.
            Directory.CreateDirectory(Path.Combine(Root, "store", Mailbox, "Inbox", "Finance"));
            // schema.sql is read from the test output folder; the first connection creates the
            // database file.
            Sql(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "schema.sql")));
            // The item holds one card number in the subject and one in the body, plus two SSNs,
            // and its lp_ddc property carries the GUID item-1 that the tests look up.
            File.WriteAllText(ItemFile, "<Item><Subject>Card 4111111111111111</Subject>" +
                "<Body>Card 4111111111111111, SSN 123-45-6789 and 987-65-4321.</Body>" +
                "<Property Name=\"lp_ddc\">item-1</Property></Item>");
        }

        public string ItemFile => Path.Combine(Root, "store", Mailbox, "Inbox", "Finance", "item1.xml");

        /// <summary>
        /// CacheFolder lies outside Root, so Dispose leaves it and its files persist across sites.
        /// </summary>
        public static string CacheFolder => Path.Combine(Path.GetDirectoryName(typeof(DDCExchange).Assembly.Location), "DDCModule", "ExchCache");

        /// <summary>
        /// store names the subfolder the tenant URI points at, so any other value reaches a folder
        /// that does not exist.
        /// </summary>
        public Profile Profile(int id, string component = "Exchange Online", string store = "store")
        {
            return new Profile
            {
                ProfileID = id,
                DBConnectionString = "<Server>" + Root + "/db</Server><Database>ddc</Database><User></User><Password></Password><Auth>1</Auth>",
                Dataset = new Dataset
                {
                    Username = Mailbox,
                    Password = "secret",
                    Component = component,
                    TenantRegion = new Uri(Path.Combine(Root, store)).AbsoluteUri,
                    Sharefolders = new List<Sharefolder> { new Sharefolder { Server = "http://localhost/EWS/Exchange.asmx" } }
                },
                Templates = new Templates { TemplateList = new List<Template> { Template("PCI", "CreditCard", "SSN"), Template("HR", "SSN") } }
            };
        }

        /// <summary>
        /// Each template gets a single tag holding the named patterns, and a name missing from the
        /// dictionary throws KeyNotFoundException; both templates hold SSN, which is why SSN
        /// reports two templates.
        /// </summary>
        private static Template Template(string name, params string[] patterns)
        {
            Dictionary<string, Pattern> known = new Dictionary<string, Pattern>
            {
                { "CreditCard", new Pattern { Name = "CreditCard", RegularExpression = @"\b4\d{15}\b", MonetaryValue = "25", RiskLevel = 3 } },
                { "SSN", new Pattern { Name = "SSN", RegularExpression = @"\b\d{3}-\d{2}-\d{4}\b", MonetaryValue = "10", RiskLevel = 2 } }
            };
            return new Template
            {
                Name = name,
                Tags = new Tags { TagList = new List<Tag> { new Tag { Patterns = new Patterns { PatternList = patterns.Select(p => known[p]).ToList() } } } }
            };
        }

        /// <summary>
        /// The constraint lets one helper build both detail types. The default receive date equals
        /// the one the seeded rows use.
        /// </summary>
        public static T Detail<T>(string guid, string contentType = "SSN", string receiveDate = "2026-12-01 10:00:00") where T : ExchReclassificationDetail, new()
        {
            return new T { ContentType = contentType, ExchangeServer = "EXCH01", GUID = guid, MailBoxName = Mailbox, MailPath = @"\Inbox\Finance", Subject = "Card", ReceiveDate = receiveDate };
        }

        /// <summary>Runs the SQL with its values bound to @p0, @p1 and so on.</summary>
        public void Sql(string sql, params object[] values)
        {
            // Every call opens its own connection to the site's database file and closes it when
            // the block ends.
            using (SqliteConnection connection = new SqliteConnection("Data Source=" + Path.Combine(Root, "db", "ddc.db")))
            {
                connection.Open();
                SqliteCommand command = connection.CreateCommand();
                command.CommandText = sql;
                for (int i = 0; i < values.Length; i++)
                {
                    // Values bind in order, so the first becomes @p0.
                    command.Parameters.AddWithValue("@p" + i, values[i]);
                }
                // ExecuteNonQuery also runs a multi-statement script such as schema.sql.
                command.ExecuteNonQuery();
            }
        }

        /// <summary>The rows of a query, each as its columns joined with '|'.</summary>
        public List<string> Rows(string sql)
        {
            List<string> rows = new List<string>();
            using (SqliteConnection connection = new SqliteConnection("Data Source=" + Path.Combine(Root, "db", "ddc.db")))
            {
                connection.Open();
                SqliteCommand command = connection.CreateCommand();
                command.CommandText = sql;
                using (SqliteDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        // Each value goes through Convert.ToString, so NULL columns show as empty
                        // text; a row of SSN, 2 and NULL becomes SSN|2|.
                        rows.Add(string.Join("|", Enumerable.Range(0, reader.FieldCount).Select(i => Convert.ToString(reader.GetValue(i)))));
                    }
                }
            }
            return rows;
        }

        public void ErrorRow(string guid, string receiveDate)
        {
            // @p1, the receive date, fills two columns, and the row always carries profile id 7
            // and a timeout message.
            Sql("INSERT INTO tblExchErrorInfo VALUES ('DCEX', 'agent', @p0, 'timeout', @p1, '', 'EXCH01', 7, @p2, 'Card', @p3, @p1)", @"\Inbox\Finance", receiveDate, guid, Mailbox);
        }

        public void Dispose()
        {
            // Deletes the database and store recursively; the using blocks in Sql and Rows have
            // already closed their connections.
            Directory.Delete(Root, true);
        }
    }
}
