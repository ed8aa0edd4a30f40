/*
 * Maps column type descriptors, either OLE DB type numbers or SQL type names, onto the Boolean,
 * Number, Date and Text kinds, with separate checks for whole-number types.
 */
namespace Solvedex.Application.Utilities.Queries;

public static class ColumnKindMapper
{
    public static ColumnKind FromOleDbType(int oleDbType)
    {
        switch (oleDbType)
        {
            // Values from System.Data.OleDb.OleDbType.
            case 11: return ColumnKind.Boolean;
            case 2:
            case 3:
            case 4:
            case 5:
            case 6:
            case 14:
            case 16:
            case 17:
            case 18:
            case 19:
            case 20:
            case 21:
            case 131:
            case 139:
                return ColumnKind.Number;
            // Dedicated Date/Time values only, not FileTime (64).
            case 7:
            case 133:
            case 134:
            case 135:
                return ColumnKind.Date;
            // Every number not listed above falls back to Text.
            default: return ColumnKind.Text;
        }
    }

    /// <summary>
    /// These are a subset of the Number cases above: 4, 5, 6, 14, 131 and 139 give Number there but
    /// are not treated as integers here.
    /// </summary>
    public static bool IsIntegerOleDbType(int oleDbType)
    {
        return oleDbType is 2 or 3 or 16 or 17 or 18 or 19 or 20 or 21;
    }

    public static bool IsIntegerSqlTypeName(string typeName)
    {
        // Trimming and lowercasing come before an exact match, so " BIGINT " passes but "int(11)"
        // or "unsigned int" does not.
        string lowered = typeName.Trim().ToLowerInvariant();
        return lowered is "int" or "integer" or "bigint" or "smallint" or "tinyint" or "mediumint";
    }

    public static ColumnKind FromSqlTypeName(string typeName)
    {
        // This uses the same normalisation as IsIntegerSqlTypeName, so a name with a size or
        // precision suffix, such as "decimal(10,2)", matches no case and becomes Text.
        switch (typeName.Trim().ToLowerInvariant())
        {
            case "bit": case "bool": case "boolean": return ColumnKind.Boolean;
            case "int": case "integer": case "bigint": case "smallint": case "tinyint":
            case "decimal": case "numeric": case "real": case "float": case "double":
            case "money": case "smallmoney": case "mediumint":
                return ColumnKind.Number;
            case "date": case "datetime": case "datetime2": case "smalldatetime":
            case "datetimeoffset": case "timestamp":
                return ColumnKind.Date;
            default: return ColumnKind.Text;
        }
    }
}
