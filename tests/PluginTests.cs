using GameDataEditor;
using Newtonsoft.Json.Linq;
using System;
using System.IO;
using System.Linq;
using Xunit;

// One game folder, the current directory, for the whole run: the plug-in reads StreamingAssets once.
public class PluginTests : IDisposable
{
    const string Lib = "BepInEx/plugins/UtilDravinixLib/";
    const string Cfg = "BepInEx/config/com.LanneVik.ChArkMod.UtilDravinixLib.cfg";
    const string NewGdata = Lib + "_data/new_gdata.json";
    const string Statchange = Lib + "Additions/statchange/";
    UtilDravinixLib.UtilDravinixLib plugin;

    /// <summary>
    /// SetCurrentDirectory is process-wide, so the whole run shares this one folder; this runs
    /// once, before the first test instance.
    /// </summary>
    static PluginTests()
    {
        var game = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
        Directory.CreateDirectory(Path.Combine(game, "StreamingAssets"));
        Directory.SetCurrentDirectory(game);
        // The game's own data, the same for every test.
        Write("StreamingAssets/gdata.json", "{\"A\":{\"list\":[1,2]}}");
    }

    /// <summary>
    /// Clearing Main matters because LoadFile returns early when StatChange.xml is missing and
    /// would otherwise keep a list from an earlier test.
    /// </summary>
    public PluginTests()
    {
        if (Directory.Exists("BepInEx"))
            Directory.Delete("BepInEx", true);
        File.Delete("StreamingAssets/StatChange.xml");
        Mod_StatChangeMod.Main = null;
    }

    /// <summary>
    /// plugin is null when no Awake ran, or when the test already unloaded it itself.
    /// </summary>
    public void Dispose() => plugin?.SendMessage("OnDestroy");

