using System.Collections.Generic;

namespace WeltaVan.Controller.Core.Localization;

/// <summary>
/// Uygulama genelinde metin lokalizasyonu. <c>this[key]</c> XAML indeksleyicisiyle eşlenir;
/// dil değiştiğinde <see cref="LanguageChanged"/> yayınlanır.
/// </summary>
public interface ILocalizer
{
    string this[string key] { get; }
    string Current { get; }
    IReadOnlyList<string> Available { get; }
    void SetLanguage(string culture);
    event System.Action? LanguageChanged;
}
