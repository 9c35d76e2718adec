/*
 * Keeps the plugin's language tokens and puts them into the game's current language, again
 * whenever the game switches language. GetString reads through the game's lookup.
 */
using System.Collections.Generic;

namespace JJBAMod.Modules
{
    public static class Language
    {
        static readonly Dictionary<string, string> tokens = new Dictionary<string, string>();

        public static void Init()
        {
            RoR2.Language.onCurrentLanguageChanged += () =>
            {
                foreach (KeyValuePair<string, string> token in tokens) Apply(token.Key, token.Value);
            };
        }

        public static void Add(string token, string text)
        {
            tokens[token] = text;
            Apply(token, text);
        }

        public static string GetString(string token) => RoR2.Language.GetString(token);

        static void Apply(string token, string text) => RoR2.Language.currentLanguage?.SetStringByToken(token, text);
    }
}
