// Stand-in for BepInEx, the plugin loader the game runs under: the plugin attribute, BaseUnityPlugin with its
// settings file and log, Paths, and the loader that puts each plugin on a game object and wakes it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        /// <summary>
        /// The Version argument is dropped here, while the real BepInPlugin parses it and keeps it
        /// in a Version property.
        /// </summary>
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
        }

        public string GUID { get; }
        public string Name { get; }
    }

    public static class Paths
    {
        // <game folder>/BepInEx/config, set by the host before the plugins load.
        public static string ConfigPath { get; set; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin info = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"));
            Logger = new ManualLogSource(info.Name);
        }

        public ConfigFile Config { get; }

        protected ManualLogSource Logger { get; }
    }

    public static class Carregador
    {
        public static List<GameObject> Carregar(Assembly assembly)
        {
            List<GameObject> objetos = new List<GameObject>();
            foreach (Type tipo in assembly.GetTypes())
            {
                BepInPlugin info = (BepInPlugin)Attribute.GetCustomAttribute(tipo, typeof(BepInPlugin));
                if (info == null) continue;
                GameObject objeto = new GameObject(info.Name);
                MonoBehaviour plugin = objeto.AddComponent(tipo);
                MethodInfo awake = tipo.GetMethod("Awake", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                // This stub's AddComponent doesn't run Awake the way Unity's does, so the loader
                // finds Awake and invokes it itself.
                if (awake != null) awake.Invoke(plugin, null);
                objetos.Add(objeto);
            }
            return objetos;
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        private readonly string fonte;

        public ManualLogSource(string sourceName)
        {
            fonte = sourceName;
        }

        public void LogInfo(object data)
        {
            System.Console.WriteLine("[Info   :" + fonte + "] " + data);
        }

        public void LogWarning(object data)
        {
            System.Console.WriteLine("[Warning:" + fonte + "] " + data);
        }
    }
}
