// Stand-in for the MSU library: its language table, its format tokens and its config registry,
// with only what the plug-in, Starstorm 2's part in the example and the tests use.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BepInEx.Configuration;
using RoR2;

namespace MSU
{
    public static class LanguageFileLoader
    {
        // Language name to token to raw text; empty until plug-ins register into it.
        public static readonly Dictionary<string, Dictionary<string, string>> _languageNameToRawTokenData =
            new Dictionary<string, Dictionary<string, string>>();
    }

    public class FormatTokenEntry
    {
        private readonly Func<object> value;

        public FormatTokenEntry(string languageToken, int formattingIndex, Func<object> value)
        {
            this.languageToken = languageToken;
            this.formattingIndex = formattingIndex;
            this.value = value;
        }

        public string languageToken { get; set; }
        public int formattingIndex { get; set; }

        // Read each time the token is formatted, so a changed setting shows.
        public object Value => value();
    }

    public static class FormatTokenManager
    {
        // The entries that mods such as Starstorm 2 register.
        public static readonly List<FormatTokenEntry> formatTokens = new List<FormatTokenEntry>();

        // Not inlined, so that a patch on it holds where it is called.
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static Dictionary<string, object[]> CreateFormattingDictionary(List<FormatTokenEntry> entries)
        {
            Dictionary<string, object[]> arguments = new Dictionary<string, object[]>();
            foreach (FormatTokenEntry entry in entries)
            {
                object[] values;
                arguments.TryGetValue(entry.languageToken, out values);
                if (values == null || values.Length <= entry.formattingIndex)
                {
                    // Array.Resize makes a new array where there is none yet.
                    Array.Resize(ref values, entry.formattingIndex + 1);
                }
                values[entry.formattingIndex] = entry.Value;
                arguments[entry.languageToken] = values;
            }
            return arguments;
        }

        public static void AddTokensFromLanguageFileLoaderAndFormatThem(Language language)
        {
            Dictionary<string, string> rawTokens;
            if (!LanguageFileLoader._languageNameToRawTokenData.TryGetValue(language.name, out rawTokens))
            {
                return;
            }

            Dictionary<string, object[]> arguments = CreateFormattingDictionary(formatTokens);
            foreach (KeyValuePair<string, string> token in rawTokens)
            {
                object[] values;
                language.stringsByToken[token.Key] = arguments.TryGetValue(token.Key, out values)
                    ? string.Format(token.Value, values)
                    : token.Value;
            }
        }
    }
}

namespace MSU.Config
{
    public static class ConfigSystem
    {
        // Identifier to ConfigFile; Starstorm 2 adds its item settings as "SS2.Items".
        public static readonly Dictionary<string, ConfigFile> _identifierToConfigFile = new Dictionary<string, ConfigFile>();
    }
}
