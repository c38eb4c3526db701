using System;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;

namespace NorvoRo.Common
{
    /// <summary>
    /// SQL Server工具类
    /// 未开启事务时每次调用独立取用连接池连接，可被多个线程同时使用；
    /// BeginTransaction 后本实例的命令都在该事务内执行，直到提交或回滚
    /// </summary>
    public class DBHelpe
    {
        /// <summary>
        /// This instance is shared by every caller. Any transaction begun on it would pull all
        /// callers' commands into that transaction.
        /// </summary>
        private static readonly DBHelpe instance = new DBHelpe();
        private readonly object tranLock = new object();
        private SqlConnection tranConnection;
        private SqlTransaction transaction;

        /// <summary>
        /// 数据源连接字符串
        /// </summary>
        public string ConnectionString { get; set; }

        /// <summary>
        /// 构造函数
        /// </summary>
        public DBHelpe()
        {
            // A missing "DBConnection" entry makes this throw a NullReferenceException.
            ConnectionString = ConfigurationManager.ConnectionStrings["DBConnection"].ConnectionString;
        }

        /// <summary>
        /// 获取共享实例（不开启事务使用）
        /// </summary>
        public static DBHelpe GetInstance()
        {
            return instance;
        }

        /// <summary>
        /// 查询
        /// </summary>
        public DataTable ExecuteTable(string strSQL)
        {
            return ExecuteTable(strSQL, CommandType.Text);
        }

        /// <summary>
        /// 查询（支持存储过程和参数）
        /// </summary>
        public DataTable ExecuteTable(string strSQL, CommandType type, params SqlParameter[] parameters)
        {
            return Run(strSQL, type, parameters, command =>
            {
                DataTable dt = new DataTable();
                using (SqlDataAdapter sda = new SqlDataAdapter(command))
                {
                    sda.Fill(dt);
                }
                return dt;
            });
        }

        /// <summary>
        /// 执行SQL语句（支持参数），返回受影响行数
        /// </summary>
        public int ExecuteNonQuery(string strSQL, params SqlParameter[] parameters)
        {
            return Run(strSQL, CommandType.Text, parameters, command => command.ExecuteNonQuery());
        }

        /// <summary>
        /// 开启事务
        /// </summary>
        public void BeginTransaction()
        {
            lock (tranLock)
            {
                // Only one transaction per instance; a second Begin throws instead of orphaning
                // the first connection.
                if (transaction != null)
                {
                    throw new Exception("事务已开启.");
                }
                tranConnection = new SqlConnection(ConnectionString);
                tranConnection.Open();
                transaction = tranConnection.BeginTransaction();
            }
        }

        /// <summary>
        /// 提交事务
        /// </summary>
        public void CommitTransaction()
        {
            EndTransaction(true);
        }

        /// <summary>
        /// 回滚事务（未开启事务时不做任何事）
        /// </summary>
        public void RollbackTransaction()
        {
            EndTransaction(false);
        }

        private void EndTransaction(bool commit)
        {
            lock (tranLock)
            {
                // With no open transaction this is a no-op, so RollbackTransaction in a catch
                // block does nothing when BeginTransaction never ran.
                if (transaction == null)
                {
                    return;
                }
                try
                {
                    if (commit)
                    {
                        transaction.Commit();
                    }
                    else
                    {
                        transaction.Rollback();
                    }
                }
                finally
                {
                    // The finally block clears the state even when Commit or Rollback throws, so a
                    // later BeginTransaction can succeed.
                    transaction.Dispose();
                    tranConnection.Dispose();
                    transaction = null;
                    tranConnection = null;
                }
            }
        }

        private T Run<T>(string strSQL, CommandType type, SqlParameter[] parameters, Func<SqlCommand, T> action)
        {
            // The lock is held while the command runs because one SqlConnection cannot run
            // overlapping commands.
            lock (tranLock)
            {
                if (transaction != null)
                {
                    using (SqlCommand command = NewCommand(strSQL, type, parameters, tranConnection))
                    {
                        command.Transaction = transaction;
                        return action(command);
                    }
                }
            }
            // This path runs outside the lock, so plain calls run concurrently, each on its own
            // pooled connection. A transaction begun by another thread after the check does not
            // include this command.
            using (SqlConnection connection = new SqlConnection(ConnectionString))
            {
                connection.Open();
                using (SqlCommand command = NewCommand(strSQL, type, parameters, connection))
                {
                    return action(command);
                }
            }
        }

        private static SqlCommand NewCommand(string strSQL, CommandType type, SqlParameter[] parameters, SqlConnection connection)
        {
            SqlCommand command = new SqlCommand(strSQL, connection);
            command.CommandType = type;
            // 300 s timeout per command.
            command.CommandTimeout = 300;
            if (parameters != null && parameters.Length > 0)
            {
                // A SqlParameter can belong to only one command's collection, so the same
                // parameter objects cannot be passed to a second call.
                command.Parameters.AddRange(parameters);
            }
            return command;
        }
    }
}
