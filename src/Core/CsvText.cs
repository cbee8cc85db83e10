using System.Text;

namespace EquivalentExchange.Core
{
    /// <summary>Pure CSV field encoding — reused by every reference export so a mod
    /// name or future localized item name can never break a column layout.</summary>
    public static class CsvText
    {
        /// <summary>RFC 4180-style quoting: fields containing the separator, quotes or
        /// line breaks are wrapped in quotes with inner quotes doubled; everything else
        /// is emitted verbatim.</summary>
        public static string Escape(string field)
        {
            if (string.IsNullOrEmpty(field))
            {
                return string.Empty;
            }
            // The separator is ';', so commas stay unquoted. Only ';', '"', CR or LF trigger
            // quoting, for example a"b;c becomes "a""b;c".
            if (field.IndexOf(';') < 0 && field.IndexOf('"') < 0 && field.IndexOf('\n') < 0 && field.IndexOf('\r') < 0)
            {
                return field;
            }
            return "\"" + field.Replace("\"", "\"\"") + "\"";
        }

        public static string Row(params string[] fields)
        {
            // Null and empty fields come out as empty columns, since Escape returns an empty
            // string for them.
            if (fields == null || fields.Length == 0)
            {
                return string.Empty;
            }
            var sb = new StringBuilder();
            for (var i = 0; i < fields.Length; i++)
            {
                if (i > 0)
                {
                    sb.Append(';');
                }
                sb.Append(Escape(fields[i]));
            }
            return sb.ToString();
        }
    }
}
