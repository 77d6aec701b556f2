// The host's part: in the current directory as the game folder, the loader creates the plug-in
// and Unity sends it Awake; then the game starts up, and the plug-in is unloaded at the end.
using GameDataEditor;
using Newtonsoft.Json;
using System;

class Program
{
    static void Main()
    {
        var plugin = new UtilDravinixLib.UtilDravinixLib();
        plugin.SendMessage("Awake");

        Console.WriteLine("GDEDataManager.Init: " + GDEDataManager.Init(false));
        Console.WriteLine("Game data: " + GDEDataManager.Data?.ToString(Formatting.None));
        Mod_StatChangeMod.LoadFile();
        if (Mod_StatChangeMod.Main != null)
            foreach (var item in Mod_StatChangeMod.Main.Main)
                Console.WriteLine("StatChange: " + item.UseKey + " = " + item.Value);
        new FieldSystem().SendMessage("Start");
        Console.WriteLine("Player RunSpeed: " + FieldSystem.instance.Playercontrol.RunSpeed);

        plugin.SendMessage("OnDestroy");
    }
}
