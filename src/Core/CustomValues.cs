using System;
using System.Collections.Generic;

namespace EquivalentExchange.Core
{
    // Parses the ee_custom_values string. "Every name listed in it must grant
    // value, and every name listed on earlier runs that is missing from this
    // string must stop granting value" — which requires knowing what the
    // previous run registered. That history is passed in rather than persisted
    // here, so the rule is testable; the caller keeps the list it applied.
    //
    // Only stated intents are returned. Deciding whether a name refers to a real
    // item is the caller's job, because that needs the item lookup — kept out so
    // this stays testable without the game loaded. Value 0 comes through as a
    // real registration: 0 means "declared, but worth nothing", which is not the
    // same as "not declared" and must not behave like a removal.
    public static class CustomValues
    {
        public static CustomValuesPlan Plan(
            string raw,
            IEnumerable<string> currentNames)
        {
            var plan = new CustomValuesPlan();
            // Names compare case-insensitively, so stating "wood" keeps a current "Wood"
            // registration from being removed.
            var stated = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            if (!string.IsNullOrWhiteSpace(raw))
            {
                foreach (var part in raw.Split(';'))
                {
                    if (string.IsNullOrWhiteSpace(part)) continue;

                    // An entry with a second '=' splits into three parts and becomes a warning.
                    var pair = part.Split('=');
                    if (pair.Length != 2
                        || string.IsNullOrWhiteSpace(pair[0])
                        || !long.TryParse(pair[1].Trim(), out long value)
                        || value < 0)
                    {
                        plan.Warnings.Add(part);
                        continue;
                    }

                    var name = pair[0].Trim();
                    stated.Add(name);
                    // A name stated twice yields two registrations. The raw entry travels with
                    // each one for reporting.
                    plan.Registers.Add((name, value, part));
                }
            }

            // currentNames must not be null. A blank string removes every current name.
            foreach (var name in currentNames)
            {
                if (!stated.Contains(name)) plan.Removes.Add(name);
            }

            return plan;
        }
    }
}
