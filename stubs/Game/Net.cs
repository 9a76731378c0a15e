// Stand-in for the game's network, between hosts on one machine: ZDOID (an object's id in the world),
// ZPackage (a byte package), ZNet (who is in the world) and ZRoutedRpc (calls routed to other hosts).
// A host binds the first free UDP port of eight on loopback and sends to the other seven: every half second
// who it is, and the routed calls and hits as they are made.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using UnityEngine;

public struct ZDOID
{
    public ZDOID(long userID, uint id)
    {
        UserID = userID;
        ID = id;
    }

    public long UserID { get; }
    public uint ID { get; }

    public static bool operator ==(ZDOID a, ZDOID b)
    {
        return a.UserID == b.UserID && a.ID == b.ID;
    }

    public static bool operator !=(ZDOID a, ZDOID b)
    {
        return !(a == b);
    }

    public override bool Equals(object obj)
    {
        return obj is ZDOID outro && this == outro;
    }

    public override int GetHashCode()
    {
        return UserID.GetHashCode() ^ ID.GetHashCode();
    }
}

public class ZPackage
{
    private readonly MemoryStream dados = new MemoryStream();
    private readonly BinaryWriter escritor;
    private readonly BinaryReader leitor;

    public ZPackage()
    {
        escritor = new BinaryWriter(dados);
        leitor = new BinaryReader(dados);
    }

    public ZPackage(byte[] data) : this()
    {
        dados.Write(data, 0, data.Length);
        dados.Position = 0;
    }

    public void Write(int data) { escritor.Write(data); }
    public void Write(uint data) { escritor.Write(data); }
    public void Write(long data) { escritor.Write(data); }
    public void Write(bool data) { escritor.Write(data); }
    public void Write(string data) { escritor.Write(data); }
    public void Write(float data) { escritor.Write(data); }

    public int ReadInt() { return leitor.ReadInt32(); }
    public uint ReadUInt() { return leitor.ReadUInt32(); }
    public long ReadLong() { return leitor.ReadInt64(); }
    public bool ReadBool() { return leitor.ReadBoolean(); }
    public string ReadString() { return leitor.ReadString(); }
    public float ReadSingle() { return leitor.ReadSingle(); }

    public byte[] GetArray()
    {
        return dados.ToArray();
    }
}

public class ZNet
{
    public static ZNet instance;

    public struct PlayerInfo
    {
        public string m_name;
        public ZDOID m_characterID;
    }

    private const byte Presenca = 1;
    private const byte Chamada = 2;
    private const byte Golpe = 3;

    private readonly Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
    private readonly int primeira;
    private readonly Dictionary<int, Player> outros = new Dictionary<int, Player>();
    private readonly Dictionary<int, float> vistos = new Dictionary<int, float>();
    private readonly byte[] buffer = new byte[65536];
    private float proximaPresenca;

    public ZNet(int firstPort)
    {
        primeira = firstPort;
        for (int tentativa = firstPort; tentativa < firstPort + 8; tentativa++)
        {
            try
            {
                socket.Bind(new IPEndPoint(IPAddress.Loopback, tentativa));
                porta = tentativa;
                return;
            }
            catch (SocketException)
            {
            }
        }
        throw new InvalidOperationException("No free port from " + firstPort + " to " + (firstPort + 7) + ".");
    }

    public readonly int porta;

    public List<PlayerInfo> GetPlayerList()
    {
        List<PlayerInfo> lista = new List<PlayerInfo>();
        foreach (Player jogador in Player.GetAllPlayers())
        {
            lista.Add(new PlayerInfo { m_name = jogador.GetPlayerName(), m_characterID = jogador.GetZDOID() });
        }
        return lista;
    }

    // Called by the host every frame: says who this player is, takes what arrived, forgets the silent.
    public void Atualizar()
    {
        Player eu = Player.m_localPlayer;
        if (Time.time >= proximaPresenca)
        {
            proximaPresenca = Time.time + 0.5f;
            Enviar(Presenca, Todos(), escritor =>
            {
                escritor.Write(eu.GetPlayerName());
                escritor.Write(eu.GetPlayerID());
                Escrever(escritor, eu.GetZDOID());
                escritor.Write(eu.IsPVPEnabled());
            });
        }
        while (socket.Available > 0)
        {
            EndPoint de = new IPEndPoint(IPAddress.Loopback, 0);
            int tamanho;
            try
            {
                tamanho = socket.ReceiveFrom(buffer, ref de);
            }
            catch (SocketException)
            {
                continue;
            }
            Receber(((IPEndPoint)de).Port, new BinaryReader(new MemoryStream(buffer, 0, tamanho)));
        }
        foreach (int outra in new List<int>(vistos.Keys))
        {
            if (Time.time - vistos[outra] <= 3f) continue;
            Player.GetAllPlayers().Remove(outros[outra]);
            outros.Remove(outra);
            vistos.Remove(outra);
        }
    }

