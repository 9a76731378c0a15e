/*
 * Each test starts a fresh world, drives the players through the F8 window with typed clicks and
 * checks both sides: a stake leaves the bag when a challenge goes out and comes back on decline,
 * cancel, expiry or an automatic refusal. Each wait reads on from where that player's last wait
 * stopped, so every Assert.Contains sees only the text printed since then.
 */
using System.IO;
using Xunit;

// Two players on one machine: challenge, answer, cancel, PvP for both.
public class DesafioTestes
{
    [Fact]
    public void DesafioTiraAApostaEAbreAJanelaDoOutro()
    {
        using Mundo mundo = new Mundo();
        Jogador ana = mundo.Entrar("Ana", "Coins:20,Sword:1:2");
        Jogador bruno = mundo.Entrar("Bruno", "Ruby:5");
        ana.Digitar("equip Coins");
        // Clicking the equipped Coins stack and then -10 lowers the bet from 20 to 10, which the
        // bag check below confirms.
        ana.Desafiar("Bruno", "Coins x20 (equipped)", "-10");
        Assert.Contains("Waiting for Bruno to accept.", ana.Digitar("look", "[Close]"));
        ana.Bolsa("Coins x10, Sword lv2");
        bruno.Esperar("Ana challenged you to a 1v1.");
        Assert.Contains("They bet: Coins x10", bruno.Digitar("look", "[Close]"));
    }

    [Fact]
    public void RecusaDevolveAAposta()
    {
        using Mundo mundo = new Mundo();
        Jogador ana = mundo.Entrar("Ana", "Coins:20");
        Jogador bruno = mundo.Entrar("Bruno", "Ruby:5");
        ana.Desafiar("Bruno", "Coins x20");
        bruno.Esperar("Ana challenged you to a 1v1.");
        bruno.Digitar("click Decline", "You declined the challenge from Ana.");
        ana.Esperar("Bruno declined. Your bet came back.");
        ana.Bolsa("Coins x20");
    }

    [Fact]
    public void CancelarDevolveAApostaETiraODesafioDoOutro()
    {
        using Mundo mundo = new Mundo();
        Jogador ana = mundo.Entrar("Ana", "Coins:20");
        Jogador bruno = mundo.Entrar("Bruno", "Ruby:5");
        ana.Desafiar("Bruno", "Coins x20");
        bruno.Esperar("Ana challenged you to a 1v1.");
        ana.Digitar("click Cancel", "Challenge cancelled. Your bet came back.");
        bruno.Esperar("The challenge expired.");
        // After the cancel Bruno's window shows the challenge button again in place of Ana's
        // pending challenge.
        Assert.Contains("[*Challenge to a 1v1]", bruno.Digitar("look", "[Close]"));
        ana.Bolsa("Coins x20");
    }

    [Fact]
    public void DesafioSemRespostaExpiraEm90Segundos()
    {
        using Mundo mundo = new Mundo();
        Jogador ana = mundo.Entrar("Ana", "Coins:20");
        Jogador bruno = mundo.Entrar("Bruno", "Ruby:5");
        ana.Desafiar("Bruno", "Coins x20");
        bruno.Esperar("Ana challenged you to a 1v1.");
        // wait 95 moves past the 90-second limit; the longer 100-second timeout is needed because
        // Esperar gives up after 20 seconds by default.
        ana.Digitar("wait 95");
        ana.Esperar("Nobody accepted. Your bet came back.", 100);
        bruno.Esperar("The challenge expired.");
        ana.Bolsa("Coins x20");
    }

    [Fact]
    public void AceitarComecaARinhaComPvp()
    {
        using Mundo mundo = new Mundo();
        Jogador ana = mundo.Entrar("Ana", "Coins:20");
        Jogador bruno = mundo.Entrar("Bruno", "Ruby:5,Wood:10");
        ana.Rinha(bruno, "Coins x20", "Ruby x5");
        Assert.Contains("Fight against Ana.\nYou bet: Ruby x5\nThey bet: Coins x20", bruno.Digitar("look", "[Close]"));
        Assert.Contains("Fight against Bruno.\nYou bet: Coins x20\nThey bet: Ruby x5", ana.Digitar("look", "[Close]"));
        bruno.Digitar("bag", "PvP on");
        bruno.Bolsa("Wood x10");
        ana.Digitar("bag", "PvP on");
    }

