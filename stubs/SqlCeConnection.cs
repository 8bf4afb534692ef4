// Stand-in for SQL Server Compact's SqlCeConnection, which runs on Windows only:
// the config file is an SQLite database, opened through Microsoft.Data.Sqlite.
using Microsoft.Data.Sqlite;

namespace System.Data.SqlServerCe
{
	public class SqlCeConnection : SqliteConnection
	{
		public SqlCeConnection(string connectionString) : base(connectionString) {}
	}
}
