/*
 * Runs SQL against the database named by the IEDP connection string, through whichever ADO.NET
 * provider factory that entry names. Each public method opens its own connection and disposes it
 * before returning, so calls share no connection. Queries come back as a disconnected DataSet,
 * single values come through GetScalar, and commands run together in one transaction.
 */
using System;
using System.Configuration;
using System.Data;
using System.Data.Common;

namespace PeldaLin.IEDP.DataProveder.Service
{
    /// <summary>
    /// 数据访问服务：提供程序和连接字符串取自配置文件中名为 IEDP 的 connectionStrings 项
    /// </summary>
    public class DataProviderService
    {
        public const string ConnectionName = "IEDP";

        private readonly DbProviderFactory factory;
        private readonly string connectionString;

        public DataProviderService()
        {
            // A missing IEDP entry gives null here, and the next line then throws
            // NullReferenceException; a provider name that is not registered makes GetFactory
            // throw ArgumentException.
            ConnectionStringSettings settings = ConfigurationManager.ConnectionStrings[ConnectionName];
            factory = DbProviderFactories.GetFactory(settings.ProviderName);
            connectionString = settings.ConnectionString;
        }

        /// <summary>
        /// 打开连接
        /// </summary>
        private DbConnection Open()
        {
            DbConnection connection = factory.CreateConnection();
            connection.ConnectionString = connectionString;
            connection.Open();
            return connection;
        }

        /// <summary>
        /// 通过提供程序工厂创建命令
        /// </summary>
        private DbCommand CreateCommand(DbConnection connection, string sql)
        {
            // Taking the command from the factory rather than from connection.CreateCommand lets
            // the configured factory supply its own command type.
            DbCommand command = factory.CreateCommand();
            command.Connection = connection;
            command.CommandText = sql;
            return command;
        }

        /// <summary>
        /// 查询数据
        /// </summary>
        public DataSet QueryData(string sql)
        {
            DataSet ds = new DataSet();
            using (DbConnection connection = Open())
            {
                DbDataAdapter adapter = factory.CreateDataAdapter();
                adapter.SelectCommand = CreateCommand(connection, sql);
                // Fill uses the connection that is already open, and the filled DataSet stays
                // usable after the connection is disposed.
                adapter.Fill(ds);
            }
            return ds;
        }

        /// <summary>
        /// 在一个事务中执行命令，全部成功返回true，否则回滚并返回false
        /// </summary>
        public bool ExcuteCommandWithNonData(params string[] sqlList)
        {
            using (DbConnection connection = Open())
            using (DbTransaction transaction = connection.BeginTransaction())
            {
                try
                {
                    foreach (string sql in sqlList)
                    {
                        DbCommand command = CreateCommand(connection, sql);
                        // Providers such as SqlClient refuse to run a command on a connection with
                        // a pending transaction unless the command is enlisted like this.
                        command.Transaction = transaction;
                        command.ExecuteNonQuery();
                    }
                    transaction.Commit();
                    return true;
                }
                catch (DbException)
                {
                    transaction.Rollback();
                    return false;
                }
            }
        }

        /// <summary>
        /// 返回第一行第一列，没有行时返回null
        /// </summary>
        public object GetScalar(string sql)
        {
            using (DbConnection connection = Open())
            {
                // ExecuteScalar gives DBNull rather than null when the first cell holds a NULL
                // value.
                return CreateCommand(connection, sql).ExecuteScalar();
            }
        }
    }
}
