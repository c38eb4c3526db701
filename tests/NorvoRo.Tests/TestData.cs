using System;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using MySqlConnector;
using Newtonsoft.Json.Linq;

namespace NorvoRo.Tests
{
    /// <summary>Makes the tests' own data: the ERP and CRM stand-ins' data files, rows in the SQL Server stand-in and in MariaDB.</summary>
    public static class TestData
    {
        static string RunFile(string variable, string name) =>
            Environment.GetEnvironmentVariable(variable)
            ?? Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../../run", name));

        public static string ErpFile => RunFile("K3CLOUD_DATA", "k3cloud.json");
        public static string CrmFile => RunFile("CRM_DATA", "crm.json");

        public static void WriteErp(JObject bills) => File.WriteAllText(ErpFile, bills.ToString());
        public static JObject ReadErp() => JObject.Parse(File.ReadAllText(ErpFile));
        public static void WriteCrm(JObject records) => File.WriteAllText(CrmFile, records.ToString());
        public static JObject ReadCrm() => JObject.Parse(File.ReadAllText(CrmFile));

        const string SqlServer = "Data Source=127.0.0.1,14330;Initial Catalog=norvoro;User ID=sa;Password=norvoro;Encrypt=false";
        const string OaServer = "Server=127.0.0.1;Port=3306;Database=ecology;Uid=norvoro;Pwd=norvoro;SslMode=None";

        /// <summary>Runs T-SQL on the SQL Server stand-in and returns the first result set.</summary>
        public static DataTable Sql(string tsql)
        {
            using var connection = new SqlConnection(SqlServer);
            connection.Open();
            using var command = new SqlCommand(tsql, connection);
            var table = new DataTable();
            using (var reader = command.ExecuteReader()) table.Load(reader);
            return table;
        }

        /// <summary>Runs SQL on the OA database (MariaDB) and returns the first result set.</summary>
        public static DataTable Oa(string sql)
        {
            using var connection = new MySqlConnection(OaServer);
            connection.Open();
            using var command = new MySqlCommand(sql, connection);
            var table = new DataTable();
            using (var reader = command.ExecuteReader()) table.Load(reader);
            return table;
        }
    }
}