    private void Receber(int de, BinaryReader leitor)
    {
        byte tipo = leitor.ReadByte();
        if (tipo == Presenca)
        {
            string nome = leitor.ReadString();
            long id = leitor.ReadInt64();
            ZDOID zdoid = Ler(leitor);
            if (!outros.TryGetValue(de, out Player jogador))
            {
                jogador = new Player(nome, id, zdoid);
                jogador.m_porta = de;
                outros[de] = jogador;
            }
            jogador.m_name = nome;
            jogador.m_playerID = id;
            jogador.m_zdoid = zdoid;
            jogador.m_pvp = leitor.ReadBoolean();
            vistos[de] = Time.time;
        }
        else if (tipo == Chamada)
        {
            string metodo = leitor.ReadString();
            byte[] dados = leitor.ReadBytes(leitor.ReadInt32());
            // The sender is the peer heard on that port (its character's UserID), not what the call says.
            long remetente = outros.TryGetValue(de, out Player quem) ? quem.GetZDOID().UserID : 0L;
            ZRoutedRpc.instance.Receber(remetente, metodo, new ZPackage(dados));
        }
        else if (tipo == Golpe)
        {
            HitData hit = new HitData { m_attacker = Ler(leitor), m_damage = leitor.ReadSingle() };
            bool pvp = leitor.ReadBoolean();
            if (outros.TryGetValue(de, out Player atacante)) atacante.m_pvp = pvp;
            Player.m_localPlayer.Damage(hit);
        }
    }

    internal void EnviarChamada(string metodo, ZPackage pkg)
    {
        byte[] dados = pkg.GetArray();
        Enviar(Chamada, Todos(), escritor =>
        {
            escritor.Write(metodo);
            escritor.Write(dados.Length);
            escritor.Write(dados);
        });
    }

    internal void EnviarGolpe(Player alvo, HitData hit)
    {
        Enviar(Golpe, new List<int> { alvo.m_porta }, escritor =>
        {
            Escrever(escritor, hit.m_attacker);
            escritor.Write(hit.m_damage);
            escritor.Write(Player.m_localPlayer.IsPVPEnabled());
        });
    }

    private List<int> Todos()
    {
        List<int> portas = new List<int>();
        for (int outra = primeira; outra < primeira + 8; outra++)
        {
            if (outra != porta) portas.Add(outra);
        }
        return portas;
    }

    private void Enviar(byte tipo, List<int> portas, Action<BinaryWriter> corpo)
    {
        MemoryStream dados = new MemoryStream();
        BinaryWriter escritor = new BinaryWriter(dados);
        escritor.Write(tipo);
        corpo(escritor);
        byte[] pacote = dados.ToArray();
        foreach (int outra in portas)
        {
            try
            {
                socket.SendTo(pacote, new IPEndPoint(IPAddress.Loopback, outra));
            }
            catch (SocketException)
            {
            }
        }
    }

    private static void Escrever(BinaryWriter escritor, ZDOID zdoid)
    {
        escritor.Write(zdoid.UserID);
        escritor.Write(zdoid.ID);
    }

    private static ZDOID Ler(BinaryReader leitor)
    {
        return new ZDOID(leitor.ReadInt64(), leitor.ReadUInt32());
    }
}

public class ZRoutedRpc
{
    public static ZRoutedRpc instance;

    private readonly Dictionary<string, Action<long, ZPackage>> metodos = new Dictionary<string, Action<long, ZPackage>>();

    /// <summary>
    /// f is stored as a handler that takes a ZPackage, so any T other than ZPackage fails this cast
    /// with InvalidCastException, while the real ZRoutedRpc reads a T out of the incoming package
    /// for the handler.
    /// </summary>
    public void Register<T>(string name, Action<long, T> f)
    {
        metodos[name] = (Action<long, ZPackage>)(object)f;
    }

    // Only calls to everybody (target 0) are made: they go to every other host.
    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        ZNet.instance.EnviarChamada(methodName, (ZPackage)parameters[0]);
    }

    internal void Receber(long remetente, string metodo, ZPackage pkg)
    {
        if (metodos.TryGetValue(metodo, out Action<long, ZPackage> f)) f(remetente, pkg);
    }
}
