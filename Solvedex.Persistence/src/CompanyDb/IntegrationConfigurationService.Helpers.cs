/*
 * Helpers for the integration configuration service that turn raw data-reader columns into rounded
 * amounts, bounded dates, trimmed text and optional exchange rates. They also build account-prefix
 * filters and read code/description pairs from a MySQL table. The MySQL fetch uses one connection
 * for two queries: the first lists the table's columns and passes them to a validation step, and
 * the second selects the two columns. A separate method tests a FENRINO Access file by reading its
 * company row from mdh_var.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.OleDb;
using System.Threading;
using System.Threading.Tasks;
using Solvedex.Application.Abstractions;
using Solvedex.Application.Integrations;
using Solvedex.Domain.Entities;
using Microsoft.Data.SqlClient;
using MySqlConnector;

namespace Solvedex.Persistence.CompanyDb;

public partial class IntegrationConfigurationService : IIntegrationConfigurationService
{
    private static decimal ReadAmount(int i, IDataRecord reader)
    {
      // A null column gives 0; any other value is rounded to two decimals with ties away from
      // zero, so 2.345 becomes 2.35 and -2.345 becomes -2.35.
      return !reader.IsDBNull(i) ? Math.Round(Convert.ToDecimal(reader.GetValue(i)), 2, MidpointRounding.AwayFromZero) : 0M;
    }

    private static DateTime? ReadDate(int i, IDataRecord reader)
    {
      if (reader.IsDBNull(i))
        return new DateTime?();
      try
      {
        DateTime dateTime = Convert.ToDateTime(reader.GetValue(i));
        int year = dateTime.Year;
        // Years outside 1900–2100 count as missing, and so do values that fail conversion in the
        // catch below.
        return year >= 1900 && year <= 2100 ? new DateTime?(dateTime) : new DateTime?();
      }
      catch (Exception)
      {
        return new DateTime?();
      }
    }

    private static string? ReadText(int i, IDataRecord reader)
    {
      return !reader.IsDBNull(i) ? reader.GetValue(i).ToString()?.Trim() : null;
    }

    private static decimal? ReadExchangeRate(int i, IDataRecord reader, bool hasTcCc)
    {
      // When hasTcCc is false the column is not read at all. Otherwise the rate is rounded to six
      // decimals, and zero or negative results give null, so 0.0000004 rounds to 0 and is dropped.
      if (!hasTcCc || reader.IsDBNull(i))
        return new decimal?();
      try
      {
        decimal rate = Math.Round(Convert.ToDecimal(reader.GetValue(i)), 6);
        return rate <= 0M ? new decimal?() : new decimal?(rate);
      }
      catch (Exception)
      {
        return new decimal?();
      }
    }

    private static string AccountPrefixCondition(string prefix, bool literals, List<string> list)
    {
      if (literals)
        return $"v.CUENTA LIKE '{prefix.Replace("'", "''")}%'";
      list.Add($"{prefix}%");
      return $"v.CUENTA LIKE @p{list.Count - 1}";
    }

    private static string QuoteMySqlIdentifier(string name)
    {
      // Doubling backticks keeps a name from closing the identifier early, so a`b becomes `a``b`.
      return "`" + name.Replace("`", "``") + "`";
    }

    private async Task<IReadOnlyList<(string Code, string Description)>> FetchCodeDescriptionMySqlAsync(
      IntegrationConfiguration config,
      string tableName,
      string codeColumn,
      string descColumn,
      CancellationToken cancellationToken)
    {
      // A missing secret becomes an empty password, and a missing port falls back to 3306.
      string password = await this._credentialStore.GetSecretAsync(config.CredentialKey, cancellationToken) ?? string.Empty;
      string connectionString = new MySqlConnectionStringBuilder
      {
        Server = DatabaseHostHelper.NormalizeHost(config.Host),
        Port = (uint) (config.Port ?? 3306),
        Database = config.DatabaseName,
        UserID = config.DatabaseUsername,
        Password = password,
        AllowPublicKeyRetrieval = true
      }.ConnectionString;
      await using (MySqlConnection connection = new MySqlConnection(connectionString))
      {
        await connection.OpenAsync(cancellationToken);
        await using (MySqlCommand command = connection.CreateCommand())
        {
          // DATABASE() limits the lookup to the connection's own schema, and columns are collected
          // case-insensitively.
          command.CommandText = "SELECT COLUMN_NAME FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_SCHEMA = DATABASE() AND TABLE_NAME = @t;";
          command.Parameters.AddWithValue("@t", tableName);
          await using (MySqlDataReader reader = await command.ExecuteReaderAsync(cancellationToken))
          {
            HashSet<string> columns = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            while (await reader.ReadAsync(cancellationToken))
              columns.Add(reader.GetString(0));
            ValidateCodeDescriptionColumns(tableName, codeColumn, descColumn, columns);
          }
        }
        await using (MySqlCommand command = connection.CreateCommand())
        {
          // Identifiers cannot be bound as parameters, so they are quoted instead, and this query
          // runs only after validation.
          command.CommandText = $"SELECT {QuoteMySqlIdentifier(codeColumn)}, {QuoteMySqlIdentifier(descColumn)} FROM {QuoteMySqlIdentifier(tableName)};";
          await using (MySqlDataReader reader = await command.ExecuteReaderAsync(cancellationToken))
            return ReadCodeDescriptionRows(reader);
        }
      }
    }

    private static TestConnectionResult FenrinoOpenAccessConnection(
      IntegrationConfiguration config)
    {
      using (OleDbConnection conn = new OleDbConnection($"Provider=Microsoft.ACE.OLEDB.12.0;Data Source={config.FilePath};Locale Identifier=3082;"))
      {
        conn.Open();
        using (OleDbCommand oleDbCommand = conn.CreateCommand())
        {
          oleDbCommand.CommandText = "SELECT VAR30, VAR33, VAR5 FROM mdh_var;";
          using (OleDbDataReader reader = oleDbCommand.ExecuteReader())
          {
            // Only the first row is read, and null fields get placeholder text. Both branches
            // report success, while errors from Open propagate to the caller.
            if (reader.Read())
            {
              string name = reader.IsDBNull(0) ? "(sin nombre)" : reader.GetString(0);
              string ruc = reader.IsDBNull(1) ? "(sin RUC)" : reader.GetString(1);
              string message = $"Conectado. Empresa en FENRINO: {name.Trim()} (RUC {ruc.Trim()}).{EjercicioText(reader.IsDBNull(2) ? null : reader.GetValue(2))}";
              return new TestConnectionResult() { Succeeded = true, Message = message + FenrinoAccessFile.CloudWarning(config.FilePath) };
            }
            return new TestConnectionResult() { Succeeded = true, Message = ("Conectado, pero mdh_var está vacía." + FenrinoAccessFile.CloudWarning(config.FilePath)) };
          }
        }
      }
    }
}
