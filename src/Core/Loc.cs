using System;

namespace EquivalentExchange.Core
{
    // Runtime localization: English and Russian only. The game language is
    // obtained from the resolver supplied to Init.
    public static class Loc
    {
        private static Func<string> _resolver = () => "English";
        private static string _language;

        // Fires when the game language changes at runtime so live UI labels can be rebuilt.
        public static event Action LanguageChanged;

        public static void Init(Func<string> languageResolver)
        {
            _resolver = languageResolver ?? (() => "English");
            // Clearing the cache makes the next Language read call the new resolver.
            _language = null;
        }

        public static string Language => _language ?? (_language = Resolve());

        public static bool IsRussian =>
            string.Equals(Language, "Russian", StringComparison.OrdinalIgnoreCase);

        // Inline pair for messages: the call sits next to both text variants.
        public static string Tr(string ru, string en) => IsRussian ? ru : en;

        /// <summary>
        /// The args are applied to the chosen text; when the texts are already interpolated, braces
        /// in them would break string.Format.
        /// </summary>
        public static string Fmt(string ru, string en, params object[] args) =>
            string.Format(Tr(ru, en), args);

        // Re-reads the language and notifies subscribers (game language switched).
        public static void Refresh()
        {
            string current = Resolve();
            // The event fires only on a real change, so subscribers don't rebuild without need.
            if (string.Equals(current, _language, StringComparison.Ordinal))
                return;
            _language = current;
            LanguageChanged?.Invoke();
        }

        private static string Resolve()
        {
            try
            {
                // A resolver that throws or returns null falls back to English.
                return _resolver() ?? "English";
            }
            catch
            {
                return "English";
            }
        }
    }
}
