using System;
using System.Collections.Generic;

namespace EquivalentExchange.Core
{
    // The server's authority over paid mob-orb collection. A reward is available
    // exactly once, only to the authority that registered it, and only while the
    // claim is fresh.
    public sealed class OrbClaims
    {
        public sealed class Claim
        {
            public long Authority;
            public long MaxValue;
            public double Time;
        }

        /// Keyed by the authority-issued ID only.
        private readonly Dictionary<string, Claim> _claims =
            new Dictionary<string, Claim>(StringComparer.Ordinal);

        public int Count => _claims.Count;

        public void Add(string id, long authority, long maxValue, double now)
        {
            // Adding an existing id replaces it, which resets its time and owning authority.
            if (string.IsNullOrEmpty(id) || maxValue <= 0) return;
            _claims[id] = new Claim { Authority = authority, MaxValue = maxValue, Time = now };
        }

        /// <summary>One ledger entry has exactly one claim path: a successful
        /// consume removes it, so a second claim for the same id fails.</summary>
        public bool TryConsume(string id, long sender, double now, double ttl, out long maxValue)
        {
            maxValue = 0;
            if (string.IsNullOrEmpty(id) || !_claims.TryGetValue(id, out var claim)) return false;
            // A stale or foreign attempt fails without removing the claim. The rightful authority
            // can still consume it until it expires. An age exactly equal to ttl is still fresh.
            if (now - claim.Time > ttl || claim.Authority != sender) return false;
            _claims.Remove(id);
            maxValue = claim.MaxValue;
            return true;
        }

        public void Prune(double now, double ttl)
        {
            List<string> stale = null;
            foreach (var pair in _claims)
                if (now - pair.Value.Time > ttl) (stale ?? (stale = new List<string>())).Add(pair.Key);
            if (stale != null) foreach (var id in stale) _claims.Remove(id);
        }

        public void Clear() => _claims.Clear();
    }
}