    [Fact]
    public void PvpParaAmbosEJanelaAbertaSeguraOGolpe()
    {
        using Mundo mundo = new Mundo();
        Jogador ana = mundo.Entrar("Ana", "Coins:20");
        Jogador bruno = mundo.Entrar("Bruno", "Ruby:5");
        ana.Digitar("wait 1.5");
        // After the 1.5-second wait Ana can see Bruno, so the attack is sent, but with PvP off it
        // does not land.
        ana.Digitar("hit Bruno 10", "You attack Bruno for 10.");
        bruno.Esperar("The hit from Ana did not land: PvP is off.");

        ana.Digitar("key F8");
        ana.Digitar("click Bruno");
        ana.Digitar("click Turn PvP on for both", "PvP is on for both.");
        // Bruno needs a moment for the switch to reach his side before his bag shows PvP on.
        bruno.Digitar("wait 0.5");
        bruno.Digitar("bag", "PvP on");
        ana.Digitar("hit Bruno 10");
        // The hit was typed without waiting, so the text read up to the bag line holds any reply
        // to it; no attack message there means the open window held the hit.
        Assert.DoesNotContain("You attack", ana.Digitar("bag", "PvP on, cursor free."));

        // Closing the window with F8 lets the next hit land.
        ana.Digitar("key F8");
        ana.Digitar("hit Bruno 10", "You attack Bruno for 10.");
        bruno.Esperar("Ana hit you for 10.");
    }

    [Fact]
    public void PluginDesligadoRecusaSozinho()
    {
        using Mundo mundo = new Mundo();
        // The settings file is written before Bruno enters, so his plugin starts disabled and
        // declines every challenge by itself.
        Directory.CreateDirectory(Path.GetDirectoryName(mundo.Configuracao("Bruno")));
        File.WriteAllText(mundo.Configuracao("Bruno"), "[General]\nEnabled = false\n");
        Jogador ana = mundo.Entrar("Ana", "Coins:20");
        mundo.Entrar("Bruno", "Ruby:5");
        ana.Desafiar("Bruno", "Coins x20");
        ana.Esperar("Bruno declined. Your bet came back.");
        ana.Bolsa("Coins x20");
    }

    [Fact]
    public void QuemJaEstaEmOutroDesafioRecusaSozinho()
    {
        using Mundo mundo = new Mundo();
        Jogador ana = mundo.Entrar("Ana", "Coins:20");
        Jogador bruno = mundo.Entrar("Bruno", "Ruby:5");
        Jogador carla = mundo.Entrar("Carla", "Wood:10");
        ana.Desafiar("Bruno", "Coins x20");
        bruno.Esperar("Ana challenged you to a 1v1.");
        // Bruno still has Ana's challenge open, so Carla's is declined at once and her stake
        // returns, while his window keeps Ana's bet.
        carla.Desafiar("Bruno", "Wood x10");
        carla.Esperar("Bruno declined. Your bet came back.");
        carla.Bolsa("Wood x10");
        Assert.Contains("They bet: Coins x20", bruno.Digitar("look", "[Close]"));
    }

    [Fact]
    public void DesafioSemJogadorSemApostaOuComJogadorQueSaiuNaoTiraNada()
    {
        using Mundo mundo = new Mundo();
        Jogador ana = mundo.Entrar("Ana", "Coins:20");
        Jogador bruno = mundo.Entrar("Bruno", "Ruby:5");
        ana.Digitar("wait 1.5");
        ana.Digitar("key F8");
        // With nobody picked the button only asks for a target, and with a target but no stake
        // only for a bet; nothing leaves the bag either time.
        ana.Digitar("click Challenge to a 1v1", "Pick who you will challenge.");
        ana.Digitar("click Bruno");
        ana.Digitar("click Challenge to a 1v1", "Pick what you will bet.");
        bruno.Sair();
        // Bruno has quit before the stake is chosen, so the final click finds him gone and Ana
        // keeps her coins.
        ana.Digitar("wait 3.5");
        ana.Digitar("click Coins x20");
        ana.Digitar("click Challenge to a 1v1", "That player is no longer in the world.");
        ana.Bolsa("Coins x20");
    }
}
