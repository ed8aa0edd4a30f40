using Microsoft.Data.SqlClient;

namespace Solvedex.Persistence.CompanyDb
{
    /// <summary>
    /// Builds a SQL Server connection string; null host, database, username or password become
    /// empty strings rather than throwing.
    /// </summary>
    public static class SqlServerConnectionString
    {
        public static string Build(string host, int? port, string database, string username, string password)
        {
            var h = (host ?? string.Empty).Trim();
            bool isNamedInstance = h.Contains('\\');
            string dataSource;

            // A comma in the host means a port is already present, so an explicit port argument is
            // ignored in that case.
            if (h.Contains(','))
            {
                // The host already carries the port (e.g. "localhost,1433") — leave it alone.
                dataSource = h;
            }
            else if (port is { } p)
            {
                // An explicit port wins even over a named instance, e.g. "HOST\INSTANCE" with 1450
                // gives "HOST\INSTANCE,1450".
                dataSource = $"{h},{p}";
            }
            else
            {
                // Named instance (e.g. HOST\INSTANCE): the instance resolver determines the
                // port, so appending the default ",1433" would override the instance binding
                // and break the connection on some setups. Only append 1433 for a plain host.
                dataSource = isNamedInstance ? h : h + ",1433";
            }

            // The builder escapes values such as a password containing ';', which string
            // concatenation would not.
            var builder = new SqlConnectionStringBuilder
            {
                DataSource = dataSource,
                InitialCatalog = database ?? string.Empty,
                UserID = username ?? string.Empty,
                Password = password ?? string.Empty,
            };

            return builder.ConnectionString;
        }
    }
}
