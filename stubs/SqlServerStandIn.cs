// SQL Server 的替身（stand-in），不是 SQL Server：一个 ADO.NET 提供程序工厂，
// 把所有工作交给 Mono 自带的 SQLite 提供程序（不变名称 "Mono.Data.Sqlite"），
// 自己只把 T-SQL 的 "select top N ..." 改写为 SQLite 的 "... limit N"。
using System.Data;
using System.Data.Common;
using System.Text.RegularExpressions;

namespace SqlServerStandIn
{
    /// <summary>
    /// 替身提供程序工厂，配置文件中以 SqlServerStandIn 注册
    /// </summary>
    public sealed class SqlServerStandInFactory : DbProviderFactory
    {
        public static readonly SqlServerStandInFactory Instance = new SqlServerStandInFactory();

        private static readonly DbProviderFactory sqlite = DbProviderFactories.GetFactory("Mono.Data.Sqlite");

        /// <summary>
        /// Unlike SqlClientFactory, this factory hands out SQLite connections, and members it does
        /// not override, such as CreateParameter, return the base class's null.
        /// </summary>
        public override DbConnection CreateConnection()
        {
            return sqlite.CreateConnection();
        }

        public override DbCommand CreateCommand()
        {
            return new StandInCommand(sqlite.CreateCommand());
        }

        public override DbDataAdapter CreateDataAdapter()
        {
            return sqlite.CreateDataAdapter();
        }
    }

    /// <summary>
    /// 改写 T-SQL 后交给 SQLite 命令执行
    /// </summary>
    public sealed class StandInCommand : DbCommand
    {
        private static readonly Regex top = new Regex(@"^\s*select\s+top\s+(\d+)\s+(.*?)\s*$", RegexOptions.IgnoreCase | RegexOptions.Singleline);

        private readonly DbCommand inner;

        public StandInCommand(DbCommand inner)
        {
            this.inner = inner;
        }

        public override string CommandText
        {
            get { return inner.CommandText; }
            // Only a leading select top with a bare number is rewritten; for example, select top 5
            // * from t becomes select * from t limit 5. SQL Server's TOP (N), PERCENT and subquery
            // forms pass through unchanged.
            set { inner.CommandText = value == null ? null : top.Replace(value, "select $2 limit $1"); }
        }

        public override int CommandTimeout
        {
            get { return inner.CommandTimeout; }
            set { inner.CommandTimeout = value; }
        }

        public override CommandType CommandType
        {
            get { return inner.CommandType; }
            set { inner.CommandType = value; }
        }

        public override UpdateRowSource UpdatedRowSource
        {
            get { return inner.UpdatedRowSource; }
            set { inner.UpdatedRowSource = value; }
        }

        protected override DbConnection DbConnection
        {
            get { return inner.Connection; }
            set { inner.Connection = value; }
        }

        protected override DbParameterCollection DbParameterCollection
        {
            get { return inner.Parameters; }
        }

        protected override DbTransaction DbTransaction
        {
            get { return inner.Transaction; }
            set { inner.Transaction = value; }
        }

        public override bool DesignTimeVisible
        {
            get { return inner.DesignTimeVisible; }
            set { inner.DesignTimeVisible = value; }
        }

        public override void Cancel()
        {
            inner.Cancel();
        }

        protected override DbParameter CreateDbParameter()
        {
            return inner.CreateParameter();
        }

        protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior)
        {
            return inner.ExecuteReader(behavior);
        }

        public override int ExecuteNonQuery()
        {
            return inner.ExecuteNonQuery();
        }

        public override object ExecuteScalar()
        {
            return inner.ExecuteScalar();
        }

        public override void Prepare()
        {
            inner.Prepare();
        }
    }
}
