/*
 * Serializes inventory cells to one string and back. Encode writes only cells that have a prefab
 * and a positive stack, always in the v3 layout. It joins fields through AppendField and
 * percent-escapes every text field, so a '|' or ';' inside a name or custom data cannot split a
 * field or a record. Decode splits the string into records and sends any record containing '|' to
 * DecodeRecord, which dispatches on the version tag; any other record goes to the legacy
 * 'prefab:stack' reader. Unparsable numbers fall back to defaults instead of failing, and a record
 * that decodes to null is dropped without affecting its neighbours.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace EquivalentExchange.Core
{
    /// <summary>
    /// v1 records carry no grid position. v2 records store a grid column from the
    /// older layout, shifted on read. v3 records store the current grid position.
    /// CustomData stays last in every version.
    /// </summary>
    // Encodes the cells of a converter inventory as a single string: one record per
    // non-empty cell, '|'-separated fields and ';' between records.
    //
    // Record v3 layout:
    //   v3 | prefab | stack | quality | variant | durability | worldLevel |
    //      crafterId | crafterName | pickedUp | cheated | gridX | gridY | customCount | k,v...
    // v2 has the same fields; its GridX is shifted by two columns on decode.
    // v1 has no spatial coordinates; its custom-data count sits right after the cheated flag.
    public static class CellItemCodec
    {
        /// <summary>
        /// This is the only tag Encode writes; Decode also accepts "v2" and "v1".
        /// </summary>
        private const string Version = "v3";
        /// <summary>
        /// Columns added to a decoded v2 GridX; for example, a stored column 1 decodes to 3.
        /// </summary>
        private const int V2LayoutShift = 2;
        private const char RecordSeparator = ';';
        private const char FieldSeparator = '|';

        public static string Encode(IEnumerable<CellItem> items)
        {
            if (items == null)
                return string.Empty;

            var sb = new StringBuilder();
            foreach (CellItem item in items)
            {
                // Cells without a prefab or with a non-positive stack produce no record, and
                // DecodeCommon rejects the same cases on read.
                if (item == null || string.IsNullOrEmpty(item.Prefab) || item.Stack <= 0)
                    continue;

                // Records are separated, not terminated, so the output never ends with ';'.
                if (sb.Length > 0)
                    sb.Append(RecordSeparator);

                AppendField(sb, Version);
                AppendField(sb, Escape(item.Prefab));
                AppendField(sb, item.Stack.ToString(CultureInfo.InvariantCulture));
                // Quality is floored at 1 and variant at 0 on write, and DecodeCommon applies the
                // same floors on read; for example, quality 0 round-trips as 1.
                AppendField(sb, Math.Max(1, item.Quality).ToString(CultureInfo.InvariantCulture));
                AppendField(sb, Math.Max(0, item.Variant).ToString(CultureInfo.InvariantCulture));
                // The round-trip format "R" lets the float parse back to the same value;
                // ParseFloat substitutes -1 when it cannot parse it.
                AppendField(sb, item.Durability.ToString("R", CultureInfo.InvariantCulture));
                AppendField(sb, item.WorldLevel.ToString(CultureInfo.InvariantCulture));
                AppendField(sb, item.CrafterId.ToString(CultureInfo.InvariantCulture));
                AppendField(sb, Escape(item.CrafterName ?? string.Empty));
                AppendField(sb, item.PickedUp ? "1" : "0");
                AppendField(sb, item.Cheated ? "1" : "0");
                AppendField(sb, item.GridX.ToString(CultureInfo.InvariantCulture));
                AppendField(sb, item.GridY.ToString(CultureInfo.InvariantCulture));
                // A null dictionary writes a count of 0 and no pairs.
                Dictionary<string, string> data = item.CustomData ?? new Dictionary<string, string>();
                // Appended directly instead of through AppendField; the builder already holds this
                // record's fields here, so the result is the same '|' prefix.
                sb.Append(FieldSeparator).Append(data.Count.ToString(CultureInfo.InvariantCulture));
                foreach (KeyValuePair<string, string> entry in data)
                {
                    // Keys and values alternate after the count, so a count of 2 gives
                    // k1|v1|k2|v2. DecodeCustomData reads them back starting at index 14.
                    sb.Append(FieldSeparator).Append(Escape(entry.Key));
                    sb.Append(FieldSeparator).Append(Escape(entry.Value));
                }
            }
            return sb.ToString();
        }

        public static List<CellItem> Decode(string raw)
        {
            var result = new List<CellItem>();
            if (string.IsNullOrEmpty(raw))
                return result;

            // Empty pieces from ";;" or a leading ';' are skipped.
            foreach (string record in raw.Split(RecordSeparator))
            {
                if (string.IsNullOrEmpty(record))
                    continue;
                try
                {
                    // Every field after the version tag is joined with '|', so a versioned record
                    // always contains one; a record without '|' can only be the legacy form.
                    CellItem item = record.IndexOf(FieldSeparator) >= 0
                        ? DecodeRecord(record)
                        : DecodeLegacyRecord(record);
                    if (item != null)
                        result.Add(item);
                }
                catch (UriFormatException)
                {
                    // Corrupt escape sequence in a single record: skip it, keep the rest.
                }
            }
            return result;
        }

        private static CellItem DecodeRecord(string record)
        {
            string[] fields = record.Split(FieldSeparator);
            if (fields.Length < 2)
                return null;

            // An unknown version tag yields null, and the record is dropped.
            if (fields[0] == Version)
                return DecodeV3(fields);
            if (fields[0] == "v2")
                return DecodeV2(fields);
            if (fields[0] == "v1")
                return DecodeV1(fields);
            return null;
        }

        private static CellItem DecodeV3(string[] fields)
        {
            // Requires the eleven shared fields, both grid fields and the count; pairs beyond that
            // may be missing.
            if (fields.Length < 14)
                return null;
            CellItem item = DecodeCommon(fields);
            if (item == null)
                return null;
            item.GridX = ParseInt(fields[11]);
            item.GridY = ParseInt(fields[12]);
            DecodeCustomData(item, fields, ParseInt(fields[13]), 14);
            return item;
        }

        private static CellItem DecodeV2(string[] fields)
        {
            if (fields.Length < 14)
                return null;
            CellItem item = DecodeCommon(fields);
            if (item == null)
                return null;
            item.GridX = ParseInt(fields[11]);
            // A negative column means no position and is kept as-is: -1 stays -1, while 0 becomes
            // 2.
            if (item.GridX >= 0)
                item.GridX += V2LayoutShift;
            item.GridY = ParseInt(fields[12]);
            DecodeCustomData(item, fields, ParseInt(fields[13]), 14);
            return item;
        }

        private static CellItem DecodeV1(string[] fields)
        {
            if (fields.Length < 12)
                return null;
            CellItem item = DecodeCommon(fields);
            if (item == null)
                return null;
            // v1 stores the custom count at index 11, where later versions store GridX, so GridX
            // and GridY are not set here.
            DecodeCustomData(item, fields, ParseInt(fields[11]), 12);
            return item;
        }

        private static CellItem DecodeCommon(string[] fields)
        {
            var item = new CellItem
            {
                Prefab = Unescape(fields[1]),
                Stack = ParseInt(fields[2]),
                Quality = ParseInt(fields[3]),
                Variant = ParseInt(fields[4]),
                Durability = ParseFloat(fields[5]),
                WorldLevel = ParseByte(fields[6]),
                CrafterId = ParseLong(fields[7]),
                CrafterName = Unescape(fields[8]),
                PickedUp = fields[9] == "1",
                Cheated = fields[10] == "1",
            };
            // The check runs after parsing, so a stack that fails to parse becomes 0 and drops the
            // whole record.
            if (string.IsNullOrEmpty(item.Prefab) || item.Stack <= 0)
                return null;
            item.Quality = Math.Max(1, item.Quality);
            item.Variant = Math.Max(0, item.Variant);
            return item;
        }

        private static void DecodeCustomData(CellItem item, string[] fields, int customCount,
            int firstKeyIndex)
        {
            // A count of zero or below, including an unparsable count, reads no pairs.
            for (int i = 0; i < customCount; i++)
            {
                int keyIndex = firstKeyIndex + i * 2;
                int valueIndex = keyIndex + 1;
                // Stops at a truncated pair instead of reading past the array; pairs already read
                // are kept.
                if (valueIndex >= fields.Length)
                    return;
                string key = Unescape(fields[keyIndex]);
                // Empty keys are skipped, and a repeated key keeps the later value.
                if (!string.IsNullOrEmpty(key))
                    item.CustomData[key] = Unescape(fields[valueIndex]);
            }
        }

        // Legacy records ("Wood:5") carry only a prefab and a stack: no spatial
        // coordinates and no rich metadata.
        private static CellItem DecodeLegacyRecord(string record)
        {
            int separator = record.IndexOf(':');
            // Rejects a record with no ':' at all, or with ':' at index 0, which would leave an
            // empty prefab.
            if (separator <= 0)
                return null;
            string prefab = record.Substring(0, separator).Trim();
            if (!int.TryParse(record.Substring(separator + 1).Trim(), NumberStyles.Integer,
                    CultureInfo.InvariantCulture, out int stack) || stack <= 0)
                return null;
            // Legacy items get quality 1 and durability -1, the same value ParseFloat uses when
            // durability is unreadable.
            return new CellItem { Prefab = prefab, Stack = stack, Quality = 1,
                Durability = -1f, CrafterName = "" };
        }

        private static void AppendField(StringBuilder sb, string value)
        {
            // Omits the separator at the very start and right after a ';', so each record begins
            // with its version tag.
            if (sb.Length > 0 && sb[sb.Length - 1] != RecordSeparator)
                sb.Append(FieldSeparator);
            sb.Append(value);
        }

        /// <summary>
        /// Percent-escaping encodes '|' and ';', so escaped text never contains either separator.
        /// </summary>
        private static string Escape(string value) =>
            Uri.EscapeDataString(value ?? string.Empty);

        private static string Unescape(string value) =>
            Uri.UnescapeDataString(value ?? string.Empty);

        /// <summary>
        /// The parse helpers never throw: invalid or out-of-range text gives 0, or -1 in
        /// ParseFloat.
        /// </summary>
        private static int ParseInt(string value) =>
            int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int result)
                ? result
                : 0;

        private static long ParseLong(string value) =>
            long.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out long result)
                ? result
                : 0L;

        private static byte ParseByte(string value) =>
            byte.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out byte result)
                ? result
                : (byte)0;

        private static float ParseFloat(string value) =>
            float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out float result)
                ? result
                : -1f;
    }
}
