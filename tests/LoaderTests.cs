/*
 * Tests a BepInEx plug-in by writing language JSON files into a temporary plug-in folder,
 * registering plug-in metadata in the chainloader list, and invoking the plug-in's private Awake,
 * LateUpdate and OnDestroy by reflection. The assertions read MSU's raw token table, the
 * format-token entries and the log text captured from the console. The constructor resets the
 * shared tables before each test, and Dispose calls OnDestroy, restores the console and deletes
 * the folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using MSU;
using MSU.Config;
using RoR2;
using Xunit;

namespace Torrenix.Starstorm2Multi.Tests
{
    // Drives the plug-in as the example does: the loader's plug-in list, Unity's calls by name, and
    // the log read from the console. The stand-ins' state is static, so each test starts it anew.
    public sealed class LoaderTests : IDisposable
    {
        /// <summary>
        /// The only token whose format argument index the plug-in may move, and only for the exact
        /// MSU and Starstorm 2 versions registered in the constructor.
        /// </summary>
        private const string Bandit = "SS2_BANDIT_TRANQ_GUN_DESC";
        /// <summary>
        /// A random folder per test keeps files from leaking between tests. The language pack's
        /// Location points at a dll inside it, and the plug-in searches that dll's directory, which
        /// is why the no-files warning names this folder.
        /// </summary>
        private readonly string pluginDir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        /// <summary>
        /// Kept so Dispose can undo the redirect made in the constructor.
        /// </summary>
        private readonly TextWriter console = Console.Out;
        private readonly StringWriter log = new StringWriter();
        private readonly ConfigFile items = new ConfigFile();
        /// <summary>
        /// Feeds the ITEM format token in LoadGame, so changing it is what should make LateUpdate
        /// refresh the text.
        /// </summary>
        private readonly ConfigEntry<int> damage;
        private Starstorm2MultiLoader plugin;
        /// <summary>
        /// Counts reads of the ITEM value. The test expects one refresh after two changes and two
        /// LateUpdate calls, so the count there must be 1.
        /// </summary>
        private int reads;

        public LoaderTests()
        {
            Directory.CreateDirectory(pluginDir);
            // Redirected before any Start so every plug-in log line lands in log.
            Console.SetOut(log);
            Chainloader.PluginInfos.Clear();
            LanguageFileLoader._languageNameToRawTokenData.Clear();
            FormatTokenManager.formatTokens.Clear();
            ConfigSystem._identifierToConfigFile.Clear();
            // Setting this to null drops handlers that earlier tests subscribed, so onLoadFinished
            // reaches only this test's plug-in.
            RoR2Application.onLoadFinished = null;
            Register("com.Torrenix.Starstorm2_LanguagePack", "2.0.6", Path.Combine(pluginDir, "plugin.dll"));
            // MSU 2.6.3 with Starstorm 2 0.6.46 is the pair that enables the Bandit argument
            // change. The theory below overwrites these versions to show that any other pair
            // leaves it alone.
            Register("com.TeamMoonstorm.MSU", "2.6.3", null);
            Register("com.TeamMoonstorm.Starstorm2", "0.6.46", null);
            damage = items.Bind("Items", "Damage", 10);
        }

        public void Dispose()
        {
            // Tests that never call Start leave plugin null. The others must unhook here, or their
            // patches and handlers would act during later tests.
            if (plugin != null)
            {
                Call("OnDestroy");
            }
            Console.SetOut(console);
            Directory.Delete(pluginDir, true);
        }

        private static Dictionary<string, Dictionary<string, string>> Table => LanguageFileLoader._languageNameToRawTokenData;

        private static void Register(string guid, string version, string location)
        {
            // The indexer overwrites an existing guid, which lets a test replace the versions
            // registered here.
            Chainloader.PluginInfos[guid] = new PluginInfo { Metadata = new BepInPlugin(guid, guid, version), Location = location };
        }

        private void Write(string path, string json)
        {
            string file = Path.Combine(pluginDir, path);
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllText(file, json);
        }

        private void Start()
        {
            plugin = new Starstorm2MultiLoader();
            Call("Awake");
        }

        private void Call(string method)
        {
            // The Unity methods are private instance methods, so NonPublic is required for
            // GetMethod to find them.
            plugin.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(plugin, null);
        }

        private static FormatTokenEntry Entry(string token, int index, Func<object> value)
        {
            FormatTokenEntry entry = new FormatTokenEntry(token, index, value);
            // Added to the static list that Format reads. The entry is returned so a test can see
            // whether the plug-in changed its formattingIndex.
            FormatTokenManager.formatTokens.Add(entry);
            return entry;
        }

        private static Language Format()
        {
            Language german = new Language("de");
            // Formats the raw tokens loaded from the files into german.stringsByToken. For
            // example, "{0}% damage" with a value of 250 becomes "250% damage".
            FormatTokenManager.AddTokensFromLanguageFileLoaderAndFormatThem(german);
            return german;
        }

        // The game has loaded with Starstorm 2's item settings, and German is the current language.
        private Language LoadGame(string itemText)
        {
            Entry("ITEM", 0, () => { reads++; return damage.Value; });
            // The plug-in looks up the item settings under this identifier. Without it,
            // onLoadFinished logs the warning checked in MissingItemConfigGivesItsWarning.
            ConfigSystem._identifierToConfigFile["SS2.Items"] = items;
            Write("languages/de.json", "{\"strings\": {\"ITEM\": \"" + itemText + "\"}}");
            Start();
            // Runs the handler that Awake subscribed, which starts watching the item settings.
            RoR2Application.onLoadFinished();
            // A new Language has empty strings, so any text found later in it was put there by a
            // LateUpdate refresh.
            return Language.currentLanguage = new Language("de");
        }

        [Fact]
        public void AwakeRegistersEachLanguageFileIntoMsu()
        {
            Write("languages/de.json", """{"strings": {"A": "de a", "B": "de b"}}""");
            Write("languages/uk.json", """{"strings": {"A": "uk a"}}""");
            Write("languages/pt-BR.json", """{"strings": {"A": "pt a"}}""");
            Start();
            // Ordinal order puts the uppercase "UA" first. The pt-BR file registers nothing, and
            // the uk entries are also stored under "UA".
            Assert.Equal(new[] { "UA", "de", "uk" }, Table.Keys.OrderBy(key => key, StringComparer.Ordinal));
            Assert.Equal("de b", Table["de"]["B"]);
            Assert.Equal("uk a", Table["UA"]["A"]);
            // The count is 3 (two de entries and one uk entry) across 2 languages: the UA copy is
            // not counted again, and pt-BR is not counted at all.
            Assert.Contains("[Info: Starstorm2 LanguagePack] Registered 3 Starstorm 2 entries across 2 languages", log.ToString());
        }

        [Fact]
        public void WithoutLanguagesFolderEveryJsonIsReadInCaseInsensitiveOrder()
        {
            // "a" sorts before "B" only when case is ignored, so B's value is written last.
            Write("a/de.json", """{"strings": {"K": "a", "A": "only a"}}""");
            // Without a languages folder, files at any depth are read, and one language's entries
            // merge across files.
            Write("B/deep/de.json", """{"strings": {"K": "B"}}""");
            Start();
            Assert.Equal("B", Table["de"]["K"]);
            Assert.Equal("only a", Table["de"]["A"]);
        }

        [Fact]
        public void LanguagesFolderIsReadAtTopLevelOnlyAndUaIsAlsoUk()
        {
            Write("languages/UA.json", """{"strings": {"A": "ua a"}}""");
            // Once a languages folder exists, its subfolders and any files outside it are ignored.
            Write("languages/sub/fr.json", """{"strings": {"A": "fr a"}}""");
            Write("es.json", """{"strings": {"A": "es a"}}""");
            Start();
            Assert.Equal(new[] { "UA", "uk" }, Table.Keys.OrderBy(key => key, StringComparer.Ordinal));
            Assert.Equal("ua a", Table["uk"]["A"]);
            Assert.Contains("Registered 1 Starstorm 2 entries across 1 languages", log.ToString());
        }

        [Fact]
        public void FilesThatAreNotJsonOrLackStringsAreSkippedWithWarnings()
        {
            Write("languages/bad.json", "not json");
            // An array under "strings" counts as missing, just as an absent key would.
            Write("languages/list.json", """{"strings": ["A"]}""");
            Write("languages/de.json", """{"strings": {"A": "de a"}}""");
            Start();
            // Neither broken file stops de.json, which comes after them, from being registered.
            Assert.Equal(new[] { "de" }, Table.Keys);
            Assert.Contains("[Warning: Starstorm2 LanguagePack] Failed to parse JSON file: bad.json", log.ToString());
            Assert.Contains("[Warning: Starstorm2 LanguagePack] Missing 'strings' object in JSON file: list.json", log.ToString());
        }

        [Fact]
        public void NoJsonFileRegistersNothing()
        {
            Start();
            Assert.Empty(Table);
            Assert.Contains("[Warning: Starstorm2 LanguagePack] No language JSON files found in: " + pluginDir, log.ToString());
        }

        [Fact]
        public void BanditArgumentMovesToIndexZero()
        {
            // The entry sits at index 1 while the German text uses {0}, so only the plug-in's
            // change to index 0 makes the text format to 250.
            FormatTokenEntry bandit = Entry(Bandit, 1, () => 250);
            Write("languages/de.json", """{"strings": {"SS2_BANDIT_TRANQ_GUN_DESC": "{0}% damage"}}""");
            Start();
            Assert.Equal("250% damage", Format().stringsByToken[Bandit]);
            Assert.Equal(0, bandit.formattingIndex);
            Assert.Contains("[Info: Starstorm2 LanguagePack] Restored the Starstorm 2 Bandit tranquilizer damage argument to index 0.", log.ToString());
        }

        [Theory]
        [InlineData("2.6.4", "0.6.46")]
        [InlineData("2.6.3", "0.6.45")]
        public void OtherVersionsLeaveTheBanditArgument(string msuVersion, string ss2Version)
        {
            Register("com.TeamMoonstorm.MSU", msuVersion, null);
            Register("com.TeamMoonstorm.Starstorm2", ss2Version, null);
            FormatTokenEntry bandit = Entry(Bandit, 1, () => 250);
            Write("languages/de.json", """{"strings": {}}""");
            Start();
            // Formatting runs only so that any patch gets its chance to act. The result itself is
            // not checked.
            Format();
            Assert.Equal(1, bandit.formattingIndex);
        }

        [Theory]
        [InlineData(0, 1)]
        [InlineData(1, 1)]
        [InlineData(2)]
        public void AmbiguousBanditEntriesStayAsTheyWere(params int[] indexes)
        {
            FormatTokenEntry[] entries = indexes.Select(index => Entry(Bandit, index, () => 250)).ToArray();
            Write("languages/de.json", """{"strings": {}}""");
            Start();
            Format();
            Assert.Equal(indexes, entries.Select(entry => entry.formattingIndex));
            Assert.DoesNotContain("Restored", log.ToString());
        }

        [Fact]
        public void OnDestroyRemovesTheBanditPatch()
        {
            Write("languages/de.json", """{"strings": {}}""");
            Start();
            // Called before the entry exists and before formatting, so an index of 1 shows that
            // the patch was removed rather than skipped.
            Call("OnDestroy");
            FormatTokenEntry bandit = Entry(Bandit, 1, () => 250);
            Format();
            Assert.Equal(1, bandit.formattingIndex);
        }

        [Fact]
        public void ItemSettingChangesRefreshTheCurrentLanguageOnceInLateUpdate()
        {
            Language german = LoadGame("+{0}% damage");
            damage.Value = 20;
            // Two changes before LateUpdate collapse into one refresh that uses the last value,
            // 30. The second LateUpdate has nothing left to do.
            damage.Value = 30;
            Call("LateUpdate");
            Call("LateUpdate");
            Assert.Equal("+30% damage", german.stringsByToken["ITEM"]);
            Assert.Equal(1, reads);
        }

        [Fact]
        public void ChangeUnderAnUnregisteredLanguageIsDropped()
        {
            Language german = LoadGame("+{0}%");
            // French is not registered. The change seen in the next LateUpdate is discarded rather
            // than kept until German is current again.
            Language french = Language.currentLanguage = new Language("fr");
            damage.Value = 20;
            Call("LateUpdate");
            Language.currentLanguage = german;
            Call("LateUpdate");
            Assert.Empty(french.stringsByToken);
            Assert.Empty(german.stringsByToken);
        }

        [Fact]
        public void MissingItemConfigGivesItsWarning()
        {
            Write("languages/de.json", """{"strings": {}}""");
            Start();
            RoR2Application.onLoadFinished();
            Assert.Contains("[Warning: Starstorm2 LanguagePack] Starstorm 2 item configuration was unavailable for automatic text refresh.", log.ToString());
        }

        [Fact]
        public void FailedRefreshGivesTheInnerMessage()
        {
            // "{1}" with a single argument throws a FormatException when the text is refreshed.
            LoadGame("{1}");
            damage.Value = 20;
            Call("LateUpdate");
            // Takes the runtime's own message so the assertion does not depend on its exact
            // wording.
            string message = Assert.Throws<FormatException>(() => string.Format("{1}", 20)).Message;
            Assert.Contains("[Warning: Starstorm2 LanguagePack] Could not refresh Starstorm 2 item descriptions: " + message, log.ToString());
        }

        [Fact]
        public void AfterOnDestroyAChangeRefreshesNothing()
        {
            Language german = LoadGame("+{0}%");
            // After OnDestroy, setting changes must no longer trigger a refresh.
            Call("OnDestroy");
            damage.Value = 20;
            Call("LateUpdate");
            Assert.Empty(german.stringsByToken);
        }
    }
}
