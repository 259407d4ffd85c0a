/*
 * Checks the four language codes in order, that each name is written in its own language, and that
 * DisplayName returns an unknown code such as "de" unchanged.
 */
using WeltaVan.Controller.Core.Localization;

namespace WeltaVan.Tests.Core;

public class SupportedLanguagesTests
{
    [Fact]
    public void EveryLanguageHasItsOwnNameAndUnknownCodesStayAsTheyAre()
    {
        Assert.Equal(new[] { "az", "en", "tr", "ru" }, SupportedLanguages.All);
        Assert.Equal(new[] { "Azərbaycan", "English", "Türkçe", "Русский" }, SupportedLanguages.All.Select(SupportedLanguages.DisplayName));
        Assert.Equal("de", SupportedLanguages.DisplayName("de"));
    }
}
