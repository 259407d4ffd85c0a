/*
 * Lists the four language codes the controller offers and gives each one's name in its own
 * language.
 */
namespace WeltaVan.Controller.Core.Localization;

public static class SupportedLanguages
{
    public const string Azerbaijani = "az";
    public const string English = "en";
    public const string Turkish = "tr";
    public const string Russian = "ru";

    public static readonly System.Collections.Generic.IReadOnlyList<string> All =
        [Azerbaijani, English, Turkish, Russian];

    /// <summary>
    /// An unknown code falls through and is returned unchanged as its own display name.
    /// </summary>
    public static string DisplayName(string code) => code switch
    {
        Azerbaijani => "Azərbaycan",
        English => "English",
        Turkish => "Türkçe",
        Russian => "Русский",
        _ => code,
    };
}
