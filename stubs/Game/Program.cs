// The stand-in game program, the start. It plays BepInEx's loader (each [BepInPlugin] class of every DLL
// in <game folder>/BepInEx/plugins is added to a GameObject) and the game: a match with a local and a
// remote player, run at 60 frames a second, driven by typed commands, one a line, from standard input.
// Usage: Game [game folder]   (default: the program's own folder)
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx;
using UnityEngine;

namespace StandInGame
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            Paths.SetGameRoot(args.Length > 0 ? args[0] : AppContext.BaseDirectory);
            Scene scene = Scene.Build(Paths.GameRootPath);
            List<BaseUnityPlugin> plugins = LoadPlugins();

            // The game loads its item list, starts as host, reads the saved odds and builds the odds menu;
            // its localization is ready within the first second.
            scene.ItemList.Initialize();
            scene.Network.StartHost();
            scene.Rules.Load();
            for (int frame = 1; frame <= 90; frame++)
            {
                if (frame == 30) LocalizationManager.Load("en");
                Engine.Frame();
            }
            Console.WriteLine("The match is ready. Type a command (quit to leave).");

            new GameConsole(scene, plugins).Run(Console.In);
            foreach (BaseUnityPlugin plugin in plugins) UnityEngine.Object.DestroyImmediate(plugin);
            return 0;
        }

        private static List<BaseUnityPlugin> LoadPlugins()
        {
            var plugins = new List<BaseUnityPlugin>();
            var manager = new GameObject("BepInEx_Manager");
            if (!Directory.Exists(Paths.PluginPath)) return plugins;
            foreach (string dll in Directory.GetFiles(Paths.PluginPath, "*.dll", SearchOption.AllDirectories))
            {
                try
                {
                    foreach (Type type in Assembly.LoadFrom(dll).GetTypes())
                    {
                        var info = type.GetCustomAttribute<BepInPlugin>();
                        if (info == null || !typeof(BaseUnityPlugin).IsAssignableFrom(type)) continue;
                        Console.WriteLine($"[Info   :   BepInEx] Loading [{info.Name} {info.Version}]");
                        plugins.Add((BaseUnityPlugin)manager.AddComponent(type));
                    }
                }
                catch (Exception e)
                {
                    Console.WriteLine($"[Error  :   BepInEx] Couldn't load {Path.GetFileName(dll)}: {e.Message}");
                }
            }
            return plugins;
        }
    }
}
