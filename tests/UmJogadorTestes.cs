/*
 * Each test starts a lone player and checks the settings file the plugin writes and how its window
 * reacts to keys and clicks.
 */
using System.IO;
using Xunit;

// One player: the plugin starts in the host, writes its settings and shows its window.
public class UmJogadorTestes
{
    [Fact]
    public void JanelaMostraPvpEBolsaOrdenada()
    {
        using Mundo mundo = new Mundo();
        // The bag is given out of order so the window's alphabetical listing can be checked.
        Jogador ana = mundo.Entrar("Ana", "Wood:20,Sword:1:2,Ruby:3,Coins:120");
        string configuracao = File.ReadAllText(mundo.Configuracao("Ana"));
        Assert.Contains("Enabled = true", configuracao);
        Assert.Contains("Key = F8", configuracao);

        ana.Digitar("key F8");
        string janela = ana.Digitar("look", "[Close]");
        Assert.Contains("PvP is off. Without it the hit does not land.", janela);
        Assert.Contains("[Turn PvP on for both]", janela);
        Assert.Contains("Nobody else in this world.", janela);
        Assert.Contains("[Coins x120]\n  [Ruby x3]\n  [Sword lv2]\n  [Wood x20]", janela);

        ana.Digitar("equip Sword");
        Assert.Contains("[Sword lv2 (equipped)]", ana.Digitar("look", "[Close]"));
    }

    [Fact]
    public void QuantidadeFicaEntreUmEAPilha()
    {
        using Mundo mundo = new Mundo();
        Jogador ana = mundo.Entrar("Ana", "Coins:120,Ruby:3");
        ana.Digitar("key F8");
        // Picking an item sets the amount to its whole stack; the trailing space in each expected
        // text keeps Amount: 1 from matching Amount: 119 and the like.
        ana.Digitar("click Coins x120", "Amount: 120 ");
        // +10 cannot pass the stack of 120, All goes back to it, and -10 on a stack of 3 stops at
        // 1.
        ana.Digitar("click +10", "Amount: 120 ");
        ana.Digitar("click -1", "Amount: 119 ");
        ana.Digitar("click All", "Amount: 120 ");
        ana.Digitar("click Ruby x3", "Amount: 3 ");
        ana.Digitar("click -10", "Amount: 1 ");
    }

    [Fact]
    public void TeclasAbremEFechamAJanela()
    {
        using Mundo mundo = new Mundo();
        Jogador ana = mundo.Entrar("Ana", "Coins:5");
        ana.Digitar("key F8");
        ana.Digitar("key Escape");
        ana.Digitar("look", "The window is closed.");
        ana.Digitar("key F8");
        ana.Digitar("click Close", "The window is closed.");
        ana.Digitar("key F8");
        ana.Digitar("key F8");
        ana.Digitar("look", "The window is closed.");
        // While the console is shown F8 no longer opens the window.
        ana.Digitar("key F5", "Console shown.");
        ana.Digitar("key F8");
        ana.Digitar("look", "The window is closed.");
    }

    [Fact]
    public void ConfiguracaoDesligaETrocaATecla()
    {
        using Mundo mundo = new Mundo();
        Directory.CreateDirectory(Path.GetDirectoryName(mundo.Configuracao("Ana")));
        // The file is written before Ana enters, so the plugin reads the switch and the new key at
        // start and keeps them in the file.
        File.WriteAllText(mundo.Configuracao("Ana"), "[General]\nEnabled = false\nKey = F9\n");
        Jogador ana = mundo.Entrar("Ana", "Coins:5");
        ana.Digitar("key F8");
        ana.Digitar("look", "The window is closed.");
        ana.Digitar("key F9");
        string janela = ana.Digitar("look", "[Close]");
        // A disabled plugin still opens its window on the new key, but offers no challenge.
        Assert.Contains("War Rooster is off", janela);
        Assert.DoesNotContain("Challenge to a 1v1", janela);
        Assert.Contains("Key = F9", File.ReadAllText(mundo.Configuracao("Ana")));
    }
}
