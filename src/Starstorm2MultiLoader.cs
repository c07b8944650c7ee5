/*
 * Copies translated strings from JSON files in the plugin folder into MSU's per-language raw token
 * table, which is reached by reflection, so MSU formats them along with its own tokens. Awake
 * finds and sorts the files, merges each one's "strings" object into that table and mirrors uk and
 * UA, then calls InstallFormattingCompatibility. That method patches MSU's formatting-dictionary
 * builder for one exact pair of MSU and Starstorm 2 versions, and hooks load completion. After
 * loading, a change to the item config sets a flag that LateUpdate consumes to re-run MSU's token
 * formatting for the current language. OnDestroy removes the hooks and the patch.
 */
using BepInEx;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading;
using HarmonyLib;
using RoR2;
using SimpleJSON;

namespace Torrenix.Starstorm2Multi
{
    /// <summary>
    /// With HardDependency, BepInEx loads this plugin only when both MSU and Starstorm 2 are
    /// present, and it loads them first.
    /// </summary>
    [BepInPlugin("com.Torrenix.Starstorm2_LanguagePack", "Starstorm2 LanguagePack", "2.0.6")]
    [BepInDependency("com.TeamMoonstorm.Starstorm2", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("com.TeamMoonstorm.MSU", BepInDependency.DependencyFlags.HardDependency)]
    public class Starstorm2MultiLoader : BepInEx.BaseUnityPlugin
    {
        /// <summary>
        /// This is the only token whose formatting index FixBanditIndex will rewrite.
        /// </summary>
        private const string BanditToken = "SS2_BANDIT_TRANQ_GUN_DESC";
        private const BindingFlags StaticMembers = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static;
        private const BindingFlags InstanceMembers = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;
        /// <summary>
        /// It is static because the static Harmony prefix FixBanditIndex has no instance to log
        /// through, and it is set only when that patch is installed.
        /// </summary>
        private static BepInEx.Logging.ManualLogSource compatibilityLog;
        private Harmony formattingPatch;
        private FieldInfo configFilesField;
        private MethodInfo refreshLanguage;
        private BepInEx.Configuration.ConfigFile itemsConfig;
        /// <summary>
        /// This is a 0 or 1 flag: OnItemSettingChanged sets it and LateUpdate reads and clears it
        /// atomically, so several setting changes before the next frame lead to one refresh.
        /// </summary>
        private int refreshPending;

        private void InstallFormattingCompatibility(Assembly msu)
        {
            // Each lookup here allows null, so a missing MSU member turns a feature off instead of
            // throwing.
            Type formatTokenManager = msu.GetType("MSU.FormatTokenManager");
            MethodInfo createDictionary = formatTokenManager == null
                ? null
                : formatTokenManager.GetMethod("CreateFormattingDictionary", StaticMembers);
            BepInEx.PluginInfo msuPlugin;
            BepInEx.PluginInfo ss2Plugin;
            // The patch applies only for MSU 2.6.3 with Starstorm 2 0.6.46. Any other versions
            // skip it, but the refresh hook below is still set up.
            if (createDictionary != null &&
                BepInEx.Bootstrap.Chainloader.PluginInfos.TryGetValue("com.TeamMoonstorm.MSU", out msuPlugin) &&
                BepInEx.Bootstrap.Chainloader.PluginInfos.TryGetValue("com.TeamMoonstorm.Starstorm2", out ss2Plugin) &&
                msuPlugin.Metadata.Version == new Version(2, 6, 3) &&
                ss2Plugin.Metadata.Version == new Version(0, 6, 46))
            {
                compatibilityLog = Logger;
                formattingPatch = new Harmony("com.Torrenix.Starstorm2_LanguagePack.formatting");
                MethodInfo banditIndexFix = typeof(Starstorm2MultiLoader).GetMethod(
                    "FixBanditIndex",
                    StaticMembers);
                if (banditIndexFix != null)
                {
                    // A HarmonyMethod given as the first argument is a prefix, so FixBanditIndex
                    // runs before CreateFormattingDictionary and gets that method's first argument
                    // as __0.
                    formattingPatch.Patch(createDictionary, new HarmonyMethod(banditIndexFix));
                }
            }

            refreshLanguage = formatTokenManager == null
                ? null
                : formatTokenManager.GetMethod("AddTokensFromLanguageFileLoaderAndFormatThem", StaticMembers);
            Type configSystem = msu.GetType("MSU.Config.ConfigSystem");
            configFilesField = configSystem == null
                ? null
                : configSystem.GetField("_identifierToConfigFile", StaticMembers);
            // The load hook is added only when both reflected members exist. That lets
            // ObserveItemConfig read configFilesField without a null check.
            if (refreshLanguage != null && configFilesField != null)
            {
                RoR2Application.onLoadFinished += ObserveItemConfig;
            }
        }

        /// <summary>
        /// Finds the entry whose languageToken equals BanditToken and changes its formattingIndex
        /// from 1 to 0. Any Bandit entry already at 0, with a value other than the int 1, or a
        /// second entry at 1 stops the method with nothing changed. Example: entries (X,1) and
        /// (Bandit,1) leave Bandit at 0, while (Bandit,1) and (Bandit,0) stay as they are.
        /// </summary>
        private static void FixBanditIndex(IEnumerable __0)
        {
            if (__0 == null)
            {
                return;
            }

            object tranquilizerEntry = null;
            PropertyInfo formattingIndex = null;
            foreach (object entry in __0)
            {
                if (entry == null)
                {
                    continue;
                }

                Type entryType = entry.GetType();
                PropertyInfo languageToken = entryType.GetProperty("languageToken", InstanceMembers);
                object token = languageToken == null ? null : languageToken.GetValue(entry, null);
                if (!object.Equals(token, BanditToken))
                {
                    continue;
                }

                PropertyInfo index = entryType.GetProperty("formattingIndex", InstanceMembers);
                if (index == null)
                {
                    return;
                }

                object value = index.GetValue(entry, null);
                if (object.Equals(value, 0))
                {
                    return;
                }

                // If a second matching entry appears, the choice is ambiguous, so nothing is
                // rewritten.
                if (!object.Equals(value, 1) || tranquilizerEntry != null)
                {
                    return;
                }

                tranquilizerEntry = entry;
                formattingIndex = index;
            }

            if (tranquilizerEntry == null)
            {
                return;
            }

            // The write waits until after the loop so that a later zero or duplicate entry can
            // still cancel it.
            formattingIndex.SetValue(tranquilizerEntry, 0, null);
            if (compatibilityLog != null)
            {
                compatibilityLog.LogInfo("Restored the Starstorm 2 Bandit tranquilizer damage argument to index 0.");
            }
        }

        /// <summary>
        /// Runs once, after the game finishes loading, and unsubscribes itself first. It takes the
        /// "SS2.Items" ConfigFile from MSU's identifier-to-config map so that setting changes there
        /// start a refresh.
        /// </summary>
        private void ObserveItemConfig()
        {
            RoR2Application.onLoadFinished -= ObserveItemConfig;
            // The cast gives null if the field does not hold a dictionary, and the check below
            // treats that the same as a missing key.
            IDictionary configMap = configFilesField.GetValue(null) as IDictionary;
            itemsConfig = configMap != null && configMap.Contains("SS2.Items")
                ? configMap["SS2.Items"] as BepInEx.Configuration.ConfigFile
                : null;
            if (itemsConfig != null)
            {
                itemsConfig.SettingChanged += OnItemSettingChanged;
            }
            else
            {
                Logger.LogWarning("Starstorm 2 item configuration was unavailable for automatic text refresh.");
            }
        }

        /// <summary>
        /// Only sets the flag, so the costly reformat is delayed to the next LateUpdate.
        /// </summary>
        private void OnItemSettingChanged(object sender, BepInEx.Configuration.SettingChangedEventArgs args)
        {
            Interlocked.Exchange(ref refreshPending, 1);
        }

        private void LateUpdate()
        {
            // The exchange reads the flag and clears it in one step, and 0 means no change is
            // pending.
            if (Interlocked.Exchange(ref refreshPending, 0) == 0)
            {
                return;
            }

            Language language = Language.currentLanguage;
            // Languages this plugin did not register are not reformatted. The lookup ignores case.
            if (language == null || !managedLanguages.Contains(language.name))
            {
                return;
            }

            try
            {
                // refreshLanguage cannot be null here, because the flag is set only through a
                // handler that is subscribed only when the load hook was added.
                refreshLanguage.Invoke(null, new object[] { language });
            }
            catch (Exception ex)
            {
                // GetBaseException unwraps the TargetInvocationException that Invoke wraps around
                // errors from the invoked method.
                Logger.LogWarning("Could not refresh Starstorm 2 item descriptions: " + ex.GetBaseException().Message);
            }
        }

        private void OnDestroy()
        {
            // Removing a handler that was never added, or was already removed, has no effect.
            RoR2Application.onLoadFinished -= ObserveItemConfig;
            if (itemsConfig != null)
            {
                itemsConfig.SettingChanged -= OnItemSettingChanged;
            }
            if (formattingPatch != null)
            {
                // Removes only the patches made under this Harmony id.
                formattingPatch.UnpatchSelf();
            }
        }

        /// <summary>
        /// Any early return leaves MSU's table unchanged and skips InstallFormattingCompatibility.
        /// Any exception is caught and logged whole.
        /// </summary>
        private void Awake()
        {
            try
            {
                string pluginDir = Path.GetDirectoryName(Info.Location);
                if (string.IsNullOrEmpty(pluginDir))
                {
                    Logger.LogError("Could not resolve plugin directory.");
                    return;
                }

                string[] jsonFiles = FindLanguageJsonFiles(pluginDir);
                if (jsonFiles.Length == 0)
                {
                    Logger.LogWarning("No language JSON files found in: " + pluginDir);
                    return;
                }

                Type msuFileLoaderType = FindMsuLanguageFileLoaderType();
                if (msuFileLoaderType == null)
                {
                    Logger.LogError("MSU.LanguageFileLoader type not found. Dynamic tokens could not be registered.");
                    return;
                }

                FieldInfo rawMapField = msuFileLoaderType.GetField(
                    "_languageNameToRawTokenData",
                    StaticMembers);
                if (rawMapField == null)
                {
                    Logger.LogError("MSU.LanguageFileLoader._languageNameToRawTokenData field not found.");
                    return;
                }

                // If MSU's field has a different type, the cast gives null and registration stops.
                Dictionary<string, Dictionary<string, string>> rawMap =
                    rawMapField.GetValue(null) as Dictionary<string, Dictionary<string, string>>;
                if (rawMap == null)
                {
                    Logger.LogError("MSU.LanguageFileLoader._languageNameToRawTokenData is null.");
                    return;
                }

                // The case-insensitive sort fixes the order of writes, and later writes overwrite
                // earlier ones for the same key. Example: UA.json sorts before uk.json, so uk's
                // mirrored strings win under both keys.
                Array.Sort(jsonFiles, StringComparer.OrdinalIgnoreCase);
                int totalRegistered = 0;
                int languagesRegistered = 0;

                for (int i = 0; i < jsonFiles.Length; i++)
                {
                    string jsonPath = jsonFiles[i];
                    string langCode = Path.GetFileNameWithoutExtension(jsonPath);
                    if (string.IsNullOrEmpty(langCode))
                    {
                        continue;
                    }

                    // pt-BR files are neither registered nor managed.
                    if (string.Equals(langCode, "pt-BR", StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    string json = File.ReadAllText(jsonPath, Encoding.UTF8);
                    JSONNode root = JSON.Parse(json);
                    if (root == null)
                    {
                        Logger.LogWarning("Failed to parse JSON file: " + Path.GetFileName(jsonPath));
                        continue;
                    }

                    JSONNode strings = root["strings"];
                    if (strings == null || !strings.IsObject)
                    {
                        Logger.LogWarning("Missing 'strings' object in JSON file: " + Path.GetFileName(jsonPath));
                        continue;
                    }

                    // The file name becomes the language key, so "ko.json" registers under "ko".
                    int added = RegisterLanguageEntries(rawMap, langCode, strings);
                    managedLanguages.Add(langCode);

                    // uk and UA get the same strings, but only the primary registration counts
                    // toward the totals.
                    if (string.Equals(langCode, "uk", StringComparison.OrdinalIgnoreCase))
                    {
                        RegisterLanguageEntries(rawMap, "UA", strings);
                        managedLanguages.Add("UA");
                    }
                    else if (string.Equals(langCode, "UA", StringComparison.OrdinalIgnoreCase))
                    {
                        RegisterLanguageEntries(rawMap, "uk", strings);
                        managedLanguages.Add("uk");
                    }

                    totalRegistered += added;
                    languagesRegistered++;
                }

                Logger.LogInfo(string.Format(
                    "Registered {0} Starstorm 2 entries across {1} languages into MSU LanguageFileLoader (dynamic FormatToken active).",
                    totalRegistered,
                    languagesRegistered));
                // Runs only after registration has finished without an early return.
                InstallFormattingCompatibility(msuFileLoaderType.Assembly);
            }
            catch (Exception ex)
            {
                Logger.LogError("Error while loading Starstorm 2 multi-language JSON files into MSU: " + ex);
            }
        }

        /// <summary>
        /// Creates the language's dictionary when it is missing or null, then writes every key.
        /// Existing keys are overwritten, so the result counts writes, not new keys: 3 keys of
        /// which 2 already existed returns 3.
        /// </summary>
        private static int RegisterLanguageEntries(
            Dictionary<string, Dictionary<string, string>> rawMap,
            string langCode,
            JSONNode stringsNode)
        {
            Dictionary<string, string> targetDict;
            if (!rawMap.TryGetValue(langCode, out targetDict) || targetDict == null)
            {
                targetDict = new Dictionary<string, string>();
                rawMap[langCode] = targetDict;
            }

            int added = 0;
            foreach (string key in stringsNode.Keys)
            {
                targetDict[key] = stringsNode[key].Value;
                added++;
            }

            return added;
        }

        /// <summary>
        /// Uses the top level of a "languages" subfolder if there is one; otherwise it searches the
        /// whole plugin folder tree for any .json file.
        /// </summary>
        private static string[] FindLanguageJsonFiles(string pluginDir)
        {
            string languagesDir = Path.Combine(pluginDir, "languages");
            if (Directory.Exists(languagesDir))
            {
                return Directory.GetFiles(languagesDir, "*.json", SearchOption.TopDirectoryOnly);
            }

            return Directory.GetFiles(pluginDir, "*.json", SearchOption.AllDirectories);
        }

        private static Type FindMsuLanguageFileLoaderType()
        {
            // The assembly-qualified name finds the type only in an assembly named MSU.Runtime. If
            // that fails, the first loaded assembly holding the type is used.
            Type t = Type.GetType("MSU.LanguageFileLoader, MSU.Runtime", throwOnError: false);
            if (t != null) return t;

            // Fallback: search loaded assemblies
            Assembly[] assemblies = AppDomain.CurrentDomain.GetAssemblies();
            for (int i = 0; i < assemblies.Length; i++)
            {
                try
                {
                    t = assemblies[i].GetType("MSU.LanguageFileLoader", throwOnError: false);
                    if (t != null) return t;
                }
                catch
                {
                    // Ignore dynamic/reflection-special assemblies.
                }
            }

            return null;
        }

        /// <summary>
        /// Languages registered in Awake. The comparer ignores case, so "UA" and "ua" match the
        /// same entry.
        /// </summary>
        private readonly HashSet<string> managedLanguages = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    }
}
