/*
 * Wraps one MySQL connection that is opened on first use and reused by every statement run on the
 * instance. The caller sets ConnectionString before the first call. GetConnection then creates,
 * reopens or repairs Connection as needed, and the Exec methods run a command or adapter on it and
 * wrap any error in a new Exception. Dispose closes and drops the connection, and a later call
 * opens a fresh one. Connection is public and settable, so an assigned connection is used instead
 * of a new one.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using MySql.Data.MySqlClient;

namespace NorvoRo.Common
{
    /// <summary>
    /// MySql工具类
    /// </summary>
    public class MySqlUtils : IDisposable
    {
        private string _connectionString;

        /// <summary>
        /// 数据源连接字符串
        /// </summary>
        public string ConnectionString
        {
            get { return _connectionString; }
            // Changing the string reaches an existing connection only when that connection is next
            // reopened from the Closed state.
            set { _connectionString = value; }
        }

        /// <summary>
        /// 连接
        /// </summary>
        public MySqlConnection Connection
        {
            get;
            set;
        }

        /// <summary>
        /// 构造函数
        /// </summary>
        public MySqlUtils()
        {
        }

        /// <summary>
        /// 打开连接
        /// </summary>
        /// <returns></returns>
        public MySqlConnection GetConnection()
        {
            try
            {
                // The connection is created lazily, so an instance can be built before its
                // connection string is set.
                if (Connection == null)
                {
                    Connection = new MySqlConnection();
                    Connection.ConnectionString = _connectionString;
                }

                // A broken connection is closed first, so the Closed branch below reopens it.
                if (Connection.State == ConnectionState.Broken)
                {
                    Connection.Close();
                }

                if (Connection.State == ConnectionState.Closed)
                {
                    // The string is reassigned on each reopen, so a changed ConnectionString takes
                    // effect.
                    Connection.ConnectionString = _connectionString;
                    Connection.Open();
                }

                return Connection;

            }
            catch (Exception e)
            {
                // Only the message of the underlying error is kept; its type and stack are not
                // attached as an inner exception.
                throw new Exception("获取连接失败.\r\n" + e.Message);
            }
        }

        /// <summary>  
        /// 关闭并释放数据库连接  
        /// </summary>  
        public void Dispose()
        {
            if (Connection != null)
            {
                if (Connection.State != ConnectionState.Closed)
                {
                    Connection.Close();
                }

                Connection.Dispose();
                // Clearing the field makes GetConnection build a new connection if the instance is
                // used again after Dispose.
                Connection = null;
            }
        }

        /// <summary>
        /// 查询
        /// </summary>
        /// <param name="strSQL"></param>
        /// <returns></returns>
        public DataTable ExecQuery(string strSQL)
        {
            DataSet ds = new DataSet();
            try
            {
                using (MySqlDataAdapter mda = new MySqlDataAdapter(strSQL, this.GetConnection()))
                {
                    // Fill creates one table per result set; only the first table is returned and
                    // any later ones are discarded.
                    mda.Fill(ds);
                    if (System.DBNull.Value.Equals(ds) || ds.Tables.Count < 1 || System.DBNull.Value.Equals(ds.Tables[0]))
                    {
                        // A statement that returns no result set leaves no table and ends here;
                        // the catch below wraps this message again.
                        throw new Exception("查询结果为空.");
                    }

                    return ds.Tables[0];
                }
            }
            catch (Exception e)
            {
                throw new Exception(e.Message, e);
            }
        }

        /// <summary>
        /// 执行SQL语句
        /// </summary>
        /// <param name="strSQL"></param>
        /// <returns></returns>
        public int ExecNonQuery(string strSQL)
        {
            try
            {
                using (MySqlCommand command = new MySqlCommand(strSQL, this.GetConnection()))
                {
                    // The count returned comes straight from ExecuteNonQuery, and any error
                    // message carries the full SQL text.
                    return command.ExecuteNonQuery();
                }
            }
            catch (Exception e)
            {
                throw new Exception("执行SQL失败: " + strSQL + "\r\n" + e.Message, e);
            }
        }

        /// <summary>
        /// 执行SQL语句（支持参数化）
        /// </summary>
        /// <param name="strSQL">SQL语句</param>
        /// <param name="parameters">参数</param>
        /// <returns></returns>
        public int ExecNonQuery(string strSQL, params MySql.Data.MySqlClient.MySqlParameter[] parameters)
        {
            try
            {
                using (MySqlCommand command = new MySqlCommand(strSQL, this.GetConnection()))
                {
                    if (parameters != null && parameters.Length > 0)
                    {
                        // A null or empty array runs the statement with no parameters, the same as
                        // the other overload.
                        command.Parameters.AddRange(parameters);
                    }
                    return command.ExecuteNonQuery();
                }
            }
            catch (Exception e)
            {
                throw new Exception("执行SQL失败: " + strSQL + "\r\n" + e.Message, e);
            }
        }
    }
}
