// Stand-in for BepInEx's settings: ConfigFile binds each setting to a plain .cfg file that a user can edit
// ([Section], then "Key = value" lines), ConfigEntry holds the value, KeyboardShortcut a key.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using UnityEngine;

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        private readonly string caminho;
        private readonly Dictionary<string, string> lidos = new Dictionary<string, string>();
        private readonly List<string[]> entradas = new List<string[]>();

        public ConfigFile(string configPath)
        {
            caminho = configPath;
            if (!File.Exists(caminho)) return;
            string secao = "";
            foreach (string bruta in File.ReadAllLines(caminho))
            {
                string linha = bruta.Trim();
                if (linha.StartsWith("[") && linha.EndsWith("]"))
                {
                    secao = linha.Substring(1, linha.Length - 2);
                    continue;
                }
                int igual = linha.IndexOf('=');
                if (linha.StartsWith("#") || igual < 0) continue;
                lidos[secao + "." + linha.Substring(0, igual).Trim()] = linha.Substring(igual + 1).Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            T valor = defaultValue;
            if (lidos.TryGetValue(section + "." + key, out string texto))
            {
                try
                {
                    valor = (T)Ler(texto, typeof(T));
                }
                catch (Exception ex) when (ex is FormatException || ex is ArgumentException || ex is InvalidCastException)
                {
                    valor = defaultValue;
                }
            }
            string escrito = valor is bool ligado ? (ligado ? "true" : "false") : Convert.ToString(valor, CultureInfo.InvariantCulture);
            // Binding the same section and key a second time adds another entry here, so the
            // setting is written twice, while the real ConfigFile.Bind hands back the entry it
            // already has.
            entradas.Add(new[] { section, key, description, escrito });
            Salvar();
            return new ConfigEntry<T>(valor);
        }

        private static object Ler(string texto, Type tipo)
        {
            if (tipo == typeof(KeyboardShortcut)) return new KeyboardShortcut((KeyCode)Enum.Parse(typeof(KeyCode), texto, true));
            return Convert.ChangeType(texto, tipo, CultureInfo.InvariantCulture);
        }

        private void Salvar()
        {
            StringBuilder texto = new StringBuilder();
            List<string> secoes = new List<string>();
            foreach (string[] entrada in entradas)
            {
                if (!secoes.Contains(entrada[0])) secoes.Add(entrada[0]);
            }
            foreach (string secao in secoes)
            {
                texto.AppendLine("[" + secao + "]");
                foreach (string[] entrada in entradas)
                {
                    if (entrada[0] != secao) continue;
                    texto.AppendLine().AppendLine("## " + entrada[2]).AppendLine(entrada[1] + " = " + entrada[3]);
                }
                texto.AppendLine();
            }
            File.WriteAllText(caminho, texto.ToString());
        }
    }

    public class ConfigEntry<T>
    {
        internal ConfigEntry(T value)
        {
            Value = value;
        }

        /// <summary>
        /// Value has no setter in this stub, so code can't change a setting, while the real
        /// ConfigEntry's Value can be set and raises SettingChanged.
        /// </summary>
        public T Value { get; }
    }

    public struct KeyboardShortcut
    {
        public KeyboardShortcut(KeyCode mainKey)
        {
            MainKey = mainKey;
        }

        public KeyCode MainKey { get; }

        public bool IsDown()
        {
            return Input.GetKeyDown(MainKey);
        }

        public override string ToString()
        {
            return MainKey.ToString();
        }
    }
}
