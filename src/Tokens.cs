/*
 * Wraps tooltip text in the game's rich-text style tags and builds achievement token names from an
 * identifier.
 */
namespace JJBAMod.Modules
{
    internal static class Tokens
    {
        public const string agilePrefix = "<style=cIsUtility>Agile.</style> ";

        public static string DamageText(string text)
        {
            return $"<style=cIsDamage>{text}</style>";
        }

        public static string DamageValueText(float value)
        {
            // The value is a fraction: 0.5 becomes "50% damage" and 2.5 becomes "250% damage".
            return $"<style=cIsDamage>{value * 100f}% damage</style>";
        }
        public static string UtilityText(string text)
        {
            return $"<style=cIsUtility>{text}</style>";
        }
        public static string RedText(string text){
            return $"<style=cIsHealth>{text}</style>";
        }
        /// <summary>
        /// Uses the same cIsHealth style as RedText, so both produce identical markup.
        /// </summary>
        public static string HealthText(string text){
            return $"<style=cIsHealth>{text}</style>";
        }
        public static string KeywordText(string keyword, string sub)
        {
            return $"<style=cKeywordName>{keyword}</style><style=cSub>{sub}</style>";
        }
        public static string ScepterDescription(string desc)
        {
            // Starts with a newline so the scepter line sits below the description it is appended
            // to.
            return $"\n<color=#d299ff>SCEPTER: {desc}</color>";
        }
        public static string GetAchievementNameToken(string identifier)
        {
            // The identifier is upper-cased independent of culture, so "myId" gives
            // "ACHIEVEMENT_MYID_NAME"; a null identifier throws.
            return "ACHIEVEMENT_" + identifier.ToUpperInvariant() + "_NAME";
        }

        public static string GetAchievementDescriptionToken(string identifier)
        {
            return "ACHIEVEMENT_" + identifier.ToUpperInvariant() + "_DESCRIPTION";
        }
    }
}
