// Test helpers: a world is a temp folder and a port range of its own; each player in it is a host process
// started as a user starts it, with typed commands on standard input and its output read back.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using Xunit.Sdk;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

internal sealed class Mundo : IDisposable
{
    private static int ultimaPorta = 41000 + Environment.ProcessId % 100 * 100;

    private readonly List<Jogador> jogadores = new List<Jogador>();
    public readonly string pasta = Directory.CreateTempSubdirectory("rinha").FullName;
    public readonly int porta = Interlocked.Add(ref ultimaPorta, 10);

    public Jogador Entrar(string nome, string bolsa)
    {
        Jogador jogador = new Jogador(Path.Combine(pasta, nome), nome, bolsa, porta);
        jogadores.Add(jogador);
        jogador.Esperar(nome + " is in the world");
        return jogador;
    }

    public string Configuracao(string nome)
    {
        return Path.Combine(pasta, nome, "BepInEx", "config", "renrivo.WarRooster.cfg");
    }

    public void Dispose()
    {
        foreach (Jogador jogador in jogadores) jogador.Dispose();
        Directory.Delete(pasta, true);
    }
}

internal sealed class Jogador : IDisposable
{
    public readonly string nome;
    private readonly Process processo;
    private readonly StringBuilder saida = new StringBuilder();
    private int lido;

    public Jogador(string pasta, string nome, string bolsa, int porta)
    {
        this.nome = nome;
        ProcessStartInfo inicio = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (string argumento in new[] { Host(), "--name", nome, "--bag", bolsa, "--dir", pasta, "--port", porta.ToString() }) inicio.ArgumentList.Add(argumento);
        processo = Process.Start(inicio);
        processo.OutputDataReceived += Guardar;
        processo.ErrorDataReceived += Guardar;
        processo.BeginOutputReadLine();
        processo.BeginErrorReadLine();
    }

    private static string Host()
    {
        string pasta = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(pasta, "stubs", "Host", "Host.csproj"))) pasta = Path.GetDirectoryName(pasta.TrimEnd(Path.DirectorySeparatorChar));
#if DEBUG
        return Path.Combine(pasta, "stubs", "Host", "bin", "Debug", "net10.0", "Host.dll");
#else
        return Path.Combine(pasta, "stubs", "Host", "bin", "Release", "net10.0", "Host.dll");
#endif
    }

    private void Guardar(object remetente, DataReceivedEventArgs linha)
    {
        if (linha.Data == null) return;
        lock (saida)
        {
            saida.Append(linha.Data).Append('\n');
            Monitor.PulseAll(saida);
        }
    }

    public void Digitar(string comando)
    {
        processo.StandardInput.WriteLine(comando);
    }

    // Types a command and waits for the text; returns what was printed since the last wait, up to that text.
    public string Digitar(string comando, string esperado)
    {
        Digitar(comando);
        return Esperar(esperado);
    }

    public string Esperar(string texto, int segundos = 20)
    {
        DateTime limite = DateTime.UtcNow.AddSeconds(segundos);
        lock (saida)
        {
            while (true)
            {
                int achado = saida.ToString().IndexOf(texto, lido, StringComparison.Ordinal);
                if (achado >= 0)
                {
                    string trecho = saida.ToString(lido, achado + texto.Length - lido);
                    lido = achado + texto.Length;
                    return trecho;
                }
                TimeSpan resta = limite - DateTime.UtcNow;
                if (resta <= TimeSpan.Zero) throw new XunitException("Did not print \"" + texto + "\". Output:\n" + saida);
                Monitor.Wait(saida, resta);
            }
        }
    }

    // Lets the players see each other, opens the window, picks the player and the stake, and challenges.
    public void Desafiar(string alvo, params string[] aposta)
    {
        Digitar("wait 1.5");
        Digitar("key F8");
        Digitar("click " + alvo);
        foreach (string clique in aposta) Digitar("click " + clique);
        Digitar("click Challenge to a 1v1", "Challenge sent to " + alvo + ".");
    }

    // This player challenges the other, who accepts with his stake: both are in the fight.
    public void Rinha(Jogador outro, string aposta, string apostaOutro)
    {
        Desafiar(outro.nome, aposta);
        outro.Esperar(nome + " challenged you to a 1v1.");
        outro.Digitar("click " + apostaOutro);
        outro.Digitar("click Accept and bet", "Fight on against " + nome + ".");
        Esperar("Fight on against " + outro.nome + ".");
    }

    public void Bolsa(string esperado)
    {
        Digitar("bag", "Bag: " + esperado + "\n");
    }

    public void Sair()
    {
        Digitar("quit");
        processo.WaitForExit();
    }

    public void Dispose()
    {
        if (!processo.HasExited) processo.Kill(true);
        processo.WaitForExit();
    }
}
