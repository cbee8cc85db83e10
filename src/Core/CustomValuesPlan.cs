using System.Collections.Generic;

namespace EquivalentExchange.Core
{
    /// <summary>Custom values to apply to a loaded database: warnings, prefabs to
    /// revert and prefabs to register with their value and raw entry.</summary>
    public sealed class CustomValuesPlan
    {
        /// <summary>
        /// All three lists start empty, so callers can append without null checks.
        /// </summary>
        public List<string> Warnings = new List<string>();
        public List<string> Removes = new List<string>();
        public List<(string Prefab, long Value, string RawEntry)> Registers = new List<(string, long, string)>();
    }
}
