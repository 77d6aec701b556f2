// Stand-in for the game's own classes that the plug-in patches: each does the plain work the
// plug-in's patches replace, reading the game's files from StreamingAssets.
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;
using UnityEngine;

namespace GameDataEditor
{
    public static class GDEDataManager
    {
        public static GDESpriteResources GDEResourcesData;
        // The game data that the last successful Init loaded.
        public static JObject Data;

        public static bool Init(bool encrypted)
        {
            GDEResourcesData = (GDESpriteResources)Resources.Load("GDESpriteResources");
            return Init(new TextAsset(File.ReadAllText(Path.Combine(Application.streamingAssetsPath, "gdata.json"))), encrypted);
        }

        public static bool Init(TextAsset dataAsset, bool encrypted)
        {
            try
            {
                Data = JObject.Parse(dataAsset.text);
                return true;
            }
            catch (Newtonsoft.Json.JsonException)
            {
                return false;
            }
        }
    }
}

public class GDESpriteResources : Object { }

public static class Mod_StatChangeMod
{
    public static XmlSerializer serializer;
    public static Mod_StatChange_Script_Main Main;

    public static void LoadFile()
    {
        var path = Path.Combine(Application.streamingAssetsPath, "StatChange.xml");
        if (!File.Exists(path))
            return;
        serializer = new XmlSerializer(typeof(Mod_StatChange_Script_Main));
        using (var fs = File.OpenRead(path))
            Main = (Mod_StatChange_Script_Main)serializer.Deserialize(fs);
    }
}

public class Mod_StatChange_Script_Main
{
    public List<Mod_StatChange_Script_Item> Main = new List<Mod_StatChange_Script_Item>();
}

public class Mod_StatChange_Script_Item
{
    public string UseKey;
    public int Value;
}

public class FieldSystem : MonoBehaviour
{
    public static FieldSystem instance;
    public PlayerController Playercontrol = new PlayerController();

    private void Start()
    {
        instance = this;
    }
}

public class PlayerController : MonoBehaviour
{
    public int RunSpeed = 100;
}
