/*
 * Runs a staked one-on-one duel between two players: a window opened by a hotkey lets each side
 * pick an opponent and an inventory item, and that stake is taken out of the bag and recorded in a
 * contract that is rewritten to a file after every change. The contract moves through numbered
 * states: 1 waiting for acceptance, 2 invited, 3 fighting, 4 lost and repeating the loss, 5 won
 * and collecting both stakes, 6 returning the local stake. The two clients talk only through one
 * routed RPC that carries a versioned package with a verb, and each handler checks the contract
 * id, state and sender before acting. Harmony postfixes on damage and death feed the loss rule,
 * and further patches block game input while the window is open. A short list of settled ids lets
 * late messages be answered with an acknowledgement instead of being paid twice.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace WarRooster;

// Two players each stake an item from their bag and fight. The stake leaves the
// bag as soon as it is put up and is kept in a contract file on the owner's disk.
// Whoever dies to the other fighter, or forfeits, loses, and the winner receives
// both stakes. Deaths from anything other than a recent hit by the opponent do not
// count. Both fighters need the mod.
[BepInPlugin(PluginGuid, PluginName, PluginVersion)]
public class Plugin : BaseUnityPlugin
{
    private const string PluginGuid = "renrivo.WarRooster";
    private const string PluginName = "War Rooster";
    private const string PluginVersion = "1.0.0";

    /// <summary>
    /// Set in Awake so the static Harmony patches and the static RPC callback can reach the running
    /// plugin; every static entry point checks it for null first.
    /// </summary>
    public static Plugin Inst;

    /// <summary>
    /// When false, the challenge panel shows a notice and incoming challenges are answered with a
    /// decline. A contract that is already running is not stopped.
    /// </summary>
    private ConfigEntry<bool> Ligado;
    private ConfigEntry<KeyboardShortcut> Tecla;

    /// <summary>
    /// The single active contract, or null when the player is free. Chamar refuses to start while
    /// it is set, and ReceberDesafio declines challenges that carry any other id.
    /// </summary>
    private Contrato contrato;

    /// <summary>
    /// The ZRoutedRpc instance the handler was registered on. A different instance means the
    /// handler has to be registered again.
    /// </summary>
    private ZRoutedRpc rpcDono;

    /// <summary>
    /// Drives both OnGUI and every input-blocking patch, so while it is true the game ignores mouse
    /// and movement input.
    /// </summary>
    private bool aberto;
    private Rect janela;
    private Vector2 scrollJogadores;
    private Vector2 scrollItens;

    /// <summary>
    /// The chosen opponent is identified by name together with the character ZDOID, and all three
    /// values must match a live player.
    /// </summary>
    private string selJogador;
    private long selUser;
    private uint selZid;

    /// <summary>
    /// The chosen item is stored as key values rather than as a reference because the item list is
    /// rebuilt every frame; MesmoItem finds it again by name, quality, variant and grid slot.
    /// </summary>
    private string selNome;
    private int selQual;
    private int selVar;
    private int selX;
    private int selY;
    private int selQtd;

    // Who last hit the local player during a fight, and when. A death right after it is taken to be theirs.
    private long ultimoId;
    private string ultimoNome = "";
    private float ultimoQuando;

    // Ids of contracts already settled, newest first.
    private List<string> resolvidos = new List<string>();

    /// <summary>
    /// Earliest Time.time at which Update retries the current contract step; this throttles resends
    /// and payout attempts.
    /// </summary>
    private float proximoPasso;
    /// <summary>
    /// Keeps the full-inventory message to once per pending payout or return; it is reset when the
    /// contract clears.
    /// </summary>
    private bool avisouCheio;

    private void Awake()
    {
        Inst = this;
        Ligado = Config.Bind("General", "Enabled", true, "Turns on War Rooster in this game. Both fighters need this mod.");
        Tecla = Config.Bind("General", "Key", new KeyboardShortcut(KeyCode.F8), "Opens the window to challenge someone to a 1v1.");
        // Loads before anything else, so a contract left from an earlier session resumes, for
        // example a payout that was still waiting for bag space.
        Carregar();
        var harmony = new Harmony(PluginGuid);
        harmony.PatchAll(Assembly.GetExecutingAssembly());
        // The handlers below are private static methods looked up by string, so they must keep
        // these exact names and stay static and non-public.
        BindingFlags flags = BindingFlags.Static | BindingFlags.NonPublic;
        harmony.Patch(AccessTools.Method(typeof(GameCamera), "UpdateMouseCapture"), postfix: new HarmonyMethod(typeof(Plugin).GetMethod("SoltaCursor", flags)));
        harmony.Patch(AccessTools.Method(typeof(Player), "TakeInput"), postfix: new HarmonyMethod(typeof(Plugin).GetMethod("SemJogo", flags)));
        // These prefixes return false while the window is open, which skips the original ZInput
        // method and hands back the forced result instead.
        harmony.Patch(AccessTools.Method(typeof(ZInput), "GetMouseDelta"), prefix: new HarmonyMethod(typeof(Plugin).GetMethod("BloqueiaDelta", flags)));
        harmony.Patch(AccessTools.Method(typeof(ZInput), "GetMouseScrollWheel"), prefix: new HarmonyMethod(typeof(Plugin).GetMethod("BloqueiaRoda", flags)));
        harmony.Patch(AccessTools.Method(typeof(ZInput), "GetMouseButton"), prefix: new HarmonyMethod(typeof(Plugin).GetMethod("BloqueiaBool", flags)));
        harmony.Patch(AccessTools.Method(typeof(ZInput), "GetMouseButtonDown"), prefix: new HarmonyMethod(typeof(Plugin).GetMethod("BloqueiaBool", flags)));
        harmony.Patch(AccessTools.Method(typeof(ZInput), "GetMouseButtonUp"), prefix: new HarmonyMethod(typeof(Plugin).GetMethod("BloqueiaBool", flags)));
        Logger.LogInfo(PluginName + " " + PluginVersion);
    }

    private static bool JanelaAberta()
    {
        return Inst != null && Inst.aberto;
    }

    /// <summary>
    /// A postfix, so it runs after the camera has decided how to lock the cursor and overrides that
    /// decision, leaving the cursor free for clicking the window.
    /// </summary>
    private static void SoltaCursor()
    {
        if (!JanelaAberta()) return;
        ZCursor.LockState = CursorLockMode.None;
        ZCursor.Show();
    }

    /// <summary>
    /// Forcing TakeInput to false makes the local player ignore movement and action keys while the
    /// window is open.
    /// </summary>
    private static void SemJogo(ref bool __result)
    {
        if (JanelaAberta()) __result = false;
    }

    /// <summary>
    /// Shared by GetMouseButton, GetMouseButtonDown and GetMouseButtonUp because all three return
    /// bool. Returning true lets the original run unchanged.
    /// </summary>
    private static bool BloqueiaBool(ref bool __result)
    {
        if (!JanelaAberta()) return true;
        __result = false;
        return false;
    }

    private static bool BloqueiaRoda(ref float __result)
    {
        if (!JanelaAberta()) return true;
        __result = 0f;
        return false;
    }

    private static bool BloqueiaDelta(ref Vector2 __result)
    {
        if (!JanelaAberta()) return true;
        __result = Vector2.zero;
        return false;
    }

    /// <summary>
    /// Registers the RPC every frame before checking for a player, so the handler is in place as
    /// soon as a routed RPC instance exists. The key toggle is skipped while the console is open.
    /// The rest is a retry scheduler throttled by proximoPasso.
    /// </summary>
    private void Update()
    {
        RegistrarRpc();
        if (Player.m_localPlayer == null) return;
        if (Tecla.Value.IsDown() && !ConsoleAberto()) aberto = !aberto;
        if (contrato == null) return;
        if (Time.time < proximoPasso) return;

        // The challenger's timeout is 90 seconds of wall-clock Unix time since criado, so it still
        // holds after a restart. Only the challenger times out; the invited side waits for the
        // expirou message this sends.
        if (contrato.estado == 1 && contrato.souDesafiante && Agora() - contrato.criado > 90L)
        {
            proximoPasso = Time.time + 1f;
            CancelarEspera("Nobody accepted. Your bet came back.");
        }
        else if (contrato.estado == 4)
        {
            // The loser resends the loss verb every 5 seconds until ReceberAck clears the
            // contract, which covers a lost packet or a winner who is briefly away.
            proximoPasso = Time.time + 5f;
            Enviar(contrato.repetir, contrato.id, contrato.oponenteId, contrato.oponenteNome, null);
        }
        else
        {
            // Payout and return are retried every second because Entregar fails while the bag has
            // no room.
            if (contrato.estado == 5 || contrato.estado == 6)
            {
                proximoPasso = Time.time + 1f;
                if (contrato.estado == 5) TentarPagar();
                else TentarDevolver();
            }
            // TentarPagar or TentarDevolver may have cleared the contract just above, hence the
            // null check. After 40 seconds an unanswered return request lapses, so the Ask button
            // shows again.
            if (contrato != null && contrato.pediuDevolucao && Agora() - contrato.pedidoQuando > 40L)
                contrato.pediuDevolucao = false;
        }
    }

    private void OnGUI()
    {
        if (!aberto) return;
        // On the first frame the rect still has zero width, so the window is centred once at
        // 560x640. After that, the position returned by GUI.Window (including drags) is kept.
        if (janela.width < 10f)
            janela = new Rect((Screen.width - 560f) / 2f, (Screen.height - 640f) / 2f, 560f, 640f);
        Color corAntiga = GUI.backgroundColor;
        GUI.backgroundColor = new Color(0.42f, 0.1f, 0.1f);
        janela = GUI.Window(4545, janela, Desenhar, "War Rooster");
        GUI.backgroundColor = corAntiga;
    }

    /// <summary>
    /// Window function: Escape is caught here from the IMGUI event because game input is blocked.
    /// The panel is chosen by contract state, and no contract or an unknown state falls through to
    /// the challenge panel. GUI.DragWindow comes last so the buttons receive clicks first.
    /// </summary>
    private void Desenhar(int id)
    {
        Player jogador = Player.m_localPlayer;
        if (Event.current.type == EventType.KeyDown && Event.current.keyCode == KeyCode.Escape)
        {
            aberto = false;
            Event.current.Use();
            GUI.DragWindow();
            return;
        }

        if (jogador == null)
        {
            GUILayout.Label("Enter the world to challenge someone.");
            if (GUILayout.Button("Close", GUILayout.Height(28f))) aberto = false;
            GUI.DragWindow();
            return;
        }

        GUILayout.Label("Both fighters need this mod. The bet leaves the bag and does not stay on the body.");
        if (jogador.IsPVPEnabled())
            GUILayout.Label("Your PvP is on. The other fighter needs it on too.");
        else
            GUILayout.Label("PvP is off. Without it the hit does not land.");
        // Can be used before any contract exists; ForcarPvp then targets the selected player or
        // only the local one.
        if (GUILayout.Button("Turn PvP on for both", GUILayout.Height(28f))) ForcarPvp(true);

        if (contrato != null && contrato.estado == 1) DesenharEspera();
        else if (contrato != null && contrato.estado == 2) DesenharConvite(jogador);
        else if (contrato != null && contrato.estado == 3) DesenharRinha();
        else if (contrato != null && contrato.estado == 4)
            GUILayout.Label(contrato.oponenteNome + " won: " + TextoPremio(contrato.minha, contrato.deles) + ".");
        else if (contrato != null && contrato.estado == 5)
            GUILayout.Label("You won: " + TextoPremio(contrato.minha, contrato.deles) + ". If the bag is full, make a free slot.");
        else if (contrato != null && contrato.estado == 6)
            GUILayout.Label("Giving your bet back.");
        else DesenharChamado(jogador);

        GUILayout.Space(8f);
        if (GUILayout.Button("Close", GUILayout.Height(28f))) aberto = false;
        GUI.DragWindow();
    }

    private void DesenharEspera()
    {
        GUILayout.Label("Waiting for " + contrato.oponenteNome + " to accept.");
        GUILayout.Label("Your bet: " + Texto(contrato.minha));
        if (GUILayout.Button("Cancel", GUILayout.Height(32f)))
            CancelarEspera("Challenge cancelled. Your bet came back.");
    }

    /// <summary>
    /// Uses the same item picker and selection fields as the challenge panel, so Accept stakes
    /// whatever is currently highlighted.
    /// </summary>
    private void DesenharConvite(Player jogador)
    {
        GUILayout.Label(contrato.oponenteNome + " challenged you to a 1v1.");
        GUILayout.Label("They bet: " + Texto(contrato.deles));
        GUILayout.Label("Pick what you bet. It can be coins, gems, a weapon, armor or another item.");
        DesenharItens(jogador);
        Color corAntiga = GUI.backgroundColor;
        GUI.backgroundColor = new Color(0.75f, 0.55f, 0.16f);
        if (GUILayout.Button("Accept and bet", GUILayout.Height(34f))) Aceitar(jogador);
        GUI.backgroundColor = corAntiga;
        if (GUILayout.Button("Decline", GUILayout.Height(28f))) Recusar();
    }

    /// <summary>
    /// Return flow: if the opponent has already asked, one click agrees. If this side has asked,
    /// the button is hidden until an answer arrives or the request lapses in Update.
    /// </summary>
    private void DesenharRinha()
    {
        GUILayout.Label("Fight against " + contrato.oponenteNome + ".");
        GUILayout.Label("You bet: " + Texto(contrato.minha));
        GUILayout.Label("They bet: " + Texto(contrato.deles));
        GUILayout.Label("Whoever falls to the other loses. A fall, a creature or hunger do not count. Forfeit hands over the bet.");
        if (contrato.pedidoRecebido)
        {
            GUILayout.Label(contrato.oponenteNome + " wants to return both bets.");
            if (GUILayout.Button("Accept and return", GUILayout.Height(32f))) ConcordarDevolucao();
        }
        else if (contrato.pediuDevolucao)
        {
            GUILayout.Label("Return request sent.");
        }
        else
        {
            if (GUILayout.Button("Ask to return", GUILayout.Height(28f))) PedirDevolucao();
        }
        GUILayout.Space(6f);
        // Forfeit follows the same path as a counted death. The opponent handles "desistir" and
        // "morri" the same way.
        if (GUILayout.Button("Forfeit", GUILayout.Height(32f))) Perder("desistir");
    }

    private void DesenharChamado(Player jogador)
    {
        if (!Ligado.Value)
        {
            GUILayout.Label("War Rooster is off in F1.");
            return;
        }

        GUILayout.Label("Challenge someone. Coins are the currency. Gems are amber, ruby and silver. Without those, the item you are holding is used.");
        scrollJogadores = GUILayout.BeginScrollView(scrollJogadores, GUILayout.Height(120f));
        List<ZNet.PlayerInfo> gente = Gente();
        if (gente.Count == 0) GUILayout.Label("Nobody else in this world.");
        for (int i = 0; i < gente.Count; i++)
        {
            ZNet.PlayerInfo info = gente[i];
            // All three of name, UserID and id must match for the highlight, so two players with
            // the same name are not confused.
            bool escolhido = info.m_name == selJogador && info.m_characterID.UserID == selUser && info.m_characterID.ID == selZid;
            Color corAntiga = GUI.backgroundColor;
            if (escolhido) GUI.backgroundColor = new Color(0.75f, 0.55f, 0.16f);
            if (GUILayout.Button(info.m_name, GUILayout.Height(26f)))
            {
                selJogador = info.m_name;
                selUser = info.m_characterID.UserID;
                selZid = info.m_characterID.ID;
            }
            GUI.backgroundColor = corAntiga;
        }
        GUILayout.EndScrollView();

        if (!string.IsNullOrEmpty(selJogador)) GUILayout.Label("Against: " + selJogador);
        DesenharItens(jogador);
        Color corBotao = GUI.backgroundColor;
        GUI.backgroundColor = new Color(0.75f, 0.55f, 0.16f);
        if (GUILayout.Button("Challenge to a 1v1", GUILayout.Height(34f))) Chamar(jogador);
        GUI.backgroundColor = corBotao;
    }

    /// <summary>
    /// Clicking an item stores its key values and sets the amount to its whole stack. The amount
    /// row clamps after the buttons: with a stack of 25 at 20, +10 gives 30 and is cut to 25; at 5,
    /// -10 gives -5 and is raised to 1. If the item has moved or left the bag, AcharItem returns
    /// null and only the lower bound applies.
    /// </summary>
    private void DesenharItens(Player jogador)
    {
        List<ItemDrop.ItemData> itens = Itens(jogador);
        scrollItens = GUILayout.BeginScrollView(scrollItens, GUILayout.Height(200f));
        if (itens.Count == 0) GUILayout.Label("Bag is empty.");
        for (int i = 0; i < itens.Count; i++)
        {
            ItemDrop.ItemData item = itens[i];
            bool escolhido = MesmoItem(item);
            string rotulo = NomeBonito(item.m_shared.m_name);
            if (item.m_quality > 1) rotulo = rotulo + " lv" + item.m_quality;
            if (item.m_stack > 1) rotulo = rotulo + " x" + item.m_stack;
            if (item.m_equipped) rotulo += " (equipped)";
            Color corAntiga = GUI.backgroundColor;
            if (escolhido) GUI.backgroundColor = new Color(0.75f, 0.55f, 0.16f);
            if (GUILayout.Button(rotulo, GUILayout.Height(24f)))
            {
                selNome = NomeInterno(item);
                selQual = item.m_quality;
                selVar = item.m_variant;
                selX = item.m_gridPos.x;
                selY = item.m_gridPos.y;
                selQtd = item.m_stack;
            }
            GUI.backgroundColor = corAntiga;
        }
        GUILayout.EndScrollView();

        // Nothing selected yet, so there is no amount row.
        if (string.IsNullOrEmpty(selNome)) return;

        GUILayout.BeginHorizontal();
        if (GUILayout.Button("-10", GUILayout.Width(48f))) selQtd -= 10;
        if (GUILayout.Button("-1", GUILayout.Width(40f))) selQtd--;
        GUILayout.Label("Amount: " + selQtd, GUILayout.Width(140f));
        if (GUILayout.Button("+1", GUILayout.Width(40f))) selQtd++;
        if (GUILayout.Button("+10", GUILayout.Width(48f))) selQtd += 10;
        if (GUILayout.Button("All", GUILayout.Width(56f)))
        {
            ItemDrop.ItemData todo = AcharItem(jogador);
            if (todo != null) selQtd = todo.m_stack;
        }
        GUILayout.EndHorizontal();

        ItemDrop.ItemData atual = AcharItem(jogador);
        if (atual != null && selQtd > atual.m_stack) selQtd = atual.m_stack;
        if (selQtd < 1) selQtd = 1;
    }

    /// <summary>
    /// Checks run first and nothing changes if any fails. The stake is copied, unequipped and
    /// removed, and only then is the contract created and saved, so the file holds the stake before
    /// the challenge is sent. If RemoveItem fails, no contract is made and nothing is sent.
    /// </summary>
    private void Chamar(Player jogador)
    {
        if (contrato != null) return;
        if (string.IsNullOrEmpty(selJogador))
        {
            Avisar("Pick who you will challenge.");
            return;
        }
        ZNet.PlayerInfo alvo;
        if (!AcharJogador(selJogador, selUser, selZid, out alvo))
        {
            Avisar("That player is no longer in the world.");
            return;
        }
        ItemDrop.ItemData item = AcharItem(jogador);
        if (item == null || selQtd < 1 || selQtd > item.m_stack)
        {
            Avisar("Pick what you will bet.");
            return;
        }
        // The copy is taken while the item is still in the bag with all its values. Entregar later
        // rebuilds the item from these values.
        Aposta aposta = Copiar(item, selQtd);
        if (item.m_equipped) jogador.UnequipItem(item, false);
        if (!jogador.GetInventory().RemoveItem(item, selQtd))
        {
            Avisar("Could not split off the bet.");
            return;
        }
        contrato = new Contrato();
        // A GUID in "N" format with no dashes. Every later message for this duel is matched
        // against it.
        contrato.id = Guid.NewGuid().ToString("N");
        contrato.estado = 1;
        contrato.souDesafiante = true;
        contrato.oponenteNome = alvo.m_name;
        contrato.minha = aposta;
        contrato.criado = Agora();
        Salvar();
        // Only the challenge carries the target's UserID and ZDOID id, so only that exact
        // character accepts it. All later messages go through Enviar, which sends zeros there.
        EnviarAlvo("desafio", contrato.id, alvo.m_name, alvo.m_characterID.UserID, alvo.m_characterID.ID, aposta);
        Avisar("Challenge sent to " + alvo.m_name + ".");
    }

    /// <summary>
    /// Stakes the picked item the same way Chamar does and moves to state 3 locally before sending.
    /// The challenger enters state 3 only when the aceitar message arrives.
    /// </summary>
    private void Aceitar(Player jogador)
    {
        if (contrato == null || contrato.estado != 2) return;
        ItemDrop.ItemData item = AcharItem(jogador);
        if (item == null || selQtd < 1 || selQtd > item.m_stack)
        {
            Avisar("Pick what you will bet.");
            return;
        }
        Aposta aposta = Copiar(item, selQtd);
        if (item.m_equipped) jogador.UnequipItem(item, false);
        if (!jogador.GetInventory().RemoveItem(item, selQtd))
        {
            Avisar("Could not split off the bet.");
            return;
        }
        contrato.minha = aposta;
        contrato.estado = 3;
        Salvar();
        Enviar("aceitar", contrato.id, contrato.oponenteId, contrato.oponenteNome, aposta);
        ForcarPvp(true);
        Avisar("Fight on against " + contrato.oponenteNome + ".");
    }

    /// <summary>
    /// Always leaves local PvP on; when it is already on, it is switched off first. avisarOutro is
    /// false for an incoming "pvp" message, which stops the two clients from echoing it back and
    /// forth forever.
    /// </summary>
    private void ForcarPvp(bool avisarOutro)
    {
        Player jogador = Player.m_localPlayer;
        if (jogador == null) return;
        if (jogador.IsPVPEnabled()) jogador.SetPVP(false);
        jogador.SetPVP(true);
        if (!avisarOutro) return;
        if (contrato != null && !string.IsNullOrEmpty(contrato.oponenteNome))
        {
            // EnviarPacote drops messages with an empty id, so "pvp" stands in when there is no
            // contract id.
            Enviar("pvp", string.IsNullOrEmpty(contrato.id) ? "pvp" : contrato.id, contrato.oponenteId, contrato.oponenteNome, null);
        }
        else if (!string.IsNullOrEmpty(selJogador))
        {
            EnviarAlvo("pvp", "pvp", selJogador, selUser, selZid, null);
        }
        else
        {
            Avisar("PvP is on here. Pick the other fighter to turn it on for them too.");
            return;
        }
        Avisar("PvP is on for both.");
    }

    /// <summary>
    /// The invited side has staked nothing yet, so declining only informs the challenger and clears
    /// the contract. The name is read before the contract is cleared.
    /// </summary>
    private void Recusar()
    {
        if (contrato == null || contrato.estado != 2) return;
        Enviar("recusar", contrato.id, contrato.oponenteId, contrato.oponenteNome, null);
        string nome = contrato.oponenteNome;
        contrato = null;
        Salvar();
        Avisar("You declined the challenge from " + nome + ".");
    }

    /// <summary>
    /// If the opponent's request is already here, asking counts as agreeing and no request is sent.
    /// </summary>
    private void PedirDevolucao()
    {
        if (contrato == null || contrato.estado != 3) return;
        contrato.pediuDevolucao = true;
        contrato.pedidoQuando = Agora();
        if (contrato.pedidoRecebido)
        {
            ConcordarDevolucao();
            return;
        }
        Salvar();
        Enviar("pedido", contrato.id, contrato.oponenteId, contrato.oponenteNome, null);
        Avisar("Asked to return the bets.");
    }

    /// <summary>
    /// Moves to return state 6 with pendencia "devolvido". After the local stake is back,
    /// TentarDevolver sends that verb so the other side returns its own stake too.
    /// </summary>
    private void ConcordarDevolucao()
    {
        if (contrato == null || contrato.estado != 3) return;
        contrato.aviso = "Bets returned.";
        contrato.pendencia = "devolvido";
        contrato.estado = 6;
        Salvar();
        TentarDevolver();
    }

    /// <summary>
    /// The loss state and verb are saved so Update keeps resending them every 5 seconds, even after
    /// a restart, until the winner acknowledges. The message is shown with guardar true so it also
    /// stays in the top-left log.
    /// </summary>
    private void Perder(string verbo)
    {
        if (contrato == null || contrato.estado != 3) return;
        contrato.estado = 4;
        contrato.repetir = verbo;
        Salvar();
        Enviar(verbo, contrato.id, contrato.oponenteId, contrato.oponenteNome, null);
        proximoPasso = Time.time + 5f;
        aberto = true;
        Avisar(contrato.oponenteNome + " won: " + TextoPremio(contrato.minha, contrato.deles) + ".", true);
    }

    /// <summary>
    /// Tells the invited side the challenge is over. An empty pendencia means nothing more is sent
    /// once the stake is back.
    /// </summary>
    private void CancelarEspera(string aviso)
    {
        if (contrato == null || contrato.estado != 1) return;
        Enviar("expirou", contrato.id, contrato.oponenteId, contrato.oponenteNome, null);
        contrato.aviso = aviso;
        contrato.pendencia = "";
        contrato.estado = 6;
        Salvar();
        TentarDevolver();
    }

    /// <summary>
    /// Runs after every Character.Damage, but only the local player's hits during a fight matter.
    /// It finds the attacker by comparing each loaded player's ZDOID with hit.m_attacker. A hit
    /// from a creature or other non-player leaves the previous record unchanged.
    /// </summary>
    public void AoDano(Character vitima, HitData hit)
    {
        if (vitima != Player.m_localPlayer || hit == null) return;
        if (contrato == null || contrato.estado != 3) return;
        List<Player> jogadores = Player.GetAllPlayers();
        if (jogadores == null) return;
        for (int i = 0; i < jogadores.Count; i++)
        {
            Player outro = jogadores[i];
            if (outro == null || outro == Player.m_localPlayer) continue;
            if (outro.GetZDOID() != hit.m_attacker) continue;
            ultimoId = outro.GetPlayerID();
            ultimoNome = outro.GetPlayerName();
            ultimoQuando = Time.time;
            return;
        }
    }

    /// <summary>
    /// A death counts only within 15 seconds of the opponent's last recorded hit. For example, a
    /// hit at t=100 followed by a fall at t=112 counts, but a fall at t=116 does not. The player id
    /// is compared when known, and the name otherwise.
    /// </summary>
    public void AoMorrer(Player vitima)
    {
        if (vitima != Player.m_localPlayer) return;
        if (contrato == null || contrato.estado != 3) return;
        bool peloOponente = false;
        if (Time.time - ultimoQuando < 15f)
        {
            if (contrato.oponenteId != 0L && ultimoId == contrato.oponenteId) peloOponente = true;
            else if (!string.IsNullOrEmpty(ultimoNome) && ultimoNome == contrato.oponenteNome) peloOponente = true;
        }
        if (!peloOponente)
        {
            Avisar("You fell, but not to your opponent. The fight goes on.");
            return;
        }
        Perder("morri");
    }

    /// <summary>
    /// Each new ZRoutedRpc instance needs its own registration. Comparing against rpcDono registers
    /// once per instance.
    /// </summary>
    private void RegistrarRpc()
    {
        if (ZRoutedRpc.instance == null || ZRoutedRpc.instance == rpcDono) return;
        ZRoutedRpc.instance.Register<ZPackage>("WarRooster", Receber);
        rpcDono = ZRoutedRpc.instance;
    }

    private static void Receber(long remetente, ZPackage pkg)
    {
        if (Inst != null) Inst.Tratar(remetente, pkg);
    }

    /// <summary>
    /// Fields must be read in exactly the order EnviarPacote writes them, and any other version
    /// number is dropped. Packets are broadcast, so each client keeps only those naming its player.
    /// The sender must be a player loaded on this client whose peer UserID equals the RPC sender
    /// and whose id and name match the packet. A short or malformed packet throws, and the
    /// exception is logged and ignored.
    /// </summary>
    private void Tratar(long remetente, ZPackage pkg)
    {
        try
        {
            if (Player.m_localPlayer == null || pkg == null) return;
            int versao = pkg.ReadInt();
            if (versao != 1) return;
            string verbo = pkg.ReadString();
            string id = pkg.ReadString();
            long deId = pkg.ReadLong();
            string deNome = pkg.ReadString();
            string alvoNome = pkg.ReadString();
            long alvoUser = pkg.ReadLong();
            uint alvoZid = pkg.ReadUInt();
            Aposta aposta = null;
            if (pkg.ReadBool()) aposta = LerAposta(pkg);
            long meuId = Player.m_localPlayer.GetPlayerID();
            // Drops this client's own broadcast when it comes back.
            if (deId == meuId) return;
            if (alvoNome != Player.m_localPlayer.GetPlayerName()) return;
            Player de = Player.GetAllPlayers().Find(p => p != null && p.GetZDOID().UserID == remetente);
            if (de == null || de.GetPlayerID() != deId || de.GetPlayerName() != deNome) return;

            if (verbo == "desafio") ReceberDesafio(id, deId, deNome, alvoUser, alvoZid, aposta);
            else if (verbo == "aceitar") ReceberAceite(id, deId, deNome, aposta);
            else if (verbo == "recusar") ReceberRecusa(id, deNome);
            else if (verbo == "expirou") ReceberExpirou(id, deId, deNome);
            else if (verbo == "morri" || verbo == "desistir") ReceberDerrota(verbo, id, deId, deNome);
            else if (verbo == "pedido") ReceberPedido(id, deId);
            else if (verbo == "devolvido" || verbo == "empate") ReceberDevolucao(id, deId, verbo);
            else if (verbo == "ack") ReceberAck(id, deId);
            else if (verbo == "pvp") ForcarPvp(false);
        }
        catch (Exception ex)
        {
            Logger.LogWarning("War Rooster packet ignored: " + ex.Message);
        }
    }

    /// <summary>
    /// A second check on the exact character ZDOID. The challenge is declined when the mod is off
    /// or a contract with a different id, or a later state, is active. A repeat of the same
    /// challenge while still invited is ignored, which keeps the first one.
    /// </summary>
    private void ReceberDesafio(string id, long deId, string deNome, long alvoUser, uint alvoZid, Aposta aposta)
    {
        ZDOID meu = Player.m_localPlayer.GetZDOID();
        if (meu.UserID != alvoUser || meu.ID != alvoZid) return;
        if (aposta == null || aposta.qtd <= 0) return;
        if (!Ligado.Value || contrato != null && (contrato.estado != 2 || contrato.id != id))
        {
            Enviar("recusar", id, deId, deNome, null);
            return;
        }
        if (contrato != null && contrato.id == id) return;
        contrato = new Contrato();
        contrato.id = id;
        contrato.estado = 2;
        contrato.souDesafiante = false;
        contrato.oponenteId = deId;
        contrato.oponenteNome = deNome;
        contrato.deles = aposta;
        contrato.criado = Agora();
        Salvar();
        aberto = true;
        Avisar(deNome + " challenged you to a 1v1.");
    }

    /// <summary>
    /// A mismatched or empty acceptance is answered with expirou. On the accepting side,
    /// ReceberExpirou in state 3 then gives that player's stake back.
    /// </summary>
    private void ReceberAceite(string id, long deId, string deNome, Aposta aposta)
    {
        if (contrato == null || contrato.id != id || contrato.estado != 1 || !contrato.souDesafiante || deNome != contrato.oponenteNome)
        {
            Enviar("expirou", id, deId, deNome, null);
            return;
        }
        if (aposta == null || aposta.qtd <= 0)
        {
            Enviar("expirou", id, deId, deNome, null);
            return;
        }
        contrato.oponenteId = deId;
        contrato.deles = aposta;
        contrato.estado = 3;
        Salvar();
        aberto = true;
        ForcarPvp(true);
        Avisar("Fight on against " + deNome + ".");
    }

    private void ReceberRecusa(string id, string deNome)
    {
        if (contrato == null || contrato.id != id || contrato.estado != 1) return;
        if (deNome != contrato.oponenteNome) return;
        CancelarEspera(deNome + " declined. Your bet came back.");
    }

    /// <summary>
    /// Handled only by the invited side. Either the id or the name may match. In state 2 nothing
    /// was staked, so the contract is simply dropped. In state 3 the acceptance came too late, so
    /// the player's own stake is returned.
    /// </summary>
    private void ReceberExpirou(string id, long deId, string deNome)
    {
        if (contrato == null || contrato.id != id || contrato.souDesafiante) return;
        if (deId != contrato.oponenteId && deNome != contrato.oponenteNome) return;
        if (contrato.estado == 2)
        {
            contrato = null;
            Salvar();
            Avisar("The challenge expired.");
        }
        else if (contrato.estado == 3)
        {
            contrato.aviso = "The challenge expired. Your bet came back.";
            contrato.pendencia = "";
            contrato.estado = 6;
            Salvar();
            TentarDevolver();
        }
    }

    /// <summary>
    /// An already settled id gets an ack so the loser stops resending. State 4 means both sides
    /// lost, which becomes a draw. State 5 means payout is already under way, so it is retried.
    /// From state 3 this client wins. The ack is sent only after the payout completes, so the loser
    /// keeps resending until then.
    /// </summary>
    private void ReceberDerrota(string verbo, string id, long deId, string deNome)
    {
        if (JaResolvido(id))
        {
            Enviar("ack", id, deId, deNome, null);
            return;
        }
        if (contrato == null || contrato.id != id) return;
        if (deId != contrato.oponenteId && deNome != contrato.oponenteNome) return;
        if (contrato.estado == 4)
        {
            Empatar();
        }
        else if (contrato.estado == 5)
        {
            TentarPagar();
        }
        else if (contrato.estado == 3)
        {
            aberto = true;
            Avisar("You won: " + TextoPremio(contrato.minha, contrato.deles) + ".", true);
            Pagar();
        }
    }

    /// <summary>
    /// An id of zero is accepted as well as the opponent's id. If this side has also asked, the two
    /// requests count as agreement.
    /// </summary>
    private void ReceberPedido(string id, long deId)
    {
        if (contrato == null || contrato.id != id || contrato.estado != 3) return;
        if (deId != contrato.oponenteId && deId != 0L) return;
        contrato.pedidoRecebido = true;
        aberto = true;
        if (contrato.pediuDevolucao) ConcordarDevolucao();
        else Avisar(contrato.oponenteNome + " wants to return the bets.");
    }

    /// <summary>
    /// A settled outcome (state 4, 5 or 6) is never undone by a return. In state 2 nothing was
    /// staked. Otherwise the own stake is returned with an empty pendencia, so nothing is echoed
    /// back.
    /// </summary>
    private void ReceberDevolucao(string id, long deId, string verbo)
    {
        if (contrato == null || contrato.id != id) return;
        if (deId != contrato.oponenteId && deId != 0L) return;
        if (contrato.estado == 6 || contrato.estado == 5 || contrato.estado == 4) return;
        if (contrato.estado != 3 && contrato.estado != 1 && contrato.estado != 2) return;
        if (contrato.estado == 2)
        {
            contrato = null;
            Salvar();
            Avisar("The challenge was cancelled.");
            return;
        }
        contrato.aviso = verbo == "empate" ? "Both fell. Your bet came back." : "Bets returned.";
        contrato.pendencia = "";
        contrato.estado = 6;
        Salvar();
        TentarDevolver();
    }

    /// <summary>
    /// Only the loser in state 4 uses this. Remembering the id and clearing the contract ends the
    /// resend loop in Update.
    /// </summary>
    private void ReceberAck(string id, long deId)
    {
        if (contrato == null || contrato.id != id || contrato.estado != 4) return;
        if (deId != contrato.oponenteId && deId != 0L) return;
        Lembrar(id);
        contrato = null;
        Salvar();
    }

    /// <summary>
    /// The paid flags are reset only when entering state 5. On later calls a half-finished payout
    /// keeps the stake already delivered.
    /// </summary>
    private void Pagar()
    {
        if (contrato == null) return;
        if (JaResolvido(contrato.id))
        {
            Enviar("ack", contrato.id, contrato.oponenteId, contrato.oponenteNome, null);
            return;
        }
        if (contrato.estado != 5)
        {
            contrato.estado = 5;
            contrato.minhaPaga = false;
            contrato.delesPaga = false;
            Salvar();
        }
        TentarPagar();
    }

    /// <summary>
    /// Each stake is delivered at most once, tracked by its own flag, and the flags are saved after
    /// every attempt so a restart does not pay a stake twice. Fields are copied out before the
    /// contract is cleared because the ack and the message still need them.
    /// </summary>
    private void TentarPagar()
    {
        if (contrato == null || contrato.estado != 5) return;
        Player jogador = Player.m_localPlayer;
        if (jogador == null) return;
        if (!contrato.minhaPaga) contrato.minhaPaga = Entregar(jogador, contrato.minha);
        if (!contrato.delesPaga) contrato.delesPaga = Entregar(jogador, contrato.deles);
        Salvar();
        if (!contrato.minhaPaga || !contrato.delesPaga)
        {
            if (!avisouCheio)
            {
                avisouCheio = true;
                Avisar("Inventory full. Make a free slot and the bet goes in.");
            }
            return;
        }
        string id = contrato.id;
        long oponenteId = contrato.oponenteId;
        string oponenteNome = contrato.oponenteNome;
        string premio = TextoPremio(contrato.minha, contrato.deles);
        Lembrar(id);
        contrato = null;
        avisouCheio = false;
        Salvar();
        Enviar("ack", id, oponenteId, oponenteNome, null);
        Avisar("You won: " + premio + ".", true);
    }

    private void Empatar()
    {
        if (contrato == null) return;
        contrato.aviso = "Both fell. Your bet came back.";
        // pendencia "empate" makes TentarDevolver tell the opponent that both fell once the stake
        // is back, and the opponent then returns its own stake.
        contrato.pendencia = "empate";
        contrato.estado = 6;
        Salvar();
        TentarDevolver();
    }

    /// <summary>
    /// Gives back only the local stake. On success it remembers the id, clears and saves the
    /// contract, then sends pendencia if set and shows the stored message.
    /// </summary>
    private void TentarDevolver()
    {
        if (contrato == null || contrato.estado != 6) return;
        Player jogador = Player.m_localPlayer;
        if (jogador == null) return;
        if (contrato.minha != null && !Entregar(jogador, contrato.minha))
        {
            if (!avisouCheio)
            {
                avisouCheio = true;
                Avisar("Inventory full. Make a free slot and the bet comes back.");
            }
            return;
        }
        string pendencia = contrato.pendencia;
        string id = contrato.id;
        long oponenteId = contrato.oponenteId;
        string oponenteNome = contrato.oponenteNome;
        string aviso = contrato.aviso;
        Lembrar(id);
        contrato = null;
        avisouCheio = false;
        Salvar();
        if (!string.IsNullOrEmpty(pendencia)) Enviar(pendencia, id, oponenteId, oponenteNome, null);
        if (!string.IsNullOrEmpty(aviso)) Avisar(aviso);
    }

    /// <summary>
    /// Rebuilds the item from its prefab by internal name and applies the saved values. A null or
    /// empty stake counts as delivered. False is returned when ObjectDB is not ready, the prefab is
    /// unknown or the bag has no room, and Update retries later.
    /// </summary>
    private bool Entregar(Player jogador, Aposta aposta)
    {
        if (aposta == null || aposta.qtd <= 0 || string.IsNullOrEmpty(aposta.nome)) return true;
        if (ObjectDB.instance == null) return false;
        GameObject prefab = ObjectDB.instance.GetItemPrefab(aposta.nome);
        if (prefab == null)
        {
            Logger.LogWarning("Bet item does not exist: " + aposta.nome);
            return false;
        }
        ItemDrop drop = prefab.GetComponent<ItemDrop>();
        if (drop == null || drop.m_itemData == null) return false;
        ItemDrop.ItemData item = drop.m_itemData.Clone();
        item.m_stack = aposta.qtd;
        item.m_quality = aposta.qualidade;
        item.m_variant = aposta.variante;
        item.m_durability = aposta.durabilidade;
        item.m_crafterID = aposta.crafterId;
        item.m_crafterName = aposta.crafterNome;
        item.m_worldLevel = aposta.mundo;
        item.m_equipped = false;
        return jogador.GetInventory().AddItem(item);
    }

    /// <summary>
    /// Leaves the target UserID and id at zero, so the receiver matches by name and the sender
    /// checks in Tratar.
    /// </summary>
    private void Enviar(string verbo, string id, long paraId, string alvoNome, Aposta aposta)
    {
        EnviarPacote(verbo, id, alvoNome, 0L, 0u, aposta);
    }

    private void EnviarAlvo(string verbo, string id, string alvoNome, long user, uint zid, Aposta aposta)
    {
        EnviarPacote(verbo, id, alvoNome, user, zid, aposta);
    }

    /// <summary>
    /// Writes version 1, then verb, id, own player id and name, target name, target UserID and id,
    /// and an optional stake. The RPC goes to target 0, which reaches every peer. A message with an
    /// empty id is not sent.
    /// </summary>
    private void EnviarPacote(string verbo, string id, string alvoNome, long user, uint zid, Aposta aposta)
    {
        if (ZRoutedRpc.instance == null || Player.m_localPlayer == null || string.IsNullOrEmpty(id)) return;
        ZPackage pkg = new ZPackage();
        pkg.Write(1);
        pkg.Write(verbo);
        pkg.Write(id);
        pkg.Write(Player.m_localPlayer.GetPlayerID());
        pkg.Write(Player.m_localPlayer.GetPlayerName());
        pkg.Write(alvoNome == null ? "" : alvoNome);
        pkg.Write(user);
        pkg.Write(zid);
        pkg.Write(aposta != null);
        if (aposta != null) EscreverAposta(pkg, aposta);
        ZRoutedRpc.instance.InvokeRoutedRPC(0L, "WarRooster", pkg);
    }

    /// <summary>
    /// The field order must match LerAposta exactly. Null strings are written as empty.
    /// </summary>
    private static void EscreverAposta(ZPackage pkg, Aposta aposta)
    {
        pkg.Write(aposta.nome == null ? "" : aposta.nome);
        pkg.Write(aposta.qtd);
        pkg.Write(aposta.qualidade);
        pkg.Write(aposta.variante);
        pkg.Write(aposta.durabilidade);
        pkg.Write(aposta.crafterId);
        pkg.Write(aposta.crafterNome == null ? "" : aposta.crafterNome);
        pkg.Write(aposta.mundo);
    }

    private static Aposta LerAposta(ZPackage pkg)
    {
        return new Aposta
        {
            nome = pkg.ReadString(),
            qtd = pkg.ReadInt(),
            qualidade = pkg.ReadInt(),
            variante = pkg.ReadInt(),
            durabilidade = pkg.ReadSingle(),
            crafterId = pkg.ReadLong(),
            crafterNome = pkg.ReadString(),
            mundo = pkg.ReadInt()
        };
    }

    /// <summary>
    /// Everyone in the world list except the local character, matched by ZDOID; entries with an
    /// empty name are skipped.
    /// </summary>
    private List<ZNet.PlayerInfo> Gente()
    {
        List<ZNet.PlayerInfo> gente = new List<ZNet.PlayerInfo>();
        if (ZNet.instance == null || Player.m_localPlayer == null) return gente;
        List<ZNet.PlayerInfo> lista = ZNet.instance.GetPlayerList();
        if (lista == null) return gente;
        ZDOID meu = Player.m_localPlayer.GetZDOID();
        for (int i = 0; i < lista.Count; i++)
        {
            ZNet.PlayerInfo info = lista[i];
            if (string.IsNullOrEmpty(info.m_name)) continue;
            if (info.m_characterID == meu) continue;
            gente.Add(info);
        }
        return gente;
    }

    private bool AcharJogador(string nome, long user, uint zid, out ZNet.PlayerInfo achado)
    {
        achado = default(ZNet.PlayerInfo);
        List<ZNet.PlayerInfo> gente = Gente();
        for (int i = 0; i < gente.Count; i++)
        {
            ZNet.PlayerInfo info = gente[i];
            if (info.m_name == nome && info.m_characterID.UserID == user && info.m_characterID.ID == zid)
            {
                achado = info;
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Leaves out quest items and empty stacks. It sorts by Peso first and display name second, so
    /// Coins come before the gem items, which come before everything else.
    /// </summary>
    private List<ItemDrop.ItemData> Itens(Player jogador)
    {
        List<ItemDrop.ItemData> itens = new List<ItemDrop.ItemData>();
        if (jogador == null || jogador.GetInventory() == null) return itens;
        List<ItemDrop.ItemData> todos = jogador.GetInventory().GetAllItems();
        if (todos == null) return itens;
        for (int i = 0; i < todos.Count; i++)
        {
            ItemDrop.ItemData item = todos[i];
            if (item == null || item.m_shared == null || item.m_stack <= 0) continue;
            if (item.m_shared.m_questItem) continue;
            itens.Add(item);
        }
        itens.Sort((x, y) =>
        {
            int ordem = Peso(NomeInterno(x)).CompareTo(Peso(NomeInterno(y)));
            if (ordem != 0) return ordem;
            return NomeBonito(x.m_shared.m_name).CompareTo(NomeBonito(y.m_shared.m_name));
        });
        return itens;
    }

    private static int Peso(string nome)
    {
        if (nome == "Coins") return 0;
        if (nome == "Ruby" || nome == "Amber" || nome == "AmberPearl" || nome == "Silver" || nome == "SilverNecklace") return 1;
        return 2;
    }

    private ItemDrop.ItemData AcharItem(Player jogador)
    {
        List<ItemDrop.ItemData> itens = Itens(jogador);
        for (int i = 0; i < itens.Count; i++)
        {
            if (MesmoItem(itens[i])) return itens[i];
        }
        return null;
    }

    /// <summary>
    /// The grid slot is part of the match, so two identical stacks in different slots stay separate
    /// picks.
    /// </summary>
    private bool MesmoItem(ItemDrop.ItemData item)
    {
        return item != null && NomeInterno(item) == selNome && item.m_quality == selQual && item.m_variant == selVar && item.m_gridPos.x == selX && item.m_gridPos.y == selY;
    }

    private static Aposta Copiar(ItemDrop.ItemData item, int qtd)
    {
        return new Aposta
        {
            nome = NomeInterno(item),
            qtd = qtd,
            qualidade = item.m_quality,
            variante = item.m_variant,
            durabilidade = item.m_durability,
            crafterId = item.m_crafterID,
            crafterNome = item.m_crafterName == null ? "" : item.m_crafterName,
            mundo = item.m_worldLevel
        };
    }

    /// <summary>
    /// The drop prefab name is what ObjectDB.GetItemPrefab needs in Entregar. When there is no
    /// prefab, the shared name token is used instead.
    /// </summary>
    private static string NomeInterno(ItemDrop.ItemData item)
    {
        if (item.m_dropPrefab != null && !string.IsNullOrEmpty(item.m_dropPrefab.name)) return item.m_dropPrefab.name;
        return item.m_shared.m_name;
    }

    /// <summary>
    /// Tries the name as a localization token first. If nothing changes and the name has no "$", it
    /// tries "$item_" plus the lowercase name; for example, "Coins" becomes "$item_coins". If both
    /// fail, the raw name is returned.
    /// </summary>
    private static string NomeBonito(string nome)
    {
        if (string.IsNullOrEmpty(nome)) return "";
        if (Localization.instance == null) return nome;
        string traduzido = Localization.instance.Localize(nome);
        if (traduzido != nome) return traduzido;
        if (!nome.StartsWith("$"))
        {
            string chave = "$item_" + nome.ToLowerInvariant();
            string porChave = Localization.instance.Localize(chave);
            if (porChave != chave) return porChave;
        }
        return nome;
    }

    /// <summary>
    /// For example, quality 3 and amount 1 gives the name plus " lv3". An amount of 0 or a null
    /// stake gives "nothing", which TextoPremio relies on.
    /// </summary>
    private static string Texto(Aposta aposta)
    {
        if (aposta == null || aposta.qtd <= 0) return "nothing";
        string texto = NomeBonito(aposta.nome);
        if (aposta.qualidade > 1) texto = texto + " lv" + aposta.qualidade;
        if (aposta.qtd > 1) texto = texto + " x" + aposta.qtd;
        return texto;
    }

    private static string TextoPremio(Aposta minha, Aposta deles)
    {
        string textoMinha = Texto(minha);
        string textoDeles = Texto(deles);
        if (textoMinha == "nothing") return textoDeles;
        if (textoDeles == "nothing") return textoMinha;
        return textoMinha + " and " + textoDeles;
    }

    private void Avisar(string texto)
    {
        Avisar(texto, false);
    }

    /// <summary>
    /// With guardar true the message is also written to the top-left list, so outcomes stay visible
    /// after the centre message fades.
    /// </summary>
    private void Avisar(string texto, bool guardar)
    {
        Logger.LogInfo(texto);
        if (MessageHud.instance == null) return;
        MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, texto, 0, null, true, guardar);
        if (guardar) MessageHud.instance.ShowMessage(MessageHud.MessageType.TopLeft, texto, 0, null, true, true);
    }

    private bool JaResolvido(string id)
    {
        return resolvidos.Contains(id);
    }

    /// <summary>
    /// Keeps the 30 newest ids, newest first; adding one more drops the oldest. Duplicates and
    /// empty ids are ignored.
    /// </summary>
    private void Lembrar(string id)
    {
        if (string.IsNullOrEmpty(id) || resolvidos.Contains(id)) return;
        resolvidos.Insert(0, id);
        while (resolvidos.Count > 30) resolvidos.RemoveAt(resolvidos.Count - 1);
    }

    private string Arquivo()
    {
        return Path.Combine(Paths.ConfigPath, "renrivo.WarRooster.contrato");
    }

    /// <summary>
    /// The field order must match Carregar. Data goes to a .tmp file first, so a failed write
    /// leaves the previous file in place; the old file is then deleted and the new one moved over
    /// it.
    /// </summary>
    private void Salvar()
    {
        try
        {
            ZPackage pkg = new ZPackage();
            pkg.Write(1);
            pkg.Write(resolvidos.Count);
            for (int i = 0; i < resolvidos.Count; i++) pkg.Write(resolvidos[i]);
            pkg.Write(contrato != null);
            if (contrato != null)
            {
                pkg.Write(contrato.id == null ? "" : contrato.id);
                pkg.Write(contrato.estado);
                pkg.Write(contrato.souDesafiante);
                pkg.Write(contrato.oponenteId);
                pkg.Write(contrato.oponenteNome == null ? "" : contrato.oponenteNome);
                pkg.Write(contrato.criado);
                pkg.Write(contrato.pediuDevolucao);
                pkg.Write(contrato.pedidoRecebido);
                pkg.Write(contrato.pedidoQuando);
                pkg.Write(contrato.repetir == null ? "" : contrato.repetir);
                pkg.Write(contrato.pendencia == null ? "" : contrato.pendencia);
                pkg.Write(contrato.aviso == null ? "" : contrato.aviso);
                pkg.Write(contrato.minhaPaga);
                pkg.Write(contrato.delesPaga);
                pkg.Write(contrato.minha != null);
                if (contrato.minha != null) EscreverAposta(pkg, contrato.minha);
                pkg.Write(contrato.deles != null);
                if (contrato.deles != null) EscreverAposta(pkg, contrato.deles);
            }
            string caminho = Arquivo();
            string temporario = caminho + ".tmp";
            File.WriteAllBytes(temporario, pkg.GetArray());
            if (File.Exists(caminho)) File.Delete(caminho);
            File.Move(temporario, caminho);
        }
        catch (Exception ex)
        {
            Logger.LogWarning("Could not save the contract: " + ex.Message);
        }
    }

    /// <summary>
    /// A file with an unknown version is left unread. A read that fails partway leaves no contract.
    /// </summary>
    private void Carregar()
    {
        try
        {
            string caminho = Arquivo();
            if (!File.Exists(caminho)) return;
            ZPackage pkg = new ZPackage(File.ReadAllBytes(caminho));
            if (pkg.ReadInt() != 1) return;
            int quantos = pkg.ReadInt();
            resolvidos.Clear();
            for (int i = 0; i < quantos; i++) resolvidos.Add(pkg.ReadString());
            if (!pkg.ReadBool())
            {
                contrato = null;
                return;
            }
            contrato = new Contrato();
            contrato.id = pkg.ReadString();
            contrato.estado = pkg.ReadInt();
            contrato.souDesafiante = pkg.ReadBool();
            contrato.oponenteId = pkg.ReadLong();
            contrato.oponenteNome = pkg.ReadString();
            contrato.criado = pkg.ReadLong();
            contrato.pediuDevolucao = pkg.ReadBool();
            contrato.pedidoRecebido = pkg.ReadBool();
            contrato.pedidoQuando = pkg.ReadLong();
            contrato.repetir = pkg.ReadString();
            contrato.pendencia = pkg.ReadString();
            contrato.aviso = pkg.ReadString();
            contrato.minhaPaga = pkg.ReadBool();
            contrato.delesPaga = pkg.ReadBool();
            if (pkg.ReadBool()) contrato.minha = LerAposta(pkg);
            if (pkg.ReadBool()) contrato.deles = LerAposta(pkg);
        }
        catch (Exception ex)
        {
            Logger.LogWarning("Old contract ignored: " + ex.Message);
            contrato = null;
        }
    }

    private static bool ConsoleAberto()
    {
        return Console.instance != null && Console.IsVisible();
    }

    /// <summary>
    /// Seconds since the Unix epoch in UTC, used for all timeouts that must survive a restart.
    /// </summary>
    private static long Agora()
    {
        return (long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
    }

    /// <summary>
    /// Holds everything Entregar needs to rebuild a staked item: prefab name, amount, quality,
    /// variant, durability, crafter and world level.
    /// </summary>
    public class Aposta
    {
        public string nome;
        public int qtd;
        public int qualidade;
        public int variante;
        public float durabilidade;
        public long crafterId;
        public string crafterNome;
        public int mundo;
    }

    public class Contrato
    {
        public string id;
        /// <summary>
        /// One of the numbered states 1 to 6 described at the top; Update and every handler branch
        /// on it.
        /// </summary>
        public int estado;
        public bool souDesafiante;
        public long oponenteId;
        public string oponenteNome;
        public long criado;
        public bool pediuDevolucao;
        public bool pedidoRecebido;
        public long pedidoQuando;
        /// <summary>
        /// The loss verb that Update resends while in state 4.
        /// </summary>
        public string repetir;
        /// <summary>
        /// The verb TentarDevolver sends after the local stake is back; empty means nothing is
        /// sent.
        /// </summary>
        public string pendencia;
        public string aviso;
        /// <summary>
        /// Per-stake delivery flags for state 5, so a retry never delivers the same stake twice.
        /// </summary>
        public bool minhaPaga;
        public bool delesPaga;
        public Aposta minha;
        public Aposta deles;
    }

    [HarmonyPatch(typeof(Character), "Damage")]
    public static class DanoPatch
    {
        /// <summary>
        /// A postfix, so it sees the hit after Character.Damage has run.
        /// </summary>
        private static void Postfix(Character __instance, HitData hit)
        {
            if (Inst != null) Inst.AoDano(__instance, hit);
        }
    }

    [HarmonyPatch(typeof(Player), "OnDeath")]
    public static class MortePatch
    {
        /// <summary>
        /// A postfix on Player.OnDeath; AoMorrer decides whether this death ends the fight.
        /// </summary>
        private static void Postfix(Player __instance)
        {
            if (Inst != null) Inst.AoMorrer(__instance);
        }
    }
}
