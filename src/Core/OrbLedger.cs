using System;
using System.Collections.Generic;

namespace EquivalentExchange.Core
{
    // Every droppable orb the mod has produced, whether or not it was awarded.
    // Owns the value bookkeeping — add, claim, expire, reset.
    public sealed class OrbLedger
    {
        public sealed class Entry
        {
            public string Id = "";
            public long Value;
            public int ColorKey;
            public bool Boss;
            public long Authority;
            public double Born;
            public double X, Y, Z;   // last-known position
            public double SpawnY;
            public bool Claimed;
        }

        private readonly Dictionary<string, Entry> _entries =
            new Dictionary<string, Entry>(StringComparer.Ordinal);

        public int Count => _entries.Count;
        public IEnumerable<Entry> Entries => _entries.Values;

        public long Total
        {
            get
            {
                long total = 0;
                foreach (var entry in _entries.Values)
                    if (!entry.Claimed) total += entry.Value;
                return total;
            }
        }

        /// A second add for the same id must not mint a duplicate; it updates the
        /// existing entry's value and birth time instead.
        public Entry Add(Entry entry)
        {
            // Entries with an empty id or a non-positive value are refused with null.
            if (entry == null || string.IsNullOrEmpty(entry.Id) || entry.Value <= 0) return null;
            if (_entries.TryGetValue(entry.Id, out var existing))
            {
                // Only value and birth time change. Position, authority and the claimed flag stay,
                // so a claimed entry stays claimed. Callers should use the returned entry, not
                // their argument.
                existing.Value = entry.Value;
                existing.Born = entry.Born;
                return existing;
            }
            _entries[entry.Id] = entry;
            return entry;
        }

        public bool TryGet(string id, out Entry entry)
        {
            entry = null;
            return !string.IsNullOrEmpty(id) && _entries.TryGetValue(id, out entry);
        }

        /// Hands the orb out exactly once. The entry stays in the ledger, marked
        /// claimed, until the caller removes it.
        public bool TryClaim(string id, out Entry entry)
        {
            entry = null;
            // The claimed flag makes a second claim for the same id fail.
            if (string.IsNullOrEmpty(id) || !_entries.TryGetValue(id, out var e)
                || e.Claimed) return false;
            e.Claimed = true;
            entry = e;
            return true;
        }

        public bool Remove(string id)
        {
            return !string.IsNullOrEmpty(id) && _entries.Remove(id);
        }

        public Entry FindOldest()
        {
            Entry oldest = null;
            foreach (var entry in _entries.Values)
            {
                // Claimed entries are skipped. On equal birth times, the first one enumerated
                // wins.
                if (entry.Claimed) continue;
                if (oldest == null || entry.Born < oldest.Born) oldest = entry;
            }
            return oldest;
        }

        /// Drops every orb that outlived its lifetime and returns them, so the caller
        /// can recycle the GameObjects it still has.
        public List<Entry> Prune(double now, Func<Entry, double> lifetime)
        {
            List<Entry> stale = null;
            foreach (var entry in _entries.Values)
                if (now - entry.Born >= lifetime(entry))
                    (stale ?? (stale = new List<Entry>())).Add(entry);
            if (stale != null)
                foreach (var entry in stale) _entries.Remove(entry.Id);
            // Callers always get a list, empty when nothing expired.
            return stale ?? new List<Entry>();
        }

        /// Character switch or disconnect: nothing may stay claimable afterwards.
        public void Reset()
        {
            // Claimed and unclaimed entries are dropped alike.
            _entries.Clear();
        }
    }
}
