/*
 * Builds the English text table once from the LocalStringKey members, and hands out localizers
 * that look a key up in their language's table, then in English, then fall back to the key's name.
 * The factory reads the language from the current user context each time it creates one.
 */
using System.Reflection;
using Contracts.Domain.Enums;

namespace App.Local.Utilities.I18n;

public interface ILocalizer
{
    string T(LocalStringKey key);
}

/// <summary>Texts in one language; only English has texts, so every language falls back to it.</summary>
public class Localizer : ILocalizer
{
    /// <summary>
    /// Each public static field is an enum member; a member without an English attribute shows as
    /// its own name.
    /// </summary>
    private static readonly Dictionary<LocalStringKey, string> English = typeof(LocalStringKey)
        .GetFields(BindingFlags.Public | BindingFlags.Static)
        .ToDictionary(f => (LocalStringKey)f.GetValue(null)!, f => f.GetCustomAttribute<EnglishAttribute>()?.Text ?? f.Name);

    private static readonly Dictionary<LanguagePreference, Dictionary<LocalStringKey, string>> Languages = new()
    {
        [LanguagePreference.English] = English
    };

    private readonly Dictionary<LocalStringKey, string> _texts;

    public Localizer(LanguagePreference language)
    {
        // Any language missing from the table uses English.
        _texts = Languages.GetValueOrDefault(language) ?? English;
    }

    public string T(LocalStringKey key)
        => _texts.TryGetValue(key, out var text) || English.TryGetValue(key, out text) ? text : key.ToString();
}

/// <summary>Makes the localizer for the signed-in user's language (English when none is set).</summary>
public class LocalizerFactory
{
    private readonly LocalUserContextService _userContext;

    public LocalizerFactory(LocalUserContextService userContext)
    {
        _userContext = userContext;
    }

    /// <summary>
    /// The language is read when Create runs, so a localizer keeps the language of the call that
    /// made it.
    /// </summary>
    public ILocalizer Create() => new Localizer(_userContext.LanguagePreference ?? LanguagePreference.English);

    public Task<ILocalizer> CreateAsync() => Task.FromResult(Create());
}
