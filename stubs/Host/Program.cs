// Stand-in for the game with BepInEx installed, for one player: it makes the player with its bag and the
// world's singletons, loads the plugin like BepInEx does, runs about 20 frames a second (each behaviour's
// Update, then OnGUI) and takes typed commands from standard input, one a line; end of input quits.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading;
using BepInEx;
using UnityEngine;

public static class Programa
{
    private static readonly List<GameObject> cena = new List<GameObject>();
    private static readonly ConcurrentQueue<string> comandos = new ConcurrentQueue<string>();
    private static volatile bool fimDaEntrada;
    private static string janela = "";
    private static KeyCode tecla;
    private static Player alvo;
    private static float golpe;

    public static int Main(string[] args)
    {
        Dictionary<string, string> opcoes = new Dictionary<string, string>();
        for (int i = 0; i + 1 < args.Length; i += 2) opcoes[args[i].TrimStart('-')] = args[i + 1];
        string nome = opcoes.GetValueOrDefault("name", "Player");
        string pasta = opcoes.GetValueOrDefault("dir", Path.Combine(Directory.GetCurrentDirectory(), nome));
        int porta = int.Parse(opcoes.GetValueOrDefault("port", "2456"));

        Paths.ConfigPath = Path.Combine(pasta, "BepInEx", "config");
        Directory.CreateDirectory(Paths.ConfigPath);
        ObjectDB.instance = new ObjectDB();
        Localization.instance = new Localization();
        MessageHud.instance = new MessageHud();
        Console.instance = (Console)Novo("Console", typeof(Console));
        Novo("Main Camera", typeof(GameCamera));
        ZNet.instance = new ZNet(porta);
        ZRoutedRpc.instance = new ZRoutedRpc();
        Player.m_localPlayer = new Player(nome, IdDoNome(nome), new ZDOID(Random.Shared.NextInt64(1, long.MaxValue), (uint)Random.Shared.Next(1, int.MaxValue)));
        foreach (string parte in opcoes.GetValueOrDefault("bag", "").Split(',', StringSplitOptions.RemoveEmptyEntries))
        {
            string[] campos = parte.Split(':');
            GameObject prefab = ObjectDB.instance.GetItemPrefab(campos[0]);
            if (prefab == null)
            {
                System.Console.WriteLine("Unknown item: " + campos[0] + ".");
                return 1;
            }
            ItemDrop.ItemData item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
            item.m_stack = campos.Length > 1 ? int.Parse(campos[1]) : 1;
            item.m_quality = campos.Length > 2 ? int.Parse(campos[2]) : 1;
            if (!Player.m_localPlayer.GetInventory().AddItem(item)) System.Console.WriteLine("No room in the bag for " + parte + ".");
        }

        cena.AddRange(Carregador.Carregar(Assembly.Load("Plugin")));
        System.Console.WriteLine(nome + " is in the world, on port " + ZNet.instance.porta + ".");
        Thread leitor = new Thread(Ler);
        leitor.IsBackground = true;
        leitor.Start();
        while (true)
        {
            if (comandos.TryDequeue(out string linha))
            {
                if (!Comando(linha.Trim())) return 0;
                continue;
            }
            if (fimDaEntrada && comandos.IsEmpty) return 0;
            Rodar(1);
        }
    }

    private static void Ler()
    {
        string linha;
        while ((linha = System.Console.In.ReadLine()) != null) comandos.Enqueue(linha);
        fimDaEntrada = true;
    }

    private static MonoBehaviour Novo(string nome, Type tipo)
    {
        // Only objects in cena (made here or by the loader) get Update and OnGUI; in Unity every
        // active object in the scene does, including any that a plugin makes with new GameObject.
        GameObject objeto = new GameObject(nome);
        cena.Add(objeto);
        return objeto.AddComponent(tipo);
    }

    // The same name always gets the same player id (FNV-1a), as a character keeps its id across restarts.
    private static long IdDoNome(string nome)
    {
        ulong hash = 14695981039346656037UL;
        foreach (char letra in nome)
        {
            hash = (hash ^ letra) * 1099511628211UL;
        }
        return (long)(hash & long.MaxValue);
    }

