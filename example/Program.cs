// Does the host's part, as BepInEx and Unity would, for the plug-in in one folder and one language:
// dotnet run --project example -- PLUGIN_FOLDER LANGUAGE
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using MSU;
using MSU.Config;
using RoR2;
using Torrenix.Starstorm2Multi;

namespace Example
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            // The loader lists every installed plug-in before it creates any.
            Register("com.Torrenix.Starstorm2_LanguagePack", "Starstorm2 LanguagePack", "2.0.6", args[0]);
            Register("com.TeamMoonstorm.MSU", "MSU", "2.6.3", null);
            Register("com.TeamMoonstorm.Starstorm2", "Starstorm 2", "0.6.46", null);

            // Starstorm 2's part: an item setting, and format token entries whose values it reads.
            ConfigFile items = new ConfigFile();
            ConfigEntry<int> damage = items.Bind("Items", "Damage", 10);
            ConfigSystem._identifierToConfigFile["SS2.Items"] = items;
            FormatTokenManager.formatTokens.Add(new FormatTokenEntry("SS2_ITEM_DAMAGE_DESC", 0, () => damage.Value));
            FormatTokenManager.formatTokens.Add(new FormatTokenEntry("SS2_BANDIT_TRANQ_GUN_DESC", 1, () => 250));

            Starstorm2MultiLoader plugin = new Starstorm2MultiLoader();
            Call(plugin, "Awake");
            Console.WriteLine("MSU's language table:");
            foreach (KeyValuePair<string, Dictionary<string, string>> language in LanguageFileLoader._languageNameToRawTokenData)
            {
                Print(language.Key, language.Value);
            }

            RoR2Application.onLoadFinished?.Invoke();
            Language.currentLanguage = new Language(args[1]);
            damage.Value = 25;
            Call(plugin, "LateUpdate");
            Console.WriteLine("Current language:");
            Print(Language.currentLanguage.name, Language.currentLanguage.stringsByToken);
            Call(plugin, "OnDestroy");
        }

        private static void Register(string guid, string name, string version, string folder)
        {
            Chainloader.PluginInfos[guid] = new PluginInfo
            {
                Metadata = new BepInPlugin(guid, name, version),
                Location = folder == null ? null : Path.Combine(Path.GetFullPath(folder), "Starstorm2MultiLoader.dll")
            };
        }

        // Unity calls these by name, private as they are.
        private static void Call(Starstorm2MultiLoader plugin, string method)
        {
            typeof(Starstorm2MultiLoader).GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(plugin, null);
        }

        private static void Print(string language, Dictionary<string, string> texts)
        {
            foreach (KeyValuePair<string, string> text in texts)
            {
                Console.WriteLine("  " + language + " " + text.Key + " = " + text.Value);
            }
        }
    }
}
