/*
 * Tests the translation catalog and the shared language setting. It checks language fallback,
 * per-language lookup, and that an unknown key is passed through unchanged. It also checks
 * formatting with the current culture.
 */
using SafeSweep.Services;

namespace SafeSweep.Tests;

public class LocalizationServiceTests
{
    [Fact]
    public void CatalogSelfTestPasses() => Assert.True(LocalizationService.RunCatalogSelfTest());

    [Fact]
    public void LanguageSwitchTranslatesAndFormats()
    {
        try
        {
            LocalizationService.SetLanguage("de");
            // German is not offered, so the current language falls back to English.
            Assert.Equal(("en", "Settings"), (LocalizationService.CurrentLanguage, LocalizationService.T("Настройки")));

            LocalizationService.SetLanguage("pl");
            Assert.Equal("Ustawienia", LocalizationService.T("Налаштування"));
            Assert.Equal("no entry", LocalizationService.T("no entry"));

            LocalizationService.SetLanguage("ru");
            // The English format string is translated, and the Russian N0 group separator is a
            // non-breaking space.
            Assert.Equal("12\u00a0345 файлов-кандидатов", LocalizationService.F("{0:N0} candidate files", 12345));
        }
        finally
        {
            // The language is static state, so it is reset for every other test.
            LocalizationService.SetLanguage("en");
        }
    }
}
