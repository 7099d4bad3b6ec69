/*
 * Runs the declassification and reclassification jobs against a TestSite's local mailbox store and
 * SQLite database, then checks what they leave in the item file, the sensitive-data and error
 * tables and the cache folders. Each job test builds its own site, starts a job with a profile
 * from TestSite.Profile and records from TestSite.Detail, and reads results back through
 * TestSite.Rows, which joins columns with '|'. The cache tests call the static commit helpers
 * directly. Their folders sit beside the assembly and outlive each site. The rule tests call the
 * pattern engine, the schema lookup and the password codec directly.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DistributionServer;
using Xunit;

namespace DDCExchangeMB.Tests
{
    /// <summary>
    /// Each test builds its own TestSite, so database rows and the item file never carry over from
    /// one test to the next.
    /// </summary>
    public class DeclassificationTests
    {
        [Fact]
        public void Declassify_StripsTheContentTypes_AndKeepsTheRowInStep()
        {
            using (TestSite site = new TestSite())
            {
                // Seeds one sensitive-data row for item-1 that lists both content types, with @p0
                // bound to the GUID, @p1 to the folder path and @p2 to the mailbox.
                site.Sql("INSERT INTO tblExchangeSensitiveData VALUES (@p0, @p1, @p2, 'EXCH01', 'CreditCard ; SSN', 8, 85, 3, 'PCI ; HR')", "item-1", @"\Inbox\Finance", TestSite.Mailbox);
                ExchDeclassification job = new ExchDeclassification();
                // The first detail names only CreditCard for item-1, and the second names a GUID
                // the store does not hold, so one call covers both a found and a missing item.
                job.StartDeclassification(site.Profile(7), new List<ExchDeclassificationDetail>
                {
                    TestSite.Detail<ExchDeclassificationDetail>("item-1", "CreditCard"),
                    TestSite.Detail<ExchDeclassificationDetail>("item-404")
                }, "");

                // Stripping CreditCard removes the card number from the item file, while the SSN
                // text it was not asked to strip stays.
                Assert.DoesNotContain("4111111111111111", File.ReadAllText(site.ItemFile));
                Assert.Contains("123-45-6789", File.ReadAllText(site.ItemFile));
                // The row survives with only SSN left in its type list and its compliance text
                // unchanged, so a partial strip rewrites the row rather than deleting it.
                Assert.Equal(new[] { "SSN|4|20|2|PCI ; HR" }, site.Rows("SELECT ClassificationType, RiskLevel, MonetaryValue, Count, Compliance FROM tblExchangeSensitiveData"));
                // The missing item does not stop the run; it becomes one error row tagged with the
                // profile's id.
                Assert.Equal(new[] { "item-404|The specified object was not found in the store.|7" }, site.Rows("SELECT ItemGUID, ErrorMessage, ProfileId FROM tblExchErrorInfo"));

                // The default content type of Detail is SSN, so this second pass removes the last
                // type still listed for item-1.
                job.StartDeclassification(site.Profile(7), new List<ExchDeclassificationDetail> { TestSite.Detail<ExchDeclassificationDetail>("item-1") }, "");

                Assert.DoesNotContain("123-45-6789", File.ReadAllText(site.ItemFile));
                // Once no content type is left, the row itself is deleted, which keeps the table
                // in step with the item.
                Assert.Empty(site.Rows("SELECT * FROM tblExchangeSensitiveData"));
            }
        }

        [Fact]
        public void Starts_EndWithTheServersError_WhenSignInFails()
        {
            using (TestSite site = new TestSite())
            {
                List<ExchDeclassificationDetail> details = new List<ExchDeclassificationDetail> { TestSite.Detail<ExchDeclassificationDetail>("item-1") };
                ExchDeclassification cloud = new ExchDeclassification();
                // The store argument points the tenant URI at a folder that does not exist, so
                // sign-in fails before any item is touched.
                cloud.StartDeclassification(site.Profile(7, store: "missing"), details, "");
                // Only the prefix is checked, since the server's own detail follows it in
                // ErrorString.
                Assert.StartsWith("The request failed.", cloud.ErrorString);

                // Linux has no WSMan client, so the remote PowerShell lookup of the version fails.
                ExchReclassification onPremise = new ExchReclassification();
                onPremise.StartReclassification(site.Profile(7, "Exchange OnPremise"), new List<ExchReclassificationDetail>(), "");
                // The on-premise path reports this fixed message instead of the underlying
                // failure.
                Assert.Equal("Please make sure all exchange server services are running.", onPremise.ErrorString);
            }
        }

        [Fact]
        public void TableHelpers_WriteAndDeleteRowsOfEveryItemInTheGroup()
        {
            using (TestSite site = new TestSite())
            {
                ExchDeclassification job = new ExchDeclassification();
                // A run is started first, with the failing store and no items, before the table
                // helpers below are called directly on the same job.
                job.StartDeclassification(site.Profile(7, store: "missing"), new List<ExchDeclassificationDetail>(), "");
                List<ExchDeclassificationDetail> details = new List<ExchDeclassificationDetail>
                {
                    TestSite.Detail<ExchDeclassificationDetail>("a"), TestSite.Detail<ExchDeclassificationDetail>("a"), TestSite.Detail<ExchDeclassificationDetail>("b")
                };
                // Two details share GUID a, yet the table gets one row per distinct GUID.
                job.InsertFailedInformation(7, details, "failed");
                Assert.Equal(new[] { "a|failed", "b|failed" }, site.Rows("SELECT ItemGUID, ErrorMessage FROM tblExchErrorInfo ORDER BY ItemGUID"));

                foreach (string guid in new[] { "a", "b", "c" })
                {
                    site.Sql("INSERT INTO tblExchangeSensitiveData (ItemGUID, MailPath, MailboxName, ExchangeServer) VALUES (@p0, @p1, @p2, 'EXCH01')", guid, @"\Inbox\Finance", TestSite.Mailbox);
                }
                // One batch holds a delete per row of the group.
                job.DeleteFromDBWhenItemDoesNotAvaiable(details.Skip(1).GroupBy(d => d.MailPath).Single());
                // Skip(1) leaves a and b, which share one MailPath, so Single succeeds; their rows
                // go, and c, which was not in the group, stays.
                Assert.Equal(new[] { "c" }, site.Rows("SELECT ItemGUID FROM tblExchangeSensitiveData"));
                // FlatinsertionDeClassification runs whatever SQL text it is given.
                job.FlatinsertionDeClassification("DELETE FROM tblExchangeSensitiveData");
                Assert.Empty(site.Rows("SELECT * FROM tblExchangeSensitiveData"));
            }
        }
    }

    public class ReclassificationTests
    {
        [Fact]
        public void Reclassify_CommitsAFoundItemToStaging_AndDeletesItsRows()
        {
            using (TestSite site = new TestSite())
            {
                // An error row marks item-1 as failing earlier, so the run has to clear it once
                // the item is found.
                site.ErrorRow("item-1", "2026-12-01 10:00:00");
                // A random profile id keeps this test's cache folders apart from earlier runs,
                // since the cache sits beside the assembly and no site deletes it.
                int id = Random.Shared.Next(1000, int.MaxValue);
                string success = Path.Combine(TestSite.CacheFolder, id.ToString(), "Success");
                // Leaves an earlier scan result in the profile's Success folder before the job
                // runs.
                DDCExchange.CommitToFileSuccess("<earlier/>", ".exch", id.ToString());
                // A scan file left an hour ago goes to staging with the next commit.
                File.SetLastWriteTime(Directory.GetFiles(success).Single(), DateTime.Now.AddMinutes(-61));

                new ExchReclassification().StartReclassification(site.Profile(id), new List<ExchReclassificationDetail> { TestSite.Detail<ExchReclassificationDetail>("item-1") }, "");

                Assert.Empty(site.Rows("SELECT * FROM tblExchErrorInfo"));
                // The earlier file and the new result both move to the staging tree under
                // TempFileServer, leaving Success empty, which is why two staged files are
                // expected.
                Assert.Empty(Directory.GetFiles(success));
                string[] staged = Directory.GetFiles(Path.Combine(TestSite.CacheFolder, "TempFileServer", id.ToString(), "Success")).Select(File.ReadAllText).ToArray();
                Assert.Equal(2, staged.Length);
                // The new result is told apart from the earlier one by its GUID element; its count
                // of two matches the two SSNs in the item body.
                string result = staged.Single(r => r.Contains("<GUID>item-1</GUID>"));
                Assert.Contains("<MailPath>\\Inbox\\Finance</MailPath>", result);
                Assert.Contains("<Name>SSN</Name>", result);
                Assert.Contains("<Count>2</Count>", result);

                // A later scan in the same process writes to its own folder again.
                DDCExchange.CommitToFileSuccess("<later/>", ".exch", id.ToString());
                // The earlier files were already moved out, so only this commit's file is in
                // Success.
                Assert.Single(Directory.GetFiles(success));

                // A database failure part way ends the run with its reason.
                site.Sql("DROP TABLE tblExchErrorInfo");
                // With the error table dropped, the run stops and its ErrorString names the table
                // it could not use.
                ExchReclassification failed = new ExchReclassification();
                failed.StartReclassification(site.Profile(id), new List<ExchReclassificationDetail> { TestSite.Detail<ExchReclassificationDetail>("item-1") }, "");
                Assert.Contains("tblExchErrorInfo", failed.ErrorString);
            }
        }

        [Fact]
        public void Reclassify_ReplacesTheRowsOfAMissingItemWithOneFreshRow()
        {
            using (TestSite site = new TestSite())
            {
                // Two error rows for the same missing item, differing only in receive date.
                site.ErrorRow("item-404", "2026-12-01 10:00:00");
                site.ErrorRow("item-404", "2026-12-02 10:00:00");
                ExchReclassification job = new ExchReclassification();
                job.StartReclassification(site.Profile(8), new List<ExchReclassificationDetail>
                {
                    TestSite.Detail<ExchReclassificationDetail>("item-404"),
                    TestSite.Detail<ExchReclassificationDetail>("item-404", receiveDate: "2026-12-02 10:00:00")
                }, "");

                // Both old rows give way to a single not-found row whose ReservedDateTime is the
                // first detail's receive date, so duplicate details for one GUID add no rows.
                Assert.Equal(new[] { "item-404|The specified object was not found in the store.|2026-12-01 10:00:00" },
                    site.Rows("SELECT ItemGUID, ErrorMessage, ReservedDateTime FROM tblExchErrorInfo"));
            }
        }
    }

    public class CacheFileTests
    {
        [Fact]
        public void CommitToFile_WritesToTheProfileFolder_AndSweepsPastFiveFiles()
        {
            // A fresh profile name gives this test cache folders of its own that start empty.
            string profile = "cache-" + Guid.NewGuid().ToString("N");
            DDCExchange.CommitToFileSuccess("<x/>", ".exch", profile);
            Assert.Single(Directory.GetFiles(Path.Combine(TestSite.CacheFolder, profile, "Success"), "*.exch"));

            for (int i = 0; i < 6; i++)
            {
                DDCExchange.CommitToFileFailed("<x/>", ".exch", profile);
            }
            // After six failed commits the Failed folder is empty and all six files are in
            // staging, so the sweep moves every file, the newest included.
            Assert.Empty(Directory.GetFiles(Path.Combine(TestSite.CacheFolder, profile, "Failed")));
            Assert.Equal(6, Directory.GetFiles(Path.Combine(TestSite.CacheFolder, "TempFileServer", profile, "Failed"), "*.exch").Length);
        }
    }

    public class RuleTests
    {
        [Fact]
        public void Engine_CountsMatchesPerPattern_AndRemovesANamedOne()
        {
            using (TestSite site = new TestSite())
            {
                // The engine takes its patterns from the profile's two templates.
                DDEngine.DataDiscovery engine = new DDEngine.DataDiscovery(site.Profile(7));
                PatternCollection found = engine.Classify("SSN 123-45-6789 and 987-65-4321, card 4111111111111111");

                // Each pattern carries its match count, its own monetary value and risk level
                // unscaled by the count, and every template holding it, so SSN lists PCI,HR and
                // CreditCard only PCI.
                Assert.Equal(new[] { "CreditCard|1|25|3|PCI", "SSN|2|10|2|PCI,HR" },
                    found.Patterns.Select(p => string.Join("|", p.Name, p.Count, p.MonetaryValue, p.RiskLevel, p.Templates)));
                // Text with no match gives an empty pattern list rather than null.
                Assert.Empty(engine.Classify("nothing here").Patterns);
                // RemovePattern cuts out each match of the named pattern and leaves the
                // surrounding spaces and punctuation; the card number stays because only SSN was
                // named.
                Assert.Equal("SSN  and , card 4111111111111111", engine.RemovePattern("SSN", "SSN 123-45-6789 and 987-65-4321, card 4111111111111111"));
                // A name no template holds leaves the text unchanged.
                Assert.Equal("123-45-6789", engine.RemovePattern("Unknown", "123-45-6789"));
            }
        }

        [Fact]
        public void ServerSchema_FollowsTheMajorVersion()
        {
            DDCExchange exchange = new ExchDeclassification();
            // Worked mapping: 8 gives 0, 14 gives 1, and 15, 16 and 12 all give 4.
            Assert.Equal(new[] { 0, 1, 4, 4, 4 }, new[] { 8, 14, 15, 16, 12 }.Select(exchange.GetExchangeServerSchema));
        }

        [Fact]
        public void StoredPasswords_DecodeToWhatWasEncoded_AndPlainOnesStayAsTheyAre()
        {
            // A round trip has to survive non-ASCII characters.
            Assert.Equal("Pa55wörd!", SysazoEncryption.DecryptString(SysazoEncryption.EncryptString("Pa55wörd!")));
            // A string that was never encoded comes back as it is, so plain stored passwords such
            // as the profile's still work.
            Assert.Equal("secret", SysazoEncryption.DecryptString("secret"));
        }
    }
}
