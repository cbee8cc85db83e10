using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace EquivalentExchange.Core
{
    /// <summary>
    /// A grid position of -1/-1 means it is unknown, and PlanRestore then auto-places the item.
    /// </summary>
    public sealed class CellItem
    {
        public string Prefab = "";
        public int Stack;
        public int Quality = 1;
        public int Variant;
        public float Durability = -1f;
        public byte WorldLevel;
        public long CrafterId;
        public string CrafterName = "";
        public bool PickedUp;
        public bool Cheated;
        public int GridX = -1;
        public int GridY = -1;
        public Dictionary<string, string> CustomData = new Dictionary<string, string>();
    }

    /// <summary>
    /// v1 records carry no grid position. v2 records store a grid column from the
    /// older layout, shifted on read. v3 records store the current grid position.
    /// CustomData stays last in every version.
    /// </summary>
    public static class CellItemCodec
    {
        private const string Version = "v3";
        /// <summary>
        /// Escape percent-encodes text fields, so ';' or '|' inside names never splits a record or
        /// a field.
        /// </summary>
        private const char RecordSeparator = ';';
        private const char FieldSeparator = '|';
        private const int V2LayoutShift = 2;

        public static string Encode(IEnumerable<CellItem> items)
        {
            if (items == null)
            {
                return string.Empty;
            }
            var sb = new StringBuilder();
            foreach (var item in items)
            {
                // Null entries, entries without a prefab and empty stacks are not written.
                if (item == null || string.IsNullOrEmpty(item.Prefab) || item.Stack <= 0)
                {
                    continue;
                }
                if (sb.Length > 0)
                {
                    sb.Append(RecordSeparator);
                }
                // A record looks like "v3|Wood|10|1|0|-1|0|0||0|0|-1|-1|0": fields 0–12 are fixed,
                // 13 is the count of custom pairs, and key/value pairs follow from 14.
                AppendField(sb, Version);
                AppendField(sb, Escape(item.Prefab));
                AppendField(sb, item.Stack.ToString(CultureInfo.InvariantCulture));
                // Quality is written as at least 1 and Variant as at least 0, the same clamps the
                // decoder applies.
                AppendField(sb, Math.Max(1, item.Quality).ToString(CultureInfo.InvariantCulture));
                AppendField(sb, Math.Max(0, item.Variant).ToString(CultureInfo.InvariantCulture));
                // Round-trip format, so the restored value compares equal.
                AppendField(sb, item.Durability.ToString("R", CultureInfo.InvariantCulture));
                AppendField(sb, item.WorldLevel.ToString(CultureInfo.InvariantCulture));
                AppendField(sb, item.CrafterId.ToString(CultureInfo.InvariantCulture));
                AppendField(sb, Escape(item.CrafterName ?? string.Empty));
                AppendField(sb, item.PickedUp ? "1" : "0");
                AppendField(sb, item.Cheated ? "1" : "0");
                AppendField(sb, item.GridX.ToString(CultureInfo.InvariantCulture));
                AppendField(sb, item.GridY.ToString(CultureInfo.InvariantCulture));
                var data = item.CustomData ?? new Dictionary<string, string>();
                // The count goes before the pairs so the decoder knows how many key/value fields
                // follow.
                sb.Append(FieldSeparator).Append(data.Count.ToString(CultureInfo.InvariantCulture));
                foreach (var entry in data)
                {
                    sb.Append(FieldSeparator).Append(Escape(entry.Key));
                    sb.Append(FieldSeparator).Append(Escape(entry.Value));
                }
            }
            return sb.ToString();
        }

        public static List<CellItem> Decode(string raw)
        {
            var list = new List<CellItem>();
            // Null or empty input yields an empty list, never null.
            if (string.IsNullOrEmpty(raw))
            {
                return list;
            }
            foreach (var record in raw.Split(RecordSeparator))
            {
                if (string.IsNullOrEmpty(record))
                {
                    continue;
                }
                try
                {
                    // A record without '|' is treated as the old "prefab:stack" form.
                    var item = record.IndexOf(FieldSeparator) >= 0
                        ? DecodeRecord(record)
                        : DecodeLegacyRecord(record);
                    if (item != null)
                    {
                        list.Add(item);
                    }
                }
                catch (UriFormatException)
                {
                    // corrupt record — skip, don't lose siblings
                }
            }
            return list;
        }

        private static CellItem DecodeRecord(string record)
        {
            var fields = record.Split(FieldSeparator);
            if (fields.Length < 2)
            {
                return null;
            }
            if (fields[0] == Version)
            {
                return DecodeV3(fields);
            }
            if (fields[0] == "v2")
            {
                return DecodeV2(fields);
            }
            // An unknown version tag drops only that record.
            return fields[0] == "v1" ? DecodeV1(fields) : null;
        }

        private static CellItem DecodeV3(string[] fields)
        {
            // 13 fixed fields plus the custom-data count.
            if (fields.Length < 14)
            {
                return null;
            }
            var item = DecodeCommon(fields);
            if (item == null)
            {
                return null;
            }
            item.GridX = ParseInt(fields[11]);
            item.GridY = ParseInt(fields[12]);
            DecodeCustomData(item, fields, ParseInt(fields[13]), 14);
            return item;
        }

        private static CellItem DecodeV2(string[] fields)
        {
            if (fields.Length < 14)
            {
                return null;
            }
            var item = DecodeCommon(fields);
            if (item == null)
            {
                return null;
            }
            // v2 columns come from the older layout: shift only the column; rows are unchanged.
            item.GridX = ParseInt(fields[11]);
            // Unknown (negative) columns are not shifted. For example, a v2 column of 1 becomes 3.
            if (item.GridX >= 0)
            {
                item.GridX += V2LayoutShift;
            }
            item.GridY = ParseInt(fields[12]);
            DecodeCustomData(item, fields, ParseInt(fields[13]), 14);
            return item;
        }

        private static CellItem DecodeV1(string[] fields)
        {
            // v1 has no grid fields, so the count sits at 11 and GridX/GridY keep their -1
            // defaults.
            if (fields.Length < 12)
            {
                return null;
            }
            var item = DecodeCommon(fields);
            if (item == null)
            {
                return null;
            }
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
            // Records without a prefab or with an empty stack are dropped, the same rule Encode
            // applies.
            if (string.IsNullOrEmpty(item.Prefab) || item.Stack <= 0)
            {
                return null;
            }
            item.Quality = Math.Max(1, item.Quality);
            item.Variant = Math.Max(0, item.Variant);
            return item;
        }

        private static void DecodeCustomData(CellItem item, string[] fields, int customCount, int firstKeyIndex)
        {
            // Pairs cut off by a truncated record end the loop early. Empty keys are skipped, and
            // for duplicate keys the last one wins.
            for (var i = 0; i < customCount; i++)
            {
                var keyIndex = firstKeyIndex + i * 2;
                var valueIndex = keyIndex + 1;
                if (valueIndex >= fields.Length)
                {
                    break;
                }
                var key = Unescape(fields[keyIndex]);
                if (!string.IsNullOrEmpty(key))
                {
                    item.CustomData[key] = Unescape(fields[valueIndex]);
                }
            }
        }

        /// <summary>Pre-v1 cells wrote <c>prefab:stack</c>. Keep them.</summary>
        private static CellItem DecodeLegacyRecord(string record)
        {
            var colon = record.IndexOf(':');
            // The colon must exist and must not be the first character, or the prefab would be
            // empty.
            if (colon <= 0)
            {
                return null;
            }
            var prefab = record.Substring(0, colon).Trim();
            if (!int.TryParse(record.Substring(colon + 1).Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var stack) || stack <= 0)
            {
                return null;
            }
            return new CellItem { Prefab = prefab, Stack = stack, Quality = 1, Durability = -1f, CrafterName = string.Empty };
        }

        private static void AppendField(StringBuilder sb, string value)
        {
            // No separator is added before the first field of a record, which follows ';' or
            // starts the buffer.
            if (sb.Length > 0 && sb[sb.Length - 1] != RecordSeparator)
            {
                sb.Append(FieldSeparator);
            }
            sb.Append(value);
        }

        private static string Escape(string value)
        {
            return Uri.EscapeDataString(value ?? string.Empty);
        }

        private static string Unescape(string value)
        {
            return Uri.UnescapeDataString(value ?? string.Empty);
        }

        private static int ParseInt(string value)
        {
            return int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var v) ? v : 0;
        }

        private static long ParseLong(string value)
        {
            return long.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var v) ? v : 0L;
        }

        private static byte ParseByte(string value)
        {
            return byte.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var v) ? v : (byte)0;
        }

        private static float ParseFloat(string value)
        {
            // Unparsable durability falls back to -1, CellItem's default.
            return float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : -1f;
        }
    }
}
