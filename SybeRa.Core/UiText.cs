/*
 * Translates keyed interface text into the current language, which falls back to Japanese when
 * Context.Value is null, and maps finished Japanese messages back to translations by comparing
 * their text. Get and Format look up Entries by key. LocalMessage scans the entries for an exact
 * match or a matching first line. The exception overload first rebuilds argument-exception
 * messages around the parameter name. Use returns a LanguageScope for a language.
 */
using System;
using System.Threading;

namespace SybeRa.Core;

public static partial class UiText
{

    public static Language CurrentLanguage => Context.Value ?? Language.Japanese;

    public static string Get(string key)
    {
        return Get(key, CurrentLanguage);
    }

    public static string Get(string key, Language language)
    {
        return Entries[key].For(language);
    }

    public static string Format(string key, params object[] arguments)
    {
        // Invariant culture makes numbers in the arguments format the same whatever the thread
        // culture is.
        return string.Format(System.Globalization.CultureInfo.InvariantCulture, Get(key), arguments);
    }

    public static string FormatFor(Language language, string key, params object[] arguments)
    {
        return string.Format(System.Globalization.CultureInfo.InvariantCulture, Get(key, language), arguments);
    }

    public static string LocalMessage(string original)
    {
        // Japanese is the stored source text, so it needs no lookup.
        if (CurrentLanguage == Language.Japanese)
        {
            return original;
        }

        foreach (var translation in Entries.Values)
        {
            if (original == translation.Japanese)
            {
                return translation.For(CurrentLanguage);
            }

            // Requiring the newline keeps a longer message that merely starts with an entry's text
            // from matching. For example, an entry's Japanese text plus newline plus "detail"
            // becomes the translated text plus newline plus "detail".
            if (original.StartsWith(translation.Japanese + Environment.NewLine, StringComparison.Ordinal))
            {
                return translation.For(CurrentLanguage) + original[translation.Japanese.Length..];
            }
        }

        return original;
    }

    public static string LocalMessage(Exception exception)
    {
        if (CurrentLanguage != Language.Japanese)
        {
            if (exception is ArgumentException argument && !string.IsNullOrEmpty(argument.ParamName))
            {
                var paramName = argument.ParamName;
                foreach (var translation in Entries.Values)
                {
                    if (exception.Message.StartsWith(translation.Japanese, StringComparison.Ordinal))
                    {
                        var suffix = exception.Message[translation.Japanese.Length..];
                        // ArgumentException appends parameter text to the message, either after a
                        // space and parenthesis or on a new line. Only the bare name is kept in
                        // the rebuilt message.
                        if (suffix.StartsWith(" (", StringComparison.Ordinal) || suffix.StartsWith(Environment.NewLine, StringComparison.Ordinal))
                        {
                            return translation.For(CurrentLanguage) + " (" + paramName + ")";
                        }
                    }
                }
            }
        }

        // Other exceptions, and argument messages that match no entry, go through the plain text
        // match.
        return LocalMessage(exception.Message);
    }

    public static LanguageScope Use(Language language)
    {
        return new LanguageScope(language);
    }
}
