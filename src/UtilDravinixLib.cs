/*
 * A BepInEx plugin for the game process merges mod data at load time and makes the game read the
 * merged results. In Awake it binds config entries and makes sure a folder tree exists under the
 * plugin path. It then merges the JSON files in Additions and Replacements onto the game's
 * gdata.json, writing _data/new_gdata.json, and merges the stat-change XML files into
 * _data/StatChange.xml. Harmony patches redirect the data manager's Init(bool) and the stat-change
 * mod's LoadFile to those merged files, and set the player's run speed after the field system
 * starts. Merged outputs are reused on later launches unless debug mode is on.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using UnityEngine;

namespace UtilDravinixLib
{
    [BepInPlugin("com.LanneVik.ChArkMod.UtilDravinixLib", "UtilDravinixLib", "1.0.2")]
    [BepInProcess("ChronoArk.exe")]
    public class UtilDravinixLib : BaseUnityPlugin
    {
        public const string GUID = "com.LanneVik.ChArkMod.UtilDravinixLib";
        public const string version = "1.0.2";

        static readonly Harmony harmony = new Harmony(GUID);
        /// <summary>
        /// These static entries are assigned only in Awake, and every patch and both properties
        /// below read them, so none of that code may run before Awake.
        /// </summary>
        private static ConfigEntry<bool> ChangeJson, CJFixdMode, ChangeJsonDebug;
        private static ConfigEntry<int> SpeedChange;

        /// <summary>
        /// These properties expose the config to CJson, which is a separate static class and cannot
        /// reach the private entries.
        /// </summary>
        public static bool CJFixd => CJFixdMode.Value;
        public static bool JsonDebug => ChangeJsonDebug.Value;
        private void Awake()
        {
            Logger.LogInfo("BepInex: UtilDravinixLib loading, version: "+version);
            ChangeJson = base.Config.Bind<bool>("changejson", "ChangeJson", true, "Change gdata.json in a elegant way, set to false if not required.\n游戏中请勿修改此项！ ");
            CJFixdMode = base.Config.Bind<bool>("changejson", "ChangeJson_Fixed", false, "ChangeJson will be run as a more compatible mode.\n游戏中请勿修改此项！");
            ChangeJsonDebug = base.Config.Bind<bool>("changejson", "debug_mode", false, "If gdata and StatChange update frequently, set to true, and plugins will force change every time when game starting.\n当gdata和StatChange频繁更新时，设置为true，插件会在每次启动游戏时强制写入新文件\n游戏中请勿修改此项！");
            SpeedChange = base.Config.Bind<int>("miscconfig", "SpeedChange", 210, "Change lucy base speed, game orginal speed is 100.\n修改露西的初始移速，重启游戏或更新设置后生效");
            // CheckPath must come before Combine, because CombineJson calls GetFiles on Additions
            // and Replacements, and GetFiles throws when a folder is missing.
            CheckPath();
            // Combine runs synchronously here, so the merged files are already on disk before any
            // patch applied on the next line can read them.
            CJson.Combine();
            harmony.PatchAll();
        }
        private void Start()
        {
        }

        private void OnDestroy()
        {
            // UnpatchAll(GUID) removes only the patches registered under this plugin's id and
            // leaves other mods' patches in place.
            if (harmony != null)
                harmony.UnpatchAll(GUID);
        }
        private static void CheckPath()
        {
            if (!Directory.Exists(Paths.PluginPath + @"\UtilDravinixLib"))
                Directory.CreateDirectory(Paths.PluginPath + @"\UtilDravinixLib");
            if (!Directory.Exists(Paths.PluginPath + @"\UtilDravinixLib\Replacements"))
                Directory.CreateDirectory(Paths.PluginPath + @"\UtilDravinixLib\Replacements");
            if (!Directory.Exists(Paths.PluginPath + @"\UtilDravinixLib\Additions"))
                Directory.CreateDirectory(Paths.PluginPath + @"\UtilDravinixLib\Additions");
            if (!Directory.Exists(Paths.PluginPath + @"\UtilDravinixLib\Additions\statchange"))
                Directory.CreateDirectory(Paths.PluginPath + @"\UtilDravinixLib\Additions\statchange");
            if (!Directory.Exists(Paths.PluginPath + @"\UtilDravinixLib\_data"))
                Directory.CreateDirectory(Paths.PluginPath + @"\UtilDravinixLib\_data");
        }

        [HarmonyPatch(typeof(FieldSystem), "Start")]
        private class SpeedHook
        {
            /// <summary>
            /// This runs after FieldSystem.Start and writes the private RunSpeed field through
            /// reflection, for example 210 against the game's 100. The boxed int from the config is
            /// stored as is, so the field has to accept an int.
            /// </summary>
            private static void Postfix()
            {
                var f = FieldSystem.instance.Playercontrol;
                var RunSpeed = AccessTools.Field(typeof(PlayerController), "RunSpeed");
                RunSpeed.SetValue(f, SpeedChange.Value);
            }
        }

        [HarmonyPatch(typeof(Mod_StatChangeMod))]
        private class StatChangeModPatch
        {
            [HarmonyPatch("LoadFile")]
            private static bool Prefix()
            {
                // Returning true lets the game's own LoadFile run, so with ChangeJson off the game
                // behaves as if this patch were absent.
                if (!ChangeJson.Value)
                    return true;
                var path = Paths.PluginPath+@"\UtilDravinixLib\_data\StatChange.xml";
                var loaded = false;
                try
                {
                    // When StatChange.xml is missing, loaded stays false and the original loader
                    // runs. This happens, for example, when Additions/statchange held no files.
                    if (File.Exists(path))
                    {
                        Mod_StatChangeMod.serializer = new XmlSerializer(typeof(Mod_StatChange_Script_Main));
                        FileStream fs = new FileStream(path, FileMode.Open);

                        try
                        {
                            // On success Main is replaced and the prefix returns false, so the
                            // original LoadFile cannot overwrite the merged data.
                            Mod_StatChangeMod.Main = (Mod_StatChange_Script_Main)Mod_StatChangeMod.serializer.Deserialize(fs);
                            loaded = true;
                            fs.Close();
                        }
                        catch (Exception e)
                        {
                            Debug.LogError(e);
                            fs.Close();
                        }

                    }
                }
                catch
                { }
                // The game's own LoadFile runs when the merged file is missing or fails to parse.
                return !loaded;
            }
        }

        [HarmonyPatch(typeof(GameDataEditor.GDEDataManager))]
        private class ModifyGdata
        {
            [HarmonyPatch(nameof(GameDataEditor.GDEDataManager.Init), new[] { typeof(bool) })]
            [HarmonyPrefix]
            private static bool Prefix(ref bool __result, bool encrypted = false)
            {
                if (!ChangeJson.Value)
                    return true;

                var path = Paths.PluginPath + @"\UtilDravinixLib\_data\new_gdata.json";
                var result = true;
                // The sprite resources are loaded here because the skipped original Init is not
                // there to do it.
                GameDataEditor.GDEDataManager.GDEResourcesData = (GDESpriteResources)Resources.Load("GDESpriteResources");
                try
                {
                    // A missing or unreadable new_gdata.json is logged and Init reports false.
                    // Even then the prefix returns false, so the original Init does not run.
                    TextAsset dData = new TextAsset(File.ReadAllText(path));
                    result = GameDataEditor.GDEDataManager.Init(dData, encrypted);
                }
                catch (Exception e)
                {
                    Debug.LogError(e);
                    result = false;
                }
                __result = result;
                Debug.Log("Working in Init[1], data is "+path);
                return false;
            }
        }
    }

    public static class CJson
    {
        /// <summary>
        /// The game's own gdata.json is the base that every merge in Combine starts from. It is
        /// only read, never written.
        /// </summary>
        static string path_g = Application.streamingAssetsPath + "/gdata.json";

        #region CombineStatChange
        /// <summary>
        /// This merge is skipped when StatChange.xml already exists and debug mode is off. With no
        /// files it writes nothing, so the LoadFile patch falls back to the game. With exactly one
        /// file, that file is copied verbatim whatever its extension. With two or more, only .xml
        /// and .txt files are read.
        /// </summary>
        private static void CombineStatChange()
        {
            var finalp = Paths.PluginPath + @"\UtilDravinixLib\_data\StatChange.xml";
            if (!UtilDravinixLib.JsonDebug && File.Exists(finalp))
                return ;

            var path = Paths.PluginPath + @"\UtilDravinixLib\Additions\statchange";
            try
            {
                DirectoryInfo dir = new DirectoryInfo(path);
                if (dir.GetFiles().Length == 0)
                {
                    return ;
                }
                if (dir.GetFiles().Length == 1)
                {
                    foreach (FileInfo file in dir.GetFiles())
                    {
                        File.Copy(file.FullName, finalp, true);
                    }
                    return ;
                }
                Queue<FileInfo> filesqueue = new Queue<FileInfo>();
                foreach (FileInfo file in dir.GetFiles())
                {
                    if (file.Extension.Equals(".xml") || file.Extension.Equals(".txt"))
                    {
                        filesqueue.Enqueue(file);
                    }
                }
                JObject jO = new JObject();
                JArray jA = new JArray();
                bool isFirstDocument = true;
                bool isFirstItems = true;
                Dictionary<string, JObject> itemsByKey = new Dictionary<string, JObject>();
                while (filesqueue.Count > 0)
                {
                    FileInfo fileInfo = filesqueue.Dequeue();
                    XmlDocument xmlDocument = new XmlDocument();
                    using (var reader = File.OpenText(fileInfo.FullName))
                        xmlDocument.Load(reader);
                    // Each XML document is turned into JSON so its items can be compared by
                    // UseKey.
                    JObject jObject = (JObject)JToken.Parse(JsonConvert.SerializeXmlNode(xmlDocument));
                    if (isFirstDocument)
                    {
                        // The first document becomes the output template, so its root and any
                        // elements besides the item list are kept as they are.
                        jO = jObject;
                        isFirstDocument = false;
                    }
                    // SerializeXmlNode gives an array only for repeated elements, so a single item
                    // is put in one.
                    JToken items = jObject["Mod_StatChange_Script_Main"]["Main"]["Mod_StatChange_Script_Item"];
                    // Example: one item gives a JObject, which is wrapped so it becomes [item];
                    // two or more items already give an array.
                    JArray jArray = items as JArray ?? new JArray(items);
                    if (isFirstItems)
                    {
                        // jA starts as the first file's items. Later files can only add to it and
                        // never replace an entry in it.
                        jA = jArray;
                        isFirstItems = false;
                    }
                    // itemsByKey keeps the first item seen for each UseKey, in file order. For
                    // example, file A with k1 and k2 and file B with k2 and k3 gives {k1:A, k2:A,
                    // k3:B}.
                    for (int j = 0; j < jArray.Count; j++)
                    {
                        // new stats which does not exist in original files
                        if (!itemsByKey.ContainsKey(jArray[j]["UseKey"].ToString()))
                        {
                            itemsByKey.Add(jArray[j]["UseKey"].ToString(), (JObject)jArray[j]);
                        }
                    }
                }
                foreach (KeyValuePair<string, JObject> keyValuePair in itemsByKey)
                {
                    bool isNewKey = true;
                    for (int j = 0; j < jA.Count; j++)
                    {
                        // prevent same UseKeys
                        if (keyValuePair.Key.Equals(jA[j]["UseKey"].ToString()))
                        {
                            isNewKey = false;
                        }
                    }
                    // Continuing the example, k1 and k2 are already in jA, so only k3 from B is
                    // appended, giving [k1, k2, k3] with A's version of k2.
                    if (isNewKey)
                    {
                        jA.Add(keyValuePair.Value);
                    }
                }
                jO["Mod_StatChange_Script_Main"]["Main"]["Mod_StatChange_Script_Item"] = jA;
                // The merged JSON goes back to XML and overwrites StatChange.xml. Any exception is
                // only logged and leaves the earlier file state as it was.
                XmlDocument mergedDocument = JsonConvert.DeserializeXmlNode(jO.ToString());
                mergedDocument.Save(finalp);
            }
            catch (Exception e)
            {
                Debug.LogError(e);
            }
        }
        #endregion
        #region CombineJson
        /// <summary>
        /// Each .json file in the folder is merged into pg in order. Merge changes pg itself, so
        /// the returned object is the same instance that was passed in. Properties from a file
        /// overwrite or add to pg's properties, and nested objects merge recursively.
        /// </summary>
        private static JObject CombineJson(JObject pg, string path, bool mergeByIndex)
        {
            DirectoryInfo dir = new DirectoryInfo(path);
            Queue<FileInfo> filesqueue = new Queue<FileInfo>();
            foreach (FileInfo file in dir.GetFiles())
            {
                if (file.Extension.Equals(".json"))
                    filesqueue.Enqueue(file);
            }
            while (filesqueue.Count > 0)
            {
                FileInfo f = filesqueue.Dequeue();
                Debug.Log("正在合并文件" + f.Name);
                JObject ja;
                using (var reader = new JsonTextReader(File.OpenText(f.FullName)))
                    ja = (JObject)JToken.ReadFrom(reader);
                if (mergeByIndex)
                {
                    // With merge by index, arrays merge element by element, so [a,b] merged with
                    // [c] gives [c,b] for plain values.
                    pg.Merge(ja, new JsonMergeSettings
                    {
                        MergeArrayHandling = MergeArrayHandling.Merge
                    });
                }
                else
                {
                    // With union, only items not already present are added, so [a,b] merged with
                    // [b,c] gives [a,b,c].
                    pg.Merge(ja, new JsonMergeSettings
                    {
                        MergeArrayHandling = MergeArrayHandling.Union
                    });
                }
            }
            return pg;
        }
        #endregion
        #region combine gdata
        public static void Combine()
        {
            // The stat-change merge runs first and has its own skip check, so it is unaffected by
            // the gdata early return below.
            CombineStatChange();
            var finalp = Paths.PluginPath + @"\UtilDravinixLib\_data\new_gdata.json";
            var path_add = Paths.PluginPath + @"\UtilDravinixLib\Additions";
            var path_rep = Paths.PluginPath + @"\UtilDravinixLib\Replacements";

            if (!UtilDravinixLib.JsonDebug && File.Exists(finalp))
            {
                return;
            }
            try
            {
                JObject pg;
                using (var reader = new JsonTextReader(File.OpenText(path_g)))
                    pg = (JObject)JToken.ReadFrom(reader);

                // Additions are merged as a union so that new entries are appended, and
                // Replacements are merged by index so that matching positions are overwritten. pg,
                // pg_mid and pg_final are all the same object.
                JObject pg_mid = CombineJson(pg, path_add, false);
                JObject pg_final = CombineJson(pg_mid, path_rep, true);

                JObject _fix_mid = new JObject();
                JObject _fix_final = new JObject();
                if (UtilDravinixLib.CJFixd)
                {
                    // The compatible mode runs a second pass on the already merged object with the
                    // array modes swapped. Because the merge changes that object in place, the
                    // result carries both passes.
                    _fix_mid = CombineJson(pg_final, path_add, true);
                    _fix_final = CombineJson(_fix_mid, path_rep, false);
                }

                string str = JsonConvert.SerializeObject(UtilDravinixLib.CJFixd?_fix_final : pg_final, Newtonsoft.Json.Formatting.Indented);
                // If any earlier step throws, this write is skipped and the exception is only
                // logged.
                File.WriteAllText(finalp, str);

                Debug.Log("文件合并成功！");
            }
            catch (Exception e)
            {
                Debug.LogError(e);
            }
        }
        #endregion
    }
}
