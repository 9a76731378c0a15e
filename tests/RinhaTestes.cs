/*
 * Each test brings two players into a fight with Rinha and then ends it by a kill, a forfeit, an
 * agreed return or both falling, checking who gets which stake; one test also restarts a player
 * mid-fight. Hits are only sent after the attacker closes the window with F8, since an open window
 * holds them.
 */
using Xunit;

// Fights: deaths, forfeit, returning the stakes, a restart mid-fight.
public class RinhaTestes
{
    [Fact]
    public void MorteParaOOponentePagaOVencedor()
    {
        using Mundo mundo = new Mundo();
        Jogador ana = mundo.Entrar("Ana", "Sword:1:2,Coins:5");
        Jogador bruno = mundo.Entrar("Bruno", "Ruby:5,Wood:10");
        ana.Rinha(bruno, "Sword lv2", "Ruby x5");
        ana.Digitar("key F8");
        ana.Digitar("hit Bruno 60");
        ana.Digitar("hit Bruno 60");
        // Each side lists its own stake first in the result message.
        bruno.Esperar("Ana won: Ruby x5 and Sword lv2.");
        ana.Esperar("You won: Sword lv2 and Ruby x5.");
        // The won stakes go at the end of the winner's bag, after what was already there.
        ana.Bolsa("Sword lv2, Coins x5, Ruby x5");
        bruno.Bolsa("Wood x10");
        bruno.Digitar("wait 0.5");
        // Half a second after the fight Bruno's window offers a new challenge.
        Assert.Contains("[*Challenge to a 1v1]", bruno.Digitar("look", "[Close]"));
    }

    [Fact]
    public void QuedaNaoConta()
    {
        using Mundo mundo = new Mundo();
        Jogador ana = mundo.Entrar("Ana", "Coins:20");
        Jogador bruno = mundo.Entrar("Bruno", "Ruby:5");
        ana.Rinha(bruno, "Coins x20", "Ruby x5");
        // Damage from a fall does not end the fight, and the window still shows it.
        bruno.Digitar("fall 100", "You fell, but not to your opponent. The fight goes on.");
        Assert.Contains("Fight against Ana.", bruno.Digitar("look", "[Close]"));
    }

    [Fact]
    public void DesistirEntregaAsApostasQuandoABolsaTemLugar()
    {
        using Mundo mundo = new Mundo();
        // The large coin amount leaves Ana's bag without a free slot, so the winnings wait until
        // she drops a stack.
        Jogador ana = mundo.Entrar("Ana", "Coins:31968");
        Jogador bruno = mundo.Entrar("Bruno", "Ruby:5");
        ana.Rinha(bruno, "Coins x999", "Ruby x5");
        bruno.Digitar("click Forfeit", "Ana won: Ruby x5 and Coins x999.");
        ana.Esperar("Inventory full. Make a free slot and the bet goes in.");
        ana.Digitar("drop Coins");
        ana.Esperar("You won: Coins x999 and Ruby x5.");
        // Without the trailing newline that Bolsa adds, this matches only the start of the bag
        // listing.
        ana.Digitar("bag", "Bag: Coins x999, Ruby x5, Coins x999");
        bruno.Bolsa("");
    }

    [Fact]
    public void DevolverComAcordoDeAmbos()
    {
        using Mundo mundo = new Mundo();
        Jogador ana = mundo.Entrar("Ana", "Coins:20");
        Jogador bruno = mundo.Entrar("Bruno", "Ruby:5");
        ana.Rinha(bruno, "Coins x20", "Ruby x5");
        ana.Digitar("click Ask to return", "Asked to return the bets.");
        bruno.Esperar("Ana wants to return the bets.");
        Assert.Contains("Ana wants to return both bets.", bruno.Digitar("look", "[Close]"));
        bruno.Digitar("click Accept and return", "Bets returned.");
        ana.Esperar("Bets returned.");
        ana.Bolsa("Coins x20");
        bruno.Bolsa("Ruby x5");
    }

    [Fact]
    public void ReinicioNoMeioDaRinhaLeOContrato()
    {
        using Mundo mundo = new Mundo();
        Jogador ana = mundo.Entrar("Ana", "Ruby:3,Coins:5");
        Jogador bruno = mundo.Entrar("Bruno", "Coins:50");
        ana.Rinha(bruno, "Ruby x3", "Coins x50");
        // Ana comes back with a bag that no longer holds her staked Ruby; the fight is read back
        // from her folder, and PvP has to be turned on again before Bruno's hit counts.
        ana.Sair();
        ana = mundo.Entrar("Ana", "Coins:5");
        ana.Digitar("key F8");
        Assert.Contains("Fight against Bruno.\nYou bet: Ruby x3\nThey bet: Coins x50", ana.Digitar("look", "[Close]"));
        ana.Digitar("wait 1");
        ana.Digitar("click Turn PvP on for both", "PvP is on for both.");
        ana.Digitar("key F8");
        bruno.Digitar("key F8");
        bruno.Digitar("hit Ana 100");
        ana.Esperar("Bruno won: Ruby x3 and Coins x50.");
        bruno.Esperar("You won: Coins x50 and Ruby x3.");
        bruno.Bolsa("Coins x50, Ruby x3");
    }

    [Fact]
    public void AmbosCaemCadaUmRecebeASua()
    {
        using Mundo mundo = new Mundo();
        Jogador ana = mundo.Entrar("Ana", "Coins:20");
        Jogador bruno = mundo.Entrar("Bruno", "Ruby:5");
        ana.Rinha(bruno, "Coins x20", "Ruby x5");
        ana.Digitar("key F8");
        bruno.Digitar("key F8");
        // Both windows must be closed so that neither hit is held.
        ana.Digitar("look", "The window is closed.");
        bruno.Digitar("look", "The window is closed.");
        ana.Digitar("hit Bruno 100");
        bruno.Digitar("hit Ana 100");
        ana.Esperar("Both fell. Your bet came back.");
        bruno.Esperar("Both fell. Your bet came back.");
        ana.Bolsa("Coins x20");
        bruno.Bolsa("Ruby x5");
    }
}
