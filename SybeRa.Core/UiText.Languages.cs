/*
 * Holds a language override that flows with the async context, plus the translation table. A
 * LanguageScope sets the override when created and puts the earlier value back on Dispose, so
 * nested scopes unwind correctly only if disposed in reverse order.
 */
using System.Collections.Generic;
using System.Threading;

namespace SybeRa.Core;

/// <summary>Dialog strings in three languages.</summary>
public static partial class UiText
{
    /// <summary>Switches the current thread, not every user of the shared DLL.</summary>
    private static readonly AsyncLocal<Language?> Context = new();

    public readonly struct LanguageScope : System.IDisposable
    {
        private readonly Language? _before;
        private readonly bool _changed;

        public LanguageScope(Language language)
        {
            _before = Context.Value;
            // Compares against the language now in force, so asking for that same language changes
            // nothing and Dispose then restores nothing.
            _changed = CurrentLanguage != language;
            if (_changed) Context.Value = language;
        }

        public void Dispose()
        {
            if (_changed) Context.Value = _before;
        }
    }

    /// <summary>One phrase in all three languages.</summary>
    public sealed record Translation(string Japanese, string Korean, string English)
    {
        /// <summary>
        /// Korean and English pick their own text; any other value, Japanese included, falls back
        /// to the Japanese text.
        /// </summary>
        public string For(Language language) => language switch
        {
            Language.Korean => Korean,
            Language.English => English,
            _ => Japanese
        };
    }

    public static IReadOnlyDictionary<string, Translation> Entries { get; } = BuildEntries();
}

public enum Language { Japanese, Korean, English }