    static void Write(string path, string text)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllText(path, text);
    }

    /// <summary>
    /// Each key becomes one item with Value 1; Items("A", "B") gives two items in one Main list,
    /// the shape XmlSerializer reads into Mod_StatChange_Script_Main.
    /// </summary>
    static string Items(params string[] keys) => "<Mod_StatChange_Script_Main><Main>" + string.Concat(keys.Select(k =>
        "<Mod_StatChange_Script_Item><UseKey>" + k + "</UseKey><Value>1</Value></Mod_StatChange_Script_Item>")) + "</Main></Mod_StatChange_Script_Main>";

    /// <summary>
    /// Sorting makes the check independent of the order in which the plug-in merges the files.
    /// </summary>
    static string[] LoadedKeys()
    {
        Mod_StatChangeMod.LoadFile();
        return Mod_StatChangeMod.Main.Main.Select(i => i.UseKey).OrderBy(k => k).ToArray();
    }

    /// <summary>
    /// The settings must be written before the plug-in is constructed, because the base constructor
    /// reads the cfg file at that point.
    /// </summary>
    void Awake(string settings = null)
    {
        if (settings != null)
            Write(Cfg, settings);
        plugin = new UtilDravinixLib.UtilDravinixLib();
        plugin.SendMessage("Awake");
    }

    [Fact]
    public void Awake_MakesFoldersSettingsAndMergedGdata()
    {
        Awake();
        foreach (var dir in new[] { "Additions/statchange", "Replacements", "_data" })
            Assert.True(Directory.Exists(Lib + dir), dir);
        var settings = File.ReadAllText(Cfg);
        foreach (var line in new[] { "ChangeJson = True", "ChangeJson_Fixed = False", "debug_mode = False", "SpeedChange = 210" })
            Assert.Contains(line, settings);
        Assert.True(File.Exists(NewGdata));
    }

    /// <summary>
    /// From game list [1,2], addition [2,3] and replacement [9], the result must be [9,2,3] with
    /// ChangeJson_Fixed off and [2,3,3,9] with it on; B, absent from the game data, is added at the
    /// top level either way.
    /// </summary>
    [Theory]
    [InlineData("False", "[9,2,3]")]
    [InlineData("True", "[2,3,3,9]")]
    public void Gdata_AdditionsAppend_ReplacementsOverrideByIndex(string fixedMode, string list)
    {
        Write(Lib + "Additions/add.json", "{\"B\":1,\"A\":{\"list\":[2,3]}}");
        Write(Lib + "Replacements/rep.json", "{\"A\":{\"list\":[9]}}");
        Awake("[changejson]\nChangeJson_Fixed = " + fixedMode);
        Assert.True(JToken.DeepEquals(JObject.Parse("{\"A\":{\"list\":" + list + "},\"B\":1}"), JObject.Parse(File.ReadAllText(NewGdata))));
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void ExistingNewGdata_IsKeptUnlessDebugMode(bool debug)
    {
        Write(NewGdata, "{\"old\":1}");
        // With debug_mode off, an existing new_gdata.json is kept as it is; with it on, it is
        // rebuilt, losing "old".
        Awake("[changejson]\ndebug_mode = " + debug);
        Assert.Equal(!debug, File.ReadAllText(NewGdata).Contains("old"));
    }

    /// <summary>
    /// The truncated JSON gives no merged file. Init then returns false even though
    /// StreamingAssets/gdata.json is valid, so the loaded plug-in keeps Init from reading the
    /// game's own file.
    /// </summary>
    [Fact]
    public void MalformedAddition_LeavesNoNewGdata_AndInitFails()
    {
        Write(Lib + "Additions/bad.json", "{\"B\":");
        Awake();
        Assert.False(File.Exists(NewGdata));
        Assert.False(GDEDataManager.Init(false));
    }

    [Fact]
    public void Init_LoadsMergedGdata()
    {
        Write(Lib + "Additions/add.json", "{\"B\":1}");
        Awake();
        Assert.True(GDEDataManager.Init(false));
        Assert.Equal(1, (int)GDEDataManager.Data["B"]);
    }

    /// <summary>
    /// The .txt file is read too; B, in two files, appears once; the game's own "Own" is dropped
    /// from the result.
    /// </summary>
    [Fact]
    public void StatChangeFiles_MergeWithEachUseKeyOnce_AndLoadFileLoadsThem()
    {
        Write(Statchange + "one.xml", Items("A", "B"));
        Write(Statchange + "two.txt", Items("B", "C"));
        Write(Statchange + "three.xml", Items("D"));
        Write("StreamingAssets/StatChange.xml", Items("Own"));
        Awake();
        Assert.Equal(new[] { "A", "B", "C", "D" }, LoadedKeys());
    }

    /// <summary>
    /// With one file, its text is copied unchanged into _data/StatChange.xml; with none, no merged
    /// file is written and LoadFile reads the game's own file.
    /// </summary>
    [Theory]
    [InlineData(0)]
    [InlineData(1)]
    public void StatChange_SingleFileIsCopied_EmptyFolderLeavesTheGamesOwn(int files)
    {
        var text = Items("A");
        if (files == 1)
            Write(Statchange + "only.xml", text);
        Write("StreamingAssets/StatChange.xml", Items("Own"));
        Awake();
        var merged = Lib + "_data/StatChange.xml";
        Assert.Equal(files == 1 ? text : null, File.Exists(merged) ? File.ReadAllText(merged) : null);
        Assert.Equal(new[] { files == 1 ? "A" : "Own" }, LoadedKeys());
    }

    /// <summary>
    /// Without settings, SpeedChange keeps its default of 210; the cfg value 150 replaces it.
    /// </summary>
    [Theory]
    [InlineData(null, 210)]
    [InlineData("[miscconfig]\nSpeedChange = 150", 150)]
    public void FieldStart_SetsRunSpeed(string settings, int speed)
    {
        Awake(settings);
        new FieldSystem().SendMessage("Start");
        Assert.Equal(speed, FieldSystem.instance.Playercontrol.RunSpeed);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void GameLoadsOwnFiles_WhenChangeJsonOffOrUnloaded(bool unload)
    {
        Write(Lib + "Additions/add.json", "{\"B\":1}");
        Write(Statchange + "only.xml", Items("A", "B"));
        Write("StreamingAssets/StatChange.xml", Items("Own"));
        Awake(unload ? null : "[changejson]\nChangeJson = False");
        if (unload)
        {
            plugin.SendMessage("OnDestroy");
            // Cleared so Dispose does not send OnDestroy a second time.
            plugin = null;
        }
        Assert.True(GDEDataManager.Init(false));
        Assert.Null(GDEDataManager.Data["B"]);
        Assert.Equal(new[] { "Own" }, LoadedKeys());
        new FieldSystem().SendMessage("Start");
        Assert.Equal(unload ? 100 : 210, FieldSystem.instance.Playercontrol.RunSpeed);
    }
}
