/*
 * Converts snapshot values to culture-invariant text and back, so a value read before an update
 * can be stored as a string and restored later. Encode runs when the snapshot is taken. Decode
 * runs at undo time with the column's CLR type name, such as "System.Int32", to rebuild a typed
 * value. ConvertTo coerces a current value to that same type so the two compare equal. The
 * remaining helpers classify type names for filtering.
 */
namespace Solvedex.Application.Utilities.Updates;

/// <summary>
/// Codifica los valores de la instantánea como texto invariante y reproducible y, al deshacer,
/// los convierte de vuelta a su tipo declarado antes de comparar.
/// </summary>
public static class SnapshotValueCodec
{
    /// <summary>
    /// Null and DBNull both encode to null, so Decode gives null back for either.
    /// </summary>
    public static string? Encode(object? value)
    {
        // The specific cases must stay above the IFormattable case, because DateTime, double,
        // float, decimal and TimeSpan are all IFormattable and would otherwise lose their
        // round-trip formats. A Guid reaches the IFormattable case and gets its default format,
        // which Guid.Parse in Decode accepts.
        return value switch
        {
            null or DBNull => null,
            string text => text,
            DateTime date => date.ToString("o", System.Globalization.CultureInfo.InvariantCulture),
            bool b => b ? "True" : "False",
            double d => d.ToString("R", System.Globalization.CultureInfo.InvariantCulture),
            float f => f.ToString("R", System.Globalization.CultureInfo.InvariantCulture),
            decimal d => d.ToString(System.Globalization.CultureInfo.InvariantCulture),
            byte[] bytes => Convert.ToBase64String(bytes),
            TimeSpan span => span.ToString("c", System.Globalization.CultureInfo.InvariantCulture),
            IFormattable formattable => formattable.ToString(null, System.Globalization.CultureInfo.InvariantCulture),
            _ => value.ToString()
        };
    }

    /// <summary>
    /// An unrecognised type name returns the text unchanged, and malformed text throws the
    /// exception of the matching parse method.
    /// </summary>
    public static object? Decode(string? text, string typeName)
    {
        // A null text means the stored value was null or DBNull, whatever the type name.
        if (text is null)
        {
            return null;
        }

        // RoundtripKind keeps the DateTime Kind written by the "o" format. AllowExponent lets the
        // decimal case also read text in exponent form.
        return typeName switch
        {
            "System.String" => text,
            "System.DateTime" => DateTime.Parse(text, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.RoundtripKind),
            "System.Boolean" => bool.Parse(text),
            "System.Double" => double.Parse(text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture),
            "System.Single" => float.Parse(text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture),
            "System.Decimal" => decimal.Parse(text, System.Globalization.NumberStyles.Number | System.Globalization.NumberStyles.AllowExponent, System.Globalization.CultureInfo.InvariantCulture),
            "System.Byte" => byte.Parse(text, System.Globalization.CultureInfo.InvariantCulture),
            "System.SByte" => sbyte.Parse(text, System.Globalization.CultureInfo.InvariantCulture),
            "System.Int16" => short.Parse(text, System.Globalization.CultureInfo.InvariantCulture),
            "System.UInt16" => ushort.Parse(text, System.Globalization.CultureInfo.InvariantCulture),
            "System.Int32" => int.Parse(text, System.Globalization.CultureInfo.InvariantCulture),
            "System.UInt32" => uint.Parse(text, System.Globalization.CultureInfo.InvariantCulture),
            "System.Int64" => long.Parse(text, System.Globalization.CultureInfo.InvariantCulture),
            "System.UInt64" => ulong.Parse(text, System.Globalization.CultureInfo.InvariantCulture),
            "System.Byte[]" => Convert.FromBase64String(text),
            "System.Guid" => Guid.Parse(text),
            "System.TimeSpan" => TimeSpan.ParseExact(text, "c", System.Globalization.CultureInfo.InvariantCulture),
            _ => text
        };
    }

    /// <summary>
    /// Convierte el valor al tipo declarado para que los valores comparen por igual.
    /// </summary>
    public static object? ConvertTo(object? value, string typeName)
    {
        if (value is null)
        {
            return null;
        }

        // Boxed values of different types are not equal: an Int64 5 does not equal an Int32 5.
        // With "System.Int32", Convert.ToInt32 turns the Int64 5 into an Int32 5, which then
        // matches the decoded value.
        var invariant = System.Globalization.CultureInfo.InvariantCulture;
        // Names not listed here, such as Guid, byte array and TimeSpan, return the value
        // unchanged. A value outside the target range makes Convert throw OverflowException.
        return typeName switch
        {
            "System.String" => Convert.ToString(value, invariant),
            "System.Double" => Convert.ToDouble(value, invariant),
            "System.Single" => Convert.ToSingle(value, invariant),
            "System.Decimal" => Convert.ToDecimal(value, invariant),
            "System.Byte" => Convert.ToByte(value, invariant),
            "System.SByte" => Convert.ToSByte(value, invariant),
            "System.Int16" => Convert.ToInt16(value, invariant),
            "System.UInt16" => Convert.ToUInt16(value, invariant),
            "System.Int32" => Convert.ToInt32(value, invariant),
            "System.UInt32" => Convert.ToUInt32(value, invariant),
            "System.Int64" => Convert.ToInt64(value, invariant),
            "System.UInt64" => Convert.ToUInt64(value, invariant),
            "System.Boolean" => Convert.ToBoolean(value, invariant),
            "System.DateTime" => Convert.ToDateTime(value, invariant),
            _ => value
        };
    }

    /// <summary>¿Es entero (cualquier ancho/signo)?</summary>
    public static bool IsInteger(string typeName) => typeName is "System.Byte" or "System.SByte"
        or "System.Int16" or "System.Int32" or "System.Int64"
        or "System.UInt16" or "System.UInt32" or "System.UInt64";

    /// <summary>¿Es un número con decimales (Double, Single o Decimal)?</summary>
    public static bool IsFloating(string typeName) => typeName is "System.Double" or "System.Single" or "System.Decimal";

    /// <summary>
    /// ¿Se puede comparar en un filtro? Solo texto corto, fechas, booleanos y números.
    /// </summary>
    public static bool IsMatchable(string typeName, int? length) => typeName switch
    {
        "System.String" => length is > 0 and <= 255,
        "System.DateTime" or "System.Boolean" => true,
        _ => IsInteger(typeName) || IsFloating(typeName)
    };
}