    private static bool Comando(string linha)
    {
        string[] partes = linha.Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
        if (partes.Length == 0) return true;
        string resto = partes.Length > 1 ? partes[1].Trim() : "";
        Player eu = Player.m_localPlayer;
        switch (partes[0])
        {
            case "look":
                Mostrar();
                break;
            case "bag":
                Bolsa(eu);
                break;
            case "key":
                if (!Enum.TryParse(resto, true, out tecla))
                {
                    System.Console.WriteLine("Unknown key: " + resto + ".");
                    break;
                }
                Input.Apertar(tecla);
                Rodar(2);
                break;
            case "click":
                GUI.clique = resto;
                Rodar(1);
                if (GUI.clique != null) System.Console.WriteLine("No button: " + resto + ".");
                GUI.clique = null;
                Rodar(1);
                Mostrar();
                break;
            case "equip":
            case "drop":
                ItemDrop.ItemData item = Item(eu, resto);
                if (item == null)
                {
                    System.Console.WriteLine("No " + resto + " in the bag.");
                }
                else if (partes[0] == "equip")
                {
                    System.Console.WriteLine("You equip " + Rotulo(item) + ".");
                    eu.EquipItem(item);
                }
                else
                {
                    System.Console.WriteLine("You drop " + Rotulo(item) + ".");
                    eu.GetInventory().RemoveItem(item, item.m_stack);
                }
                Rodar(1);
                break;
            case "hit":
                int espaco = resto.LastIndexOf(' ');
                alvo = espaco < 0 ? null : Player.GetAllPlayers().Find(jogador => jogador != eu && jogador.GetPlayerName() == resto.Substring(0, espaco));
                if (alvo == null || !float.TryParse(resto.Substring(espaco + 1), out golpe))
                {
                    System.Console.WriteLine("Usage: hit PLAYER AMOUNT, with a player in the world.");
                    alvo = null;
                    break;
                }
                Input.Apertar(KeyCode.Mouse0);
                Rodar(1);
                break;
            case "fall":
                if (!float.TryParse(resto, out float dano))
                {
                    System.Console.WriteLine("Usage: fall AMOUNT.");
                    break;
                }
                eu.Damage(new HitData { m_damage = dano });
                Rodar(1);
                break;
            case "wait":
                if (!float.TryParse(resto, out float segundos))
                {
                    System.Console.WriteLine("Usage: wait SECONDS.");
                    break;
                }
                float ate = Time.time + segundos;
                while (Time.time < ate) Rodar(1);
                break;
            case "quit":
                return false;
            default:
                System.Console.WriteLine("Unknown command: " + partes[0] + ". Commands: look, bag, key, click, equip, drop, hit, fall, wait, quit.");
                break;
        }
        return true;
    }

    private static void Rodar(int quadros)
    {
        for (int i = 0; i < quadros; i++)
        {
            Quadro();
            Thread.Sleep(50);
        }
    }

    private static void Quadro()
    {
        Player eu = Player.m_localPlayer;
        if (eu.m_health <= 0f) eu.OnDeath();
        ZNet.instance.Atualizar();
        if (alvo != null && ZInput.GetMouseButtonDown(0) && eu.TakeInput())
        {
            System.Console.WriteLine("You attack " + alvo.GetPlayerName() + " for " + golpe + ".");
            alvo.Damage(new HitData { m_attacker = eu.GetZDOID(), m_damage = golpe });
        }
        alvo = null;
        // Unity calls OnGUI once for each event of a frame, with a Layout event first; this host
        // builds a single event, KeyDown with the key pressed this frame or else Repaint, and
        // calls OnGUI once with it.
        Event.current = new Event { type = tecla == KeyCode.None ? EventType.Repaint : EventType.KeyDown, keyCode = tecla };
        tecla = KeyCode.None;
        GUI.desenho = "";
        // Only Update and OnGUI run each frame, and the loader runs Awake; Unity also calls Start
        // once before a behaviour's first Update, which never happens here.
        Chamar("Update");
        Chamar("OnGUI");
        janela = GUI.desenho;
        Input.ProximoQuadro();
    }

    private static void Chamar(string metodo)
    {
        foreach (GameObject objeto in cena)
        {
            foreach (MonoBehaviour componente in objeto.componentes)
            {
                MethodInfo funcao = componente.GetType().GetMethod(metodo, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (funcao != null) funcao.Invoke(componente, null);
            }
        }
    }

    private static void Mostrar()
    {
        System.Console.Write(janela.Length > 0 ? janela : "The window is closed." + Environment.NewLine);
    }

    private static void Bolsa(Player eu)
    {
        List<ItemDrop.ItemData> itens = new List<ItemDrop.ItemData>(eu.GetInventory().GetAllItems());
        itens.Sort((a, b) => (a.m_gridPos.y * 8 + a.m_gridPos.x).CompareTo(b.m_gridPos.y * 8 + b.m_gridPos.x));
        System.Console.WriteLine("Health " + eu.m_health + "/" + eu.m_maxHealth + ", PvP " + (eu.IsPVPEnabled() ? "on" : "off") + ", cursor " + (ZCursor.LockState == CursorLockMode.None && ZCursor.Visible ? "free" : "locked") + ".");
        System.Console.WriteLine("Bag: " + string.Join(", ", itens.ConvertAll(Rotulo)));
    }

    private static ItemDrop.ItemData Item(Player eu, string nome)
    {
        return eu.GetInventory().GetAllItems().Find(item => string.Equals(item.m_dropPrefab.name, nome, StringComparison.OrdinalIgnoreCase) || string.Equals(Localization.instance.Localize(item.m_shared.m_name), nome, StringComparison.OrdinalIgnoreCase));
    }

    private static string Rotulo(ItemDrop.ItemData item)
    {
        string rotulo = Localization.instance.Localize(item.m_shared.m_name);
        if (item.m_quality > 1) rotulo += " lv" + item.m_quality;
        if (item.m_stack > 1) rotulo += " x" + item.m_stack;
        if (item.m_equipped) rotulo += " (equipped)";
        return rotulo;
    }
}
