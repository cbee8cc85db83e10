using System;

namespace EquivalentExchange.Core
{
    public static class Loc
    {
        private static Func<string> _resolver = () => "English";
        private static string _language;

        /// Console commands and their descriptions live in core and don't evaluate
        /// the language setting themselves — the companion passes in the resolver
        /// it uses for every other string in the mod.
        public static void Init(Func<string> languageResolver)
        {
            _resolver = languageResolver ?? (() => "English");
            // Clears the cache so the new resolver is used on the next read. This does not raise
            // LanguageChanged.
            _language = null;
        }

        /// <summary>
        /// Resolved once and cached. Only Init or Refresh evaluate the resolver again.
        /// </summary>
        public static string Language => _language ?? (_language = Resolve());

        public static event Action LanguageChanged;

        public static bool IsRussian => string.Equals(Language, "Russian", StringComparison.OrdinalIgnoreCase);
        public static string Tr(string ru, string en) => IsRussian ? ru : en;

        /// <summary>
        /// The arguments must fit the placeholders of both strings. Otherwise string.Format throws.
        /// </summary>
        public static string Fmt(string ru, string en, params object[] args)
            => string.Format(Tr(ru, en), args);

        public static void Refresh()
        {
            var resolved = Resolve();
            // Listeners are notified only when the language actually differs.
            if (string.Equals(resolved, _language, StringComparison.Ordinal)) return;
            _language = resolved;
            LanguageChanged?.Invoke();
        }

        private static string Resolve()
        {
            // A null result or a throwing resolver falls back to English.
            try { return _resolver() ?? "English"; }
            catch { return "English"; }
        }
    }
}
