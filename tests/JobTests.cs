/*
 * Tests the plug-in's setting, signing, document and token jobs by calling them directly and then
 * reading the database back with raw SQL through a DataManager. The constructor runs again for
 * every test, since xUnit makes a new instance per test. It opens a database file under a new Guid
 * name, so DataManager.Open always builds it from the schema scripts. It also sets a host setting
 * through the environment, which is where Config.AppSettings reads it. The helpers build unsaved
 * records with CanInsert granted and form senders over Invoices row 1. The one ProcessHelper is
 * passed by value to the insert jobs and by ref to the rest, so what one call leaves in it can
 * still be there for the next call in the same test.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using OBRIVIA;
using OBRIVIA.Data;
using OBRIVIA.Exceptions;
using OBRIVIA.Objects;
using OBRIVIA.Processing;
using OBRIVIA.Security;
using OBRIVIA.Utilities.General;
using Xunit;

namespace Tests
{
    // The plug-in's jobs as the host calls them, each test over a new database made from the schemas, with
    // an entity Invoices whose signing is off.
    public class JobTests
    {
        /// <summary>
        /// Documents are mapped under the temp folder, so a stored path that is only a temp file's
        /// name resolves to that file through MapDocumentPath.
        /// </summary>
        readonly ConfToken token = new ConfToken(Path.GetTempPath());
        /// <summary>
        /// Shared by every call in a test, so an exception recorded by one job stays here until a
        /// later job replaces it or the test clears it.
        /// </summary>
        ProcessManager.ProcessHelper ret;

        public JobTests()
        {
            // A fresh name each time means the file never exists yet, which makes Open run
            // Host.sql and Schema.sql over an empty database.
            DataManager.Open(Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".db"));
            // Config.AppSettings reads the environment, so this makes ABH_SIGN_URL a present host
            // setting for the jobs.
            Environment.SetEnvironmentVariable("ABH_SIGN_URL", "http://localhost");
            ret = new ProcessManager.ProcessHelper { ConfToken = token };
            // The column is declared bit, so DataManager reads it back as bool. Its default of 0
            // applies to the 'Main' row inserted after it.
            Sql("create table Invoices (InvoiceID integer primary key); insert into Invoices values (1);"
                + "alter table companies add column Invoices bit not null default 0; insert into companies (Company) values ('Main')");
        }

        /// <summary>
        /// GetValue gives the first column of the first row, or null when the statement yields no
        /// rows. Integers come back as int, which is why the counts are compared with int literals;
        /// the connection name is ignored.
        /// </summary>
        static object Sql(string sql) => new DataManager("base").GetValue(sql);

        /// <summary>
        /// The flags are bit columns and so read back as bool, which is why tests compare them with
        /// true and false rather than 1 and 0.
        /// </summary>
        static object Flag(string column, string settingId) => Sql("select " + column + " from AbhIntegrationSettings where SettingID = '" + settingId + "'");

        /// <summary>
        /// A blank "what" gives a new record whose columns all start as DBNull. Tests that check
        /// refusal clear CanInsert afterwards.
        /// </summary>
        EntityObject Record(string table, string what = "") => new EntityObject(table, what, token) { CanInsert = true };

        /// <summary>
        /// The record is not saved here; only SettingID and RoutingWayTypeID are set, and the
        /// routing way defaults to the remote code "2".
        /// </summary>
        EntityObject Setting(string settingId, string routingWayTypeId = Enums.AbhRoutingWayType.Remote)
        {
            var setting = Record("AbhIntegrationSettings");
            setting["SettingID"] = settingId;
            setting["RoutingWayTypeID"] = routingWayTypeId;
            return setting;
        }

        /// <summary>
        /// The Company value is the entity's name, the same name as the bit column added to
        /// companies in the constructor.
        /// </summary>
        EntityObject SignSetting()
        {
            var setting = Record("abhSignSetting");
            setting["Company"] = "Invoices";
            return setting;
        }

        /// <summary>
        /// Loads Invoices row 1 by its key value and puts the chosen source into the form values as
        /// cmbSource; a blank source is the default.
        /// </summary>
        ProcessManager.FormSender Sender(string source = "") =>
            new ProcessManager.FormSender { Entity = Record("Invoices", "1"), ObjectName = "Invoices", FormValues = new BaseCollection { { "cmbSource", source } } };

        [Fact]
        public void RemoteIntegrationSetting_TurnsEachServiceOn()
        {
            // With a remote routing way, both service rows must end with their flag on. The flags
            // are read back from the rows whose IDs are the two service names.
            Assert.True(Integrations.InsertAbhIntegrationSetting(Setting("Main"), ret));
            Assert.Equal(true, Flag("Submit_Srv_Flg", "Integration.Security.Submit"));
            Assert.Equal(true, Flag("Retrieve_Srv_Flg", "Integration.Security.Retrieval"));
        }

        [Fact]
        public void IntegrationSetting_TurnsOnOnlyAServiceThatIsOff()
        {
            // Routing way "1" is not the remote code, so after the insert no row in the table may
            // have either flag on.
            Assert.True(Integrations.InsertAbhIntegrationSetting(Setting("Local", "1"), ret));
            Assert.Equal(0, Sql("select count(1) from AbhIntegrationSettings where Submit_Srv_Flg = 1 or Retrieve_Srv_Flg = 1"));

            // Submit already on in the new record leaves the Submit row's flag off. Only
            // Retrieval, still off, is turned on.
            var submitting = Setting("Main");
            submitting["Submit_Srv_Flg"] = true;
            Assert.True(Integrations.InsertAbhIntegrationSetting(submitting, ret));
            Assert.Equal(false, Flag("Submit_Srv_Flg", "Integration.Security.Submit"));
            Assert.Equal(true, Flag("Retrieve_Srv_Flg", "Integration.Security.Retrieval"));
        }

        [Fact]
        public void SignSetting_CreatesOnlyTheMissingParameters()
        {
            // Seeds one of the parameters beforehand. The job must create the missing
            // ABH_SIGN_SERVER_URL with "1" and leave this one's 'kept' value untouched.
            Sql("insert into customparameters values ('ABH_SIGN_URL', 'kept')");
            Assert.True(Sign.InsertAbhSignSetting(SignSetting(), ret));
            Assert.Equal(1, Sql("select count(1) from abhSignSetting where Company = 'Invoices'"));
            Assert.Equal("1", Sql("select value from customparameters where customparameter = 'ABH_SIGN_SERVER_URL'"));
            Assert.Equal("kept", Sql("select value from customparameters where customparameter = 'ABH_SIGN_URL'"));
        }

        [Fact]
        public void SettingInserts_AreRefusedWithoutPrivilege()
        {
            // Clearing CanInsert must make each job return false with a LocalizedException instead
            // of inserting.
            var setting = Setting("Main");
            setting.CanInsert = false;
            Assert.False(Integrations.InsertAbhIntegrationSetting(setting, ret));
            Assert.IsType<LocalizedException>(ret.LastException);

            var signSetting = SignSetting();
            signSetting.CanInsert = false;
            // Cleared so that the next assertion sees the sign job's own exception and not the one
            // left by the integration job.
            ret.LastException = null;
            Assert.False(Sign.InsertAbhSignSetting(signSetting, ret));
            Assert.IsType<LocalizedException>(ret.LastException);
            // Neither refused call may add a row: the settings table still counts 2 and
            // abhSignSetting stays empty.
            Assert.Equal(2, Sql("select count(1) from AbhIntegrationSettings"));
            Assert.Equal(0, Sql("select count(1) from abhSignSetting"));
        }

        [Fact]
        public void SettingInserts_ReportTheRecordsOwnFailure()
        {
            // Reusing a service row's SettingID makes the record's own insert fail. The job must
            // hand back that very exception object (Assert.Same), not a new one.
            var setting = Setting("Integration.Security.Submit");
            Assert.False(Integrations.InsertAbhIntegrationSetting(setting, ret));
            Assert.NotNull(ret.LastException);
            Assert.Same(setting.LastException, ret.LastException);

            // A sign setting for Invoices is already there, so this insert fails too. ret is not
            // cleared, and NotSame proves the old exception was replaced rather than kept.
            Sql("insert into abhSignSetting (Company) values ('Invoices')");
            var signSetting = SignSetting();
            Assert.False(Sign.InsertAbhSignSetting(signSetting, ret));
            Assert.NotSame(setting.LastException, ret.LastException);
            Assert.Same(signSetting.LastException, ret.LastException);
        }

        [Fact]
        public void SendSignDocument_AlertsWithSigningOff_AndFailsWithoutItsFile()
        {
            // The temp file really exists, so document d1 stores only its file name, which
            // resolves under the token's temp folder. Document d2 points to a file that is never
            // created.
            string file = Path.GetTempFileName();
            Sql("insert into document (DocGuid, EntityObject) values ('d1', 'Invoices'), ('d2', 'Invoices');"
                + "insert into storeddocument values ('d1', '" + Path.GetFileName(file) + "'), ('d2', 'missing.pdf')");
            // With signing off, sending d1 still succeeds but sets JSCode to an alert() call. d2
            // must fail with FileNotFoundException recorded in ret.
            Assert.True(Sign.AbhSendSignDocument(Record("Invoices", "1"), "d1", "Main", "", "", "", "", "", ref ret));
            Assert.StartsWith("alert(", ret.JSCode);

            Assert.False(Sign.AbhSendSignDocument(Record("Invoices", "1"), "d2", "Main", "", "", "", "", "", ref ret));
            Assert.IsType<FileNotFoundException>(ret.LastException);
        }

        [Fact]
        public void GetSign_WithNothingPending_Succeeds()
        {
            // The only sign request already carries a dateSign, so the job has nothing to fetch
            // and must still report success.
            Sql("insert into AbhSign (id, plugin, dateSign) values ('r1', 'Invoices', '2026-01-01')");
            Assert.True(Sign.AbhGetSign(Record("Invoices", "1"), ref ret));
        }

        [Fact]
        public void GetCredits_WithoutCredentials_IsZero()
        {
            // A sign setting with a user but no other credentials must give the credits as the
            // string "0", not as a number.
            Sql("insert into abhSignSetting (Company, [user]) values ('Invoices', 'demo')");
            Assert.Equal("0", Sign.AbhGetCredits(Record("Invoices", "1"), ref ret));
        }

        [Fact]
        public void SaveUserToken_CountsTheExpiryFromNow()
        {
            // The token's procedure and parameters under the string-table stand-in's names, kept as a table.
            Sql("create table Text165 (Text156, Text157, Text158, Text163, Text164)");
            Token.saveUserToken("admin", "sign", new Dictionary<string, object> { { "Text152", "abc" }, { "Text162", 3600 } });
            // Saving happens before this Now is read, so the expiry is at most Now+3600. The lower
            // bound allows up to ten seconds between saving and checking.
            var expires = DateTime.Parse((string)Sql("select Text163 from Text165"));
            Assert.InRange(expires, DateTime.Now.AddSeconds(3590), DateTime.Now.AddSeconds(3600));
        }

        [Fact]
        public void SetDocuments_ListsTheRecordsDocumentsOnlyWithAnAttachmentConfig()
        {
            // Without an attachment config for the entity, the only action returned is
            // CurrentCredits.
            Assert.Equal(new[] { "CurrentCredits" }, Sign.AbhSetDocuments(Sender(), ref ret).Select(a => a.PropertyName));

            // Item names the record's column whose value filters the documents. InvoiceID 1
            // becomes Data='1' in the first action's SQL, and the following action holds "0".
            Sql("insert into ConfAbhSignAttachDocERP (Entity, Item) values ('Invoices', 'InvoiceID')");
            var actions = Sign.AbhSetDocuments(Sender(), ref ret);
            Assert.True(ret.Success);
            Assert.Equal("select DocGuid from Document where EntityObject='Invoices' and Data='1'", actions[0].newSQL);
            Assert.Equal("0", actions[1].newValue);
        }

        [Fact]
        public void SetCategory_ListsCategoriesOnlyForASourceWithDocuments()
        {
            // Source Invoices has a document and one category, so one CmbCategory action lists
            // exactly that category. Source Orders has no documents, and its action carries no
            // items (null).
            Sql("insert into document (DocGuid, Entity) values ('d1', 'Invoices'); insert into documentcategories (category, Entity) values ('Contracts', 'Invoices')");
            var action = Sign.AbhSetCategoryERP(Sender("Invoices"), ref ret).Single();
            Assert.Equal("CmbCategory", action.PropertyName);
            Assert.Equal("Contracts", action.newSqlItems.Single()["category"]);

            Assert.Null(Sign.AbhSetCategoryERP(Sender("Orders"), ref ret).Single().newSqlItems);
        }
    }
}
