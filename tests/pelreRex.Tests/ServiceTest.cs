using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using CyrolinFunction;
using SqlServer;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace pelreRex.Tests
{
    /// <summary>
    /// The service as mono-service hosts it, with OnStart and OnStop reachable.
    /// </summary>
    public class Service : Ambassador
    {
        public void Start() { OnStart(null); }
        public new void Stop() { OnStop(); }
    }

    /// <summary>
    /// Each test gets the SQL Server stand-in on a new database made from the schema, and an empty
    /// record of the push stand-in, both hosted in this process on the addresses of App.config.
    /// </summary>
    public abstract class ServiceTest : IDisposable
    {
        static readonly string Root = FindRoot();
        static readonly string PushRecord = Path.Combine(Path.GetTempPath(), "pelreRex-push-" + Guid.NewGuid() + ".txt");
        static PushServer.PushServer push;
        // Under Mono, the first web service proxy made in a domain without an entry assembly (as
        // this test domain is) turns the configuration system to one without App.config.
        static readonly FieldInfo ConfigSystemField = typeof(ConfigurationManager).GetField("configSystem", BindingFlags.NonPublic | BindingFlags.Static);
        static readonly object ConfigSystem = ConfigSystemField.GetValue(null);
        static readonly string Connection = new clsEncryption().AesDecryptString(ConfigurationManager.ConnectionStrings["DataContext"].ConnectionString, "REPLACE_WITH_AES_KEY");
        readonly string dbFile = Path.Combine(Path.GetTempPath(), "pelreRex-" + Guid.NewGuid() + ".db");
        readonly TdsServer sql;
        protected readonly Service service;

        protected ServiceTest()
        {
            ConfigSystemField.SetValue(null, ConfigSystem);
            sql = new TdsServer(dbFile);
            sql.RunScript(File.ReadAllText(Path.Combine(Root, "src", "pelreRex", "Database", "Ambassador.sql")));
            sql.Start();
            if (push == null)
            {
                push = new PushServer.PushServer(ConfigurationManager.AppSettings["PushURL"], PushRecord);
                push.Start();
            }
            File.WriteAllText(PushRecord, "");
            // The programme runs at any hour, and no tick of the timer comes during a test.
            Sql("update Ambassador_Config set NotificationHour = 0, srv_MsTimeDelay = 3600000");
            service = new Service();
        }

        static string FindRoot()
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(dir, "pelreRex.sln")))
            {
                dir = Path.GetDirectoryName(dir.TrimEnd(Path.DirectorySeparatorChar));
            }
            return dir;
        }

        protected static string Stamp(int daysAgo)
        {
            return DateTime.Now.AddDays(-daysAgo).ToString("yyMMddHHmmssfff");
        }

        protected int Sql(string text, params object[] values)
        {
            using (SqlConnection conn = new SqlConnection(Connection))
            using (SqlCommand cmd = Command(conn, text, values))
            {
                return cmd.ExecuteNonQuery();
            }
        }

        protected List<string> Column(string text, params object[] values)
        {
            List<string> result = new List<string>();
            using (SqlConnection conn = new SqlConnection(Connection))
            using (SqlCommand cmd = Command(conn, text, values))
            using (SqlDataReader rdr = cmd.ExecuteReader())
            {
                while (rdr.Read())
                {
                    result.Add(rdr[0].ToString());
                }
            }
            return result;
        }

        static SqlCommand Command(SqlConnection conn, string text, object[] values)
        {
            conn.Open();
            SqlCommand cmd = new SqlCommand(text, conn);
            for (int i = 0; i < values.Length; i++)
            {
                cmd.Parameters.AddWithValue("@p" + i, values[i]);
            }
            return cmd;
        }

        /// <summary>
        /// A member treated and enrolled daysAgo days ago, with a phone and a push token.
        /// </summary>
        protected void Member(int userID, int daysAgo, string status = "Active", string gender = "Female", string notified = "")
        {
            Sql("insert into users_Ambassador (UserID, Status, DateEnrolled, DateTreated, DateNotified) values (@p0, @p1, @p2, @p2, @p3)", userID, status, Stamp(daysAgo), notified);
            Sql("insert into User_master (UserID, Fname, Lname, MobileNo, Model, Token, isLatinText) values (@p0, 'Name', 'Surname', '99000000', 'iPhone 12', @p1, 1)", userID, "token" + userID);
            Sql("insert into user_lite (userid, gender) values (@p0, @p1)", userID, gender);
        }

        static long tranSimID = 260000000000000000;

        /// <summary>
        /// An approved transaction from sender to receiver made daysAgo days ago; returns its TranSimID.
        /// </summary>
        protected long Payment(int sender, int receiver, int daysAgo, string type = "Wallet")
        {
            tranSimID++;
            Sql("insert into Transactions (TranSimID, Type, Status, SenderID, ReceiverID, Amount, TimeStampCreated) values (@p0, @p1, 'Approved', @p2, @p3, 10, @p4)", tranSimID, type, sender, receiver, Stamp(daysAgo));
            return tranSimID;
        }

        /// <summary>
        /// Waits for the push stand-in to record count notifications and returns them as
        /// UserID to Message.
        /// </summary>
        protected Dictionary<string, string> Pushed(int count)
        {
            string[] lines = new string[0];
            for (int i = 0; i < 100 && lines.Length < count; i++)
            {
                Thread.Sleep(100);
                lines = File.ReadAllLines(PushRecord);
            }
            Assert.Equal(count, lines.Length);
            return lines.Select(l => l.Split('\t')).ToDictionary(f => f[0], f => f[3]);
        }

        protected string Logs()
        {
            return string.Join("\n", Column("select concat(FunctionName, ': ', Description) from Ambassador_Logs order by id"));
        }

        public void Dispose()
        {
            service.Stop();
            sql.Dispose();
            SqlConnection.ClearAllPools();
            File.Delete(dbFile);
        }
    }
}
