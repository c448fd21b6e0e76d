/*
 * Looks up the row of config type T with the given id and returns its text for the current locale.
 * If no row exists, it returns the input unchanged.
 */
namespace DeckBuildingGame
{
    public static class LanguageHelper
    {
        public static string GetString<T>(string content) where T : class
        {
            T config = DataManager.Instance.Get<T>(content, false);
            if (config == null)
            {
                return content;
            }
            // Reads, by reflection, the public field of T whose name CurLocaleFieldName returns.
            // So T needs a string field for every locale name that can be returned.
            return (string)typeof(T).GetField(DataManager.CurLocaleFieldName()).GetValue(config);
        }
    }
}
