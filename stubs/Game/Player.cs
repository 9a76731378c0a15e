// Stand-in for the game's characters: HitData (a hit), Character (health, taking hits) and Player (one per
// player in the world: name, ids, bag, PvP, input and death). A hit on another host's player is sent there;
// a hit from a player lands only when both have PvP on.
using System.Collections.Generic;
using UnityEngine;

public class HitData
{
    public ZDOID m_attacker;
    public float m_damage;
}

public class Character : MonoBehaviour
{
    public float m_health = 100f;
    public float m_maxHealth = 100f;

    public void Damage(HitData hit)
    {
        Player vitima = (Player)this;
        if (vitima != Player.m_localPlayer)
        {
            ZNet.instance.EnviarGolpe(vitima, hit);
            return;
        }
        if (hit.m_attacker == new ZDOID())
        {
            System.Console.WriteLine("You took " + hit.m_damage + " damage.");
        }
        else
        {
            Player atacante = Player.GetAllPlayers().Find(jogador => jogador.GetZDOID() == hit.m_attacker);
            string nome = atacante == null ? "someone" : atacante.GetPlayerName();
            if (atacante == null || !atacante.IsPVPEnabled() || !vitima.IsPVPEnabled())
            {
                System.Console.WriteLine("The hit from " + nome + " did not land: PvP is off.");
                return;
            }
            System.Console.WriteLine(nome + " hit you for " + hit.m_damage + ".");
        }
        m_health -= hit.m_damage;
        System.Console.WriteLine("Health " + m_health + "/" + m_maxHealth + ".");
    }
}

public class Player : Character
{
    public static Player m_localPlayer;

    private static readonly List<Player> s_players = new List<Player>();

    internal string m_name;
    internal long m_playerID;
    internal ZDOID m_zdoid;
    internal bool m_pvp;
    internal int m_porta;
    private readonly Inventory m_inventory = new Inventory();

    public Player(string name, long playerID, ZDOID zdoid)
    {
        m_name = name;
        m_playerID = playerID;
        m_zdoid = zdoid;
        s_players.Add(this);
    }

    public static List<Player> GetAllPlayers()
    {
        return s_players;
    }

    public string GetPlayerName()
    {
        return m_name;
    }

    public long GetPlayerID()
    {
        return m_playerID;
    }

    public ZDOID GetZDOID()
    {
        return m_zdoid;
    }

    public Inventory GetInventory()
    {
        return m_inventory;
    }

    public bool IsPVPEnabled()
    {
        return m_pvp;
    }

    public void SetPVP(bool enabled)
    {
        m_pvp = enabled;
    }

    // The game's own input is taken only while the console is closed.
    public bool TakeInput()
    {
        return !Console.IsVisible();
    }

    public void EquipItem(ItemDrop.ItemData item)
    {
        item.m_equipped = true;
    }

    public void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects)
    {
        item.m_equipped = false;
    }

    // Seen by the host on the frame after health fell to 0: the player comes back at full health, bag kept.
    public void OnDeath()
    {
        System.Console.WriteLine("You died and came back at full health.");
        m_health = m_maxHealth;
    }
}
