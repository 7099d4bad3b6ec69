// STAND-IN for SQL Server's System.Data.SqlClient: SQL Server can't run here, so these classes hand
// the project's T-SQL on to SQLite (Microsoft.Data.Sqlite), with only the members DDCExchangeMB calls.
// Data Source names a folder and Initial Catalog the database file <catalog>.db in it; only an
// existing database opens, as on a server. Credentials are not checked.
using System.Data.Common;
using System.IO;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace System.Data.SqlClient
{
    public class SqlConnectionStringBuilder : DbConnectionStringBuilder
    {
        public string DataSource { set { this["Data Source"] = value; } }

        public string InitialCatalog { set { this["Initial Catalog"] = value; } }

        public bool IntegratedSecurity { set { this["Integrated Security"] = value; } }

        public string UserID { set { this["User ID"] = value; } }

        public string Password { set { this["Password"] = value; } }

        public int ConnectTimeout { set { this["Connect Timeout"] = value; } }
    }

    public class SqlConnection : SqliteConnection
    {
        public SqlConnection(string connectionString) : base(ToSqlite(connectionString)) { }

        private static string ToSqlite(string connectionString)
        {
            DbConnectionStringBuilder settings = new DbConnectionStringBuilder { ConnectionString = connectionString };
            string file = Path.Combine((string)settings["Data Source"], settings["Initial Catalog"] + ".db");
            return new SqliteConnectionStringBuilder { DataSource = file, Mode = SqliteOpenMode.ReadWrite }.ToString();
        }
    }

    public class SqlCommand : SqliteCommand
    {
        // SQL Server runs a batch of statements that no ';' separates; SQLite needs one between them.
        private static readonly Regex StatementStart = new Regex(@"(?<!^\s*)\b(?=(delete|insert|update)\s)", RegexOptions.IgnoreCase);

        public override int ExecuteNonQuery()
        {
            CommandText = StatementStart.Replace(CommandText, ";");
            return base.ExecuteNonQuery();
        }
    }

    public class SqlParameter : SqliteParameter
    {
        public SqlParameter(string parameterName, SqlDbType dbType)
        {
            ParameterName = parameterName;
        }
    }

    public static class SqlParameterCollectionExtensions
    {
        public static SqlParameter Add(this SqliteParameterCollection parameters, string parameterName, SqlDbType dbType)
        {
            SqlParameter parameter = new SqlParameter(parameterName, dbType);
            parameters.Add(parameter);
            return parameter;
        }
    }
}
