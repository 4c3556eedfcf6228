/*
 * Runs a modal window that lists the active strade and the networks, both the local `Rete` entries
 * and the `ReteScoperta` entries found through discovery, and lets the user create, enter, rename,
 * delete or reconfigure them. `MostraSchermatafnz` builds one `StatoSchermata`, places the
 * controls top to bottom, wires the button handlers to that state's methods, shows the dialog and
 * returns the state's active network once the dialog closes. Every handler that changes data then
 * calls `RicaricaElenco`, which rebuilds the rows and calls `rilayoutfnz` to reflow all controls
 * around the new list heights. `rilayoutfnz` stays a no-op until every control exists, because the
 * strade list is loaded before the controls below it are created.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace BriroTia
{
    internal static class ReteSchermata
    {
        /// <summary>
        /// Per-window state shared by all handlers: the fields are nullable because
        /// `MostraSchermatafnz` fills them one by one, and the methods dereference them with `!`
        /// because they run only after construction has finished.
        /// </summary>
        private sealed class StatoSchermata
        {
            /// <summary>
            /// Network returned to the caller. It starts as the caller's current network and is
            /// reassigned by the enter, join, rename and delete handlers. Elsewhere it is compared
            /// by `Nome`, not by reference.
            /// </summary>
            public Rete? reteattiva;
            public ListView? elencostrade;
            /// <summary>
            /// Indirection for reflowing the layout. It is a no-op during construction, since
            /// `Rilayout` would dereference controls that do not exist yet. It is switched to
            /// `Rilayout` once every control is assigned.
            /// </summary>
            public Action? rilayoutfnz;
            public ListView? elenco;
            public Form? finestra;
            public Label? intestazionereti;
            public Button? pulsanterinomina;
            public Button? pulsantepassword;
            public Button? pulsantepredefinita;
            public Button? pulsanteelimina;
            public Button? pulsanteblocchi;
            public Button? pulsanteretibloccate;
            public Button? pulsanteoriginefile;
            public Panel? separatore;
            public Button? pulsantecercareti;
            public Button? pulsantenuova;
            public Button? pulsanteentra;
            public Button? pulsanteservermanuale;
            public Button? pulsantechiudi;

            // Rete attualmente attiva (letta dalla sezione strade).
            internal Rete? ReteAttiva() => reteattiva;

            // Reinventario delle strade (chiamato da CreaSezioneStradefnz a ogni caricamento).
            internal void RicaricaStrade()
            {
                // The strade list height depends on its row count, so the whole layout is reflowed
                // after refilling it.
                RicaricaStradefnz(elencostrade!);
                rilayoutfnz!();
            }

            // Codici omonimia: dice il codice che una riga mostrerebbe (usato dalla cattura).
            internal IEnumerable<(string, string)> ElencoNomiId()
            {
                // Yields the name and id of every row in display order, lazily on each call, so
                // the homonym code of one row is computed against all rows currently in the list.
                foreach (var item in elenco!.Items.Cast<ListViewItem>())
                    yield return NomeEId(item.Tag);
            }

            // Disegna le righe: nome + codice colorato, password/predefinita/server, policy origine.
            internal void DisegnaSottovoce(DrawListViewSubItemEventArgs e)
            {
                // Column 0 draws the name with its homonym code and, if known, the owner device.
                // Column 2 draws the status text followed by the effective origin policy. Every
                // other column draws its subitem text plainly.
                var (nome, id) = NomeEId(e.Item!.Tag);
                if (e.ColumnIndex == 0)
                {
                    var codice = Comuni.CodiceOmonimiafnz(nome, id, ElencoNomiId());
                    Comuni.DisegnaNomeConCodicefnz(e.Graphics!, e.Bounds, nome, codice, elenco!.Font,
                        Colori.glotestoinput, Colori.gloaccentoinfo);

                    // Dopo nome e codice: il dispositivo possessore, solo per le reti di altri.
                    var dispositivo = DispositivoPossessore(e.Item.Tag);
                    if (dispositivo.Length > 0)
                    {
                        // The device text starts 4 px right of the code area when a code is shown.
                        // Otherwise it starts at the measured width of the name plus a space. For
                        // example, a name measuring 70 px in a column starting at 16 starts the
                        // text at x = 86.
                        int x = codice.Length > 0 ? Comuni.AreaCodicefnz(e.Bounds, nome, codice, elenco.Font).Right + 4
                                                  : e.Bounds.Left + TextRenderer.MeasureText(nome + " ", elenco.Font, e.Bounds.Size, TextFormatFlags.NoPrefix).Width;
                        var area = new Rectangle(x, e.Bounds.Top, e.Bounds.Right - x, e.Bounds.Height);
                        TextRenderer.DrawText(e.Graphics!, "- " + dispositivo, elenco.Font, area,
                            Colori.glotestoetichette, TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix);
                    }
                }
                else if (e.ColumnIndex == 2 && e.Item.Tag is Rete reteCurr)
                {
                    // Override evidenziato in rosso: la policy EFFETTIVA di questa rete non corrisponde
                    // al default globale. Conviene visivamente perche' facilita vedere a colpo d'occhio
                    // quali reti hanno comportamenti diversi dal default.
                    var statoBase = e.SubItem?.Text ?? "";
                    // The label is "Taglia" only for `Taglia` and "Copia" for any other value. The
                    // label turns red whenever this network's effective policy differs from the
                    // global setting.
                    var policyEff = Impostazioni.PolicyOrigineEffettivafnz(reteCurr.Nome);
                    var policyGlobale = Impostazioni.Correntifnz().PolicyOrigineFile;
                    var policyEffLabel = policyEff == PolicyOrigineFile.Taglia ? "Taglia" : "Copia";
                    var coloreOverride = policyEff != policyGlobale ? Colori.glostatoerrore : Colori.glotestoetichette;

                    // With an empty status (a local network that is neither active nor default),
                    // the policy label is drawn at the left edge of the cell instead of after the
                    // status.
                    if (statoBase.Length > 0)
                    {
                        TextRenderer.DrawText(e.Graphics!, statoBase, elenco!.Font, e.Bounds,
                            Colori.glotestoinput, TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix);
                        // Policy dopo lo stato-base, con larghezza stimata via MeasureText.
                        var dimStato = TextRenderer.MeasureText(e.Graphics!, statoBase + " ", elenco.Font, e.Bounds.Size, TextFormatFlags.NoPrefix);
                        // The policy is offset by the width of the status plus a space. In the 105
                        // px Stato column, a status measuring 40 px leaves a 65 px wide rectangle
                        // for the label.
                        var rectPol = new Rectangle(e.Bounds.Left + dimStato.Width, e.Bounds.Top, e.Bounds.Width - dimStato.Width, e.Bounds.Height);
                        TextRenderer.DrawText(e.Graphics!, policyEffLabel, elenco.Font, rectPol, coloreOverride,
                            TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix);
                    }
                    else
                    {
                        TextRenderer.DrawText(e.Graphics!, policyEffLabel, elenco!.Font, e.Bounds, coloreOverride,
                            TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix);
                    }
                }
                else
                {
                    TextRenderer.DrawText(e.Graphics!, e.SubItem?.Text, elenco!.Font, e.Bounds, Colori.glotestoinput,
                        TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix);
                }
            }

            // Cattura il click sul codice omonimia e apre il popup di correzione.
            internal void ClicElenco(object? s, MouseEventArgs e)
            {
                // Clicks below the last row hit no item and are ignored.
                var hit = elenco!.HitTest(e.Location);
                if (hit.Item == null) return;
                var (nome, id) = NomeEId(hit.Item.Tag);

                var codice = Comuni.CodiceOmonimiafnz(nome, id, ElencoNomiId());
                // The hit area spans column 0 of the clicked row from x = 0.
                // `GestisciClicCodicefnz` receives that area, the click point and the code, and
                // decides from them whether the code was clicked.
                Comuni.GestisciClicCodicefnz(new Rectangle(0, hit.Item.Bounds.Top, elenco.Columns[0].Width, hit.Item.Bounds.Height),
                    nome, codice, id, elenco.Font, e.Location, finestra!);
            }

            // Riposiziona tutti i blocchi sotto la lista, adattandoli all'altezza corrente.
            internal void Rilayout()
            {
                // Stacks the controls from y = 12, with a 24 px section header, lists followed by
                // 8 px gaps, 36 px button rows and a 12 px separator step. With list heights h1
                // and h2, y ends at 232 + h1 + h2, so the client height becomes 262 + h1 + h2. The
                // width stays fixed at 460.
                int y = 12;
                y += 24; // intestazione "Strade disponibili"
                elencostrade!.Top = y;
                // The strades list shows between 2 and 6 rows before it scrolls; the networks list
                // below shows between 2 and 9.
                elencostrade.Height = AltezzaListaAdattivafnz(elencostrade, glorigheminimestrade, glorighemassimestrade);
                y += elencostrade.Height + 8;
                intestazionereti!.Top = y;
                y += 24;
                elenco!.Top = y;
                elenco.Height = AltezzaListaAdattivafnz(elenco, glorigheminimereti, glorighemassimereti);
                y += elenco.Height + 8;
                pulsanterinomina!.Top = y; pulsantepassword!.Top = y; pulsantepredefinita!.Top = y;
                pulsanteelimina!.Top = y;
                y += 36;
                pulsanteblocchi!.Top = y;
                pulsanteretibloccate!.Top = y;
                pulsanteoriginefile!.Top = y;
                y += 36;
                separatore!.Top = y;
                y += 12;
                pulsantecercareti!.Top = y;
                y += 36;
                pulsantenuova!.Top = y; pulsanteentra!.Top = y; pulsanteservermanuale!.Top = y; pulsantechiudi!.Top = y;
                y += 36;
                // Aggiornare le dimensioni interne: ClientSize e' l'area disponibile dentro la cornice,
                // la cornice aggiunge da sola bordo e intestazione.
                finestra!.ClientSize = new Size(460, y + 30);
            }

            internal void RicaricaElenco()
            {
                // Clearing the items also drops the selection, so callers that change the active
                // network follow this with `AggiornaPulsanti` to refresh the buttons.
                elenco!.Items.Clear();
                // Local networks come first, in the order given by `ElencoOrdinatofnz`. Discovered
                // networks are appended after them.
                var ordinate = Reti.ElencoOrdinatofnz();
                foreach (var r in ordinate)
                {
                    var item = new ListViewItem(r.Nome) { Tag = r };
                    item.SubItems.Add(r.RichiedePasswordIngresso ? "protetta" : "libera");
                    // Status is "attiva" for the network whose name equals the active one, else
                    // "predefinita" for the default network, else empty.
                    string stato = reteattiva != null && r.Nome == reteattiva.Nome ? glotestostatoattiva : (r.Predefinita ? "predefinita" : "");
                    item.SubItems.Add(stato);
                    elenco.Items.Add(item);
                }
                foreach (var scoperta in RuoloServer.RetiScoperteElencofnz())
                {
                    // A discovered network is skipped when it matches a local one. Matching is by
                    // name whenever either id is empty, and by id otherwise. So a local network
                    // with an empty id and the same name hides the discovered entry.
                    bool gia = ordinate.Any(r => string.IsNullOrEmpty(scoperta.Id) || string.IsNullOrEmpty(r.Id)
                        ? r.Nome == scoperta.Nome : r.Id == scoperta.Id);
                    if (gia) continue;
                    var item = new ListViewItem(scoperta.NomeVisualizzato) { Tag = scoperta };
                    item.SubItems.Add(scoperta.RichiedePasswordIngresso ? "protetta" : "libera");
                    item.SubItems.Add(glotestostatotrovata);
                    elenco.Items.Add(item);
                }
                // The networks list height follows the new row count, so everything below it is
                // moved.
                rilayoutfnz!();
            }

            internal object? TagSelezionato()
            {
                // `MultiSelect` is off, so at most one item is selected. Null means there is no
                // selection.
                if (elenco!.SelectedItems.Count <= 0) return null;
                return elenco.SelectedItems[0].Tag;
            }

            internal Rete? ReteSelezionata() => TagSelezionato() as Rete;

            // Attiva o disattiva i pulsanti in base al tipo di voce selezionata.
            internal void AggiornaPulsanti()
            {
                object? tag = TagSelezionato();
                var rete = tag as Rete;
                // True only for a selected local network for which `EAttivofnz` reports true,
                // which the rename, password and blocks buttons require.
                bool selEAttivo = rete != null && RuoloServer.EAttivofnz(rete.Nome);
                pulsanterinomina!.Enabled = selEAttivo || tag is ReteScoperta;
                pulsantepassword!.Enabled = selEAttivo;   // solo rete attiva di questo dispositivo
                pulsantepredefinita!.Enabled = rete != null && !rete.Predefinita;
                pulsanteelimina!.Enabled = rete != null;
                // Running during setup, this replaces the "Esci" text the button was created with.
                pulsanteelimina!.Text = "Elimina";  // voce unificata: con rimozione definitiva se proprietaria, rimozione dalla tua lista se no
                pulsanteoriginefile!.Enabled = rete != null;  // override per-rete
                // Entering is allowed for any discovered network and for any local network other
                // than the active one, compared by name.
                pulsanteentra!.Enabled = tag is ReteScoperta || (rete != null && (reteattiva == null || rete.Nome != reteattiva.Nome));
                pulsanteblocchi!.Enabled = selEAttivo;    // solo rete che il dispositivo gestisce
            }

            internal void EntraInScoperta(ReteScoperta scoperta)
            {
                // The dialog returns the password and the "use always" flag, or no value when
                // cancelled, in which case nothing changes.
                var risultato = ReteDialoghi.CreaDialogoEntraRetescopertafnz(finestra!, scoperta.NomeVisualizzato, scoperta.RichiedePasswordIngresso);
                if (!risultato.HasValue) return;
                Rete? nuovaRete = Reti.EntraInReteRemotafnz(scoperta.IpServer, scoperta.Id, scoperta.Nome,
                    scoperta.RichiedePasswordIngresso, risultato.Value.password, risultato.Value.usasempre);
                // A null result leaves the active network untouched and only shows the warning.
                if (nuovaRete == null)
                { Messaggio.Avviso(null, "Impossibile aderire alla rete: dispositivo server non raggiungibile o password errata.", "BriroTia"); return; }
                reteattiva = nuovaRete;
                RicaricaElenco();
                AggiornaPulsanti();
            }

            internal void ElencoSelezioneCambiata(object? s, EventArgs e) => AggiornaPulsanti();

            internal void CercaRetiClick(object? s, EventArgs e)
            {
                // Refreshes the strades and starts an immediate discovery for the active network's
                // name, or for an empty name when none is active.
                RicaricaStrade(); Discovery.RicercaImmediatafnz(reteattiva?.Nome ?? "");
                // Le reti che rispondono entrano nell'elenco aperto, come nella schermata del primo avvio.
                var attesarisposte = new System.Windows.Forms.Timer { Interval = gloattesarispostericercamillisecondi };
                // One-shot wait of 2000 ms: the timer disposes itself on its first tick. It then
                // checks that the window still exists, because the dialog may have been closed and
                // disposed during the wait.
                attesarisposte.Tick += (_, _) =>
                {
                    attesarisposte.Dispose();
                    if (finestra!.IsDisposed) return;
                    RicaricaElenco(); AggiornaPulsanti();
                };
                attesarisposte.Start();
            }

            internal void NuovaReteClick(object? s, EventArgs e)
            {
                var risultato = ReteDialoghi.CreaDialogoNuovaretefnz(finestra!);
                if (!risultato.HasValue) return;
                // After creation, the transfer password and a non-inherited origin policy are
                // applied as separate calls. `Eredita` stores no per-network override.
                Rete? nuova = Reti.CreaRetefnz(risultato.Value.nome, risultato.Value.richiedepasswordingresso, risultato.Value.password,
                    risultato.Value.predefinita);
                if (risultato.Value.richiedepasswordtrasferimento) Reti.ImpostaRichiedePasswordTrasferimentofnz(nuova!, true);
                if (risultato.Value.policy != PolicyOrigineFileRete.Eredita)
                    Reti.ImpostaPolicyOrigineFilefnz(nuova!, risultato.Value.policy);
                // When activation fails, the network remains created locally but not served, and
                // the user is told to rename one of the two same-named networks.
                if (!RuoloServer.AttivaServerfnz(nuova!.Nome))
                {
                    Messaggio.Avviso(null, "Un altro dispositivo sta gia' facendo da server per una rete chiamata \"" + nuova.Nome + "\".\nLa rete e' stata creata solo su questo dispositivo, ma non come server: rinominare una delle due reti per evitare conflitti.", "BriroTia");
                }
                RicaricaElenco();
            }

            internal void EntraClick(object? s, EventArgs e)
            {
                ReteScoperta? scoperta = TagSelezionato() as ReteScoperta;
                // A discovered entry goes through the join dialog. Only local networks reach the
                // switching logic below.
                if (scoperta != null) { EntraInScoperta(scoperta); return; }
                Rete? r = ReteSelezionata();
                if (r == null) return;
                if (reteattiva != null && reteattiva.Nome != r.Nome)
                {
                    // Switching away from a different active network cancels its pending sends.
                    // The user is asked first, and declining aborts the switch without changes.
                    int pendentiUscita = CodaInviiSospesi.ConteggioSospesiSuRetefnz(reteattiva.Nome);
                    if (pendentiUscita > 0 && !Messaggio.Conferma(null,
                        $"Ci sono {pendentiUscita} invii in sospeso su '{reteattiva.Nome}'. Cambiando rete verranno annullati. Continuare?", "BriroTia"))
                        return;
                    if (pendentiUscita > 0) CodaInviiSospesi.AnnullaSospesiSuRetefnz(reteattiva.Nome);
                }
                // Usage is recorded before the network becomes active and the list is rebuilt.
                Reti.RegistraUsofnz(r);
                reteattiva = r;
                RicaricaElenco();
                AggiornaPulsanti();
            }

            internal void ServerManualeClick(object? s, EventArgs e)
            {
                // The dialog offers the networks already found by discovery and returns the chosen
                // or typed address, or null on cancel.
                string? indirizzo = ReteDialoghiScelta.CreaDialogoServermanualefnz(finestra!, Discovery.ElencoTrovatifnz());
                if (indirizzo == null) return;
                ReteScoperta? scoperta = Reti.InterrogaInfoRetefnz(indirizzo);
                if (scoperta == null) { Messaggio.Avviso(null, "Nessuna rete condivisa trovata su quell'indirizzo (dispositivo non raggiungibile o non attivo come server).", "BriroTia"); return; }
                // Same duplicate rule as `RicaricaElenco`: by name if either id is empty,
                // otherwise by id. A network already listed is not joined again.
                if (Reti.ElencoOrdinatofnz().Any(r => string.IsNullOrEmpty(scoperta.Id) || string.IsNullOrEmpty(r.Id)
                    ? r.Nome == scoperta.Nome : r.Id == scoperta.Id))
                { Messaggio.Info(null, "Una rete chiamata '" + scoperta.Nome + "' e' gia' presente nel tuo elenco.", "BriroTia"); return; }
                EntraInScoperta(scoperta);
            }

            internal void RinominaClick(object? s, EventArgs e)
            {
                // Discovered entries are renamed only locally, by id, which leaves the remote
                // network's name untouched.
                if (TagSelezionato() is ReteScoperta scoperta)
                {
                    var testo = ReteDialoghi.CreaDialogoRinominafnz(finestra!, scoperta.NomeVisualizzato, "Rinomina rete", "Nuovo nome:", "Inserire un nome per la rete.");
                    if (testo == null) return;
                    RuoloServer.RinominaLocalmenteRetescopertafnz(scoperta.Id, testo);
                    RicaricaElenco();
                    return;
                }
                Rete? r = ReteSelezionata();
                if (r == null) return;
                // Renaming is refused while sends are pending on the network.
                if (CodaInviiSospesi.ConteggioSospesiSuRetefnz(r.Nome) > 0)
                { Messaggio.Avviso(null, "Ci sono invii in sospeso su questa rete: concluderli prima di rinominare.", "BriroTia"); return; }
                var nuovoNome = ReteDialoghi.CreaDialogoRinominafnz(finestra!, r.Nome, "Rinomina rete", "Nuovo nome:", "Inserire un nome per la rete.");
                if (nuovoNome == null) return;
                // Computed before renaming because the active check compares names, and the old
                // name stops matching afterwards. Reassigning `reteattiva` to the renamed object
                // keeps the name comparison true.
                bool eraAttiva = reteattiva != null && reteattiva.Nome == r.Nome;
                Reti.RinominaRetefnz(r, nuovoNome);
                if (eraAttiva) reteattiva = r;
                RicaricaElenco();
            }

            internal void PasswordClick(object? s, EventArgs e)
            {
                Rete? r = ReteSelezionata();
                if (r == null) return;
                // The dialog starts from the current "requires password" flag and returns the new
                // flag with the password.
                var risultato = ReteDialoghi.CreaDialogoCambiapasswordfnz(finestra!, r.Nome, r.RichiedePasswordIngresso);
                if (!risultato.HasValue) return;
                Reti.CambiaPasswordIngressofnz(r, risultato.Value.richiedepassword, risultato.Value.password);
                RicaricaElenco();
            }

            internal void OrigineFileClick(object? s, EventArgs e)
            {
                Rete? r = ReteSelezionata();
                if (r == null) return;
                // The dialog starts from the per-network setting. Rebuilding the list repaints the
                // policy label and its red override color.
                var risultato = ReteDialoghi.CreaDialogoOrigineFilefnz(finestra!, r.Nome, r.PolicyOrigineFileRete);
                if (!risultato.HasValue) return;
                Reti.ImpostaPolicyOrigineFilefnz(r, risultato.Value);
                RicaricaElenco();
            }

            internal void PredefinitaClick(object? s, EventArgs e)
            {
                Rete? r = ReteSelezionata();
                if (r == null) return;
                // The buttons are refreshed because "Predefinita" is disabled once the selected
                // network is the default.
                Reti.ImpostaPredefinitafnz(r);
                RicaricaElenco();
                AggiornaPulsanti();
            }

            internal void EliminaClick(object? s, EventArgs e)
            {
                Rete? r = ReteSelezionata();
                if (r == null) return;
                // A network counts as owned when this device is its active server. Owners delete
                // it for every device; others only remove it from their own list.
                bool proprietaria = RuoloServer.EAttivofnz(r.Nome);
                int pendenti = CodaInviiSospesi.ConteggioSospesiSuRetefnz(r.Nome);
                string msg = proprietaria
                    ? "Eliminare definitivamente la rete '" + r.Nome + "' per tutti i dispositivi?"
                    : "Rimuovere la rete '" + r.Nome + "' dalla tua lista? Il proprietario potra' reinvitarti.";
                // Pending sends are mentioned in the confirmation and cancelled only after the
                // user confirms.
                if (pendenti > 0) msg += $"\n\nAttenzione: {pendenti} invii in sospeso su questa rete verranno annullati.";
                if (!Messaggio.Conferma(null, msg, "BriroTia")) return;
                if (pendenti > 0) CodaInviiSospesi.AnnullaSospesiSuRetefnz(r.Nome);
                bool eraAttiva = reteattiva != null && reteattiva.Nome == r.Nome;
                // Ordine fondamentale: prima il broadcast a chi ci sta dentro, poi lo smontaggio del server.
                if (proprietaria) Discovery.InviaReteEliminatafnz(r.Id);
                if (proprietaria) RuoloServer.DisattivaServerfnz(r.Nome);
                Reti.EliminaRetefnz(r);
                // If the deleted network was active, the first remaining network in order becomes
                // active, or none when the list is empty.
                if (eraAttiva) reteattiva = Reti.ElencoOrdinatofnz().FirstOrDefault();
                RicaricaElenco();
                AggiornaPulsanti();
            }

            internal void BlocchiClick(object? s, EventArgs e)
            {
                Rete? r = ReteSelezionata();
                if (r == null) return;
                // Opens the blocks window for the selected network; the button is enabled only
                // when this device serves it.
                BlocchiSchermata.MostraFinestrafnz(finestra!, r);
            }

            internal void RetiBloccateClick(object? s, EventArgs e) => RetiBloccateSchermata.MostraFinestrafnz(finestra!);

            internal void ChiudiClick(object? s, EventArgs e) => finestra!.Close();
        }

        /// <summary>
        /// Status texts shown in column 2 for the active network and for discovered networks.
        /// </summary>
        private const string glotestostatoattiva = "attiva", glotestostatotrovata = "trovata";
        /// <summary>
        /// Delay between a manual search and reloading the list with the networks that answered.
        /// </summary>
        private const int gloattesarispostericercamillisecondi = 2000;
        private const int glorigheminimereti = 2, glorighemassimereti = 9, glorigheminimestrade = 2, glorighemassimestrade = 6;
        /// <summary>
        /// Margins used by `AltezzaListaAdattivafnz`: per-row padding, header padding and border
        /// allowance.
        /// </summary>
        private const int glomargineriga = 4, glomargineheaderlista = 8,
            globordolista = 8, glodistanzadopolista = 8;

        /// <summary>
        /// Returns the network active when the dialog closes. This may differ from the argument, or
        /// be null after the active network is deleted.
        /// </summary>
        internal static Rete? MostraSchermatafnz(IWin32Window? proprietario, Rete? reteattivacorrente)
        {
            var stato = new StatoSchermata { reteattiva = reteattivacorrente };
            stato.finestra = Comuni.CreaFinestraBasefnz("Reti", 500, 420);
            try
            {
                int y = 12;
                stato.rilayoutfnz = () => { };
                // The active network is passed as a delegate so the strade double-click reads it
                // at click time rather than at construction.
                stato.elencostrade = CreaSezioneStradefnz(stato.finestra, ref y, stato.ReteAttiva);
                stato.RicaricaStrade();

                y = Comuni.AggiungiIntestazionesezionefnz(stato.finestra, "Reti disponibili", y);
                // The header label is taken as the last control added, so this read must happen
                // before any other control is added to the window.
                stato.intestazionereti = (Label)stato.finestra.Controls[stato.finestra.Controls.Count - 1];

                stato.elenco = new ListView { View = View.Details, FullRowSelect = true, MultiSelect = false,
                    HeaderStyle = ColumnHeaderStyle.Nonclickable, BackColor = Colori.gloareascura, ForeColor = Colori.glotestoinput,
                    BorderStyle = BorderStyle.FixedSingle, Location = new Point(16, y), Size = new Size(428, 210) };
                stato.elenco.Columns.Add("Nome", 205);
                stato.elenco.Columns.Add("Ingresso", 90);
                stato.elenco.Columns.Add("Stato", 105);
                // Owner-draw per il codice omonimia colorato: l'intestazione resta disegnata normalmente, le righe passano
                // per il disegno personalizzato del nome con codice.
                Comuni.ApplicaTemaScuroIntestazionefnz(stato.elenco, false, stato.DisegnaSottovoce);
                stato.elenco.MouseUp += stato.ClicElenco;
                stato.finestra.Controls.Add(stato.elenco);
                // Provisional positions only: `RicaricaElenco` later calls `Rilayout`, which moves
                // every control and resets the window size.
                y += 128 + 90;

                stato.pulsanterinomina = Comuni.CreaPulsanteDialogofnz("Rinomina", Colori.globottoneneutro, 16, y);
                stato.pulsantepassword = Comuni.CreaPulsanteDialogofnz("Password...", Colori.globottoneneutro, 104, y); stato.pulsantepassword.Width = 96;
                stato.pulsantepredefinita = Comuni.CreaPulsanteDialogofnz("Predefinita", Colori.globottoneneutro, 192, y);
                // The text given here is replaced by `AggiornaPulsanti` before the window is
                // shown.
                stato.pulsanteelimina = Comuni.CreaPulsanteDialogofnz("Esci", Colori.glostatoerrore, 280, y);
                stato.finestra.Controls.Add(stato.pulsanterinomina); stato.finestra.Controls.Add(stato.pulsantepassword);
                stato.finestra.Controls.Add(stato.pulsantepredefinita); stato.finestra.Controls.Add(stato.pulsanteelimina);
                y += 36;
                // Seconda fila: verso ogni dispositivo (accesso filtrato ai clienti) e policy origine file per-rete (default globale ereditato).
                stato.pulsanteblocchi = Comuni.CreaPulsanteDialogofnz("Blocchi...", Colori.globottoneneutro, 16, y);
                stato.pulsanteretibloccate = Comuni.CreaPulsanteDialogofnz("Reti bloccate...", Colori.globottoneneutro, 104, y); stato.pulsanteretibloccate.Width = 130;
                stato.pulsanteoriginefile = Comuni.CreaPulsanteDialogofnz("Origine file...", Colori.globottoneneutro, 244, y); stato.pulsanteoriginefile.Width = 110;
                stato.finestra.Controls.Add(stato.pulsanteblocchi); stato.finestra.Controls.Add(stato.pulsanteretibloccate); stato.finestra.Controls.Add(stato.pulsanteoriginefile);
                y += 36;
                y = Comuni.AggiungiSeparatorefnz(stato.finestra, y);
                stato.separatore = (Panel)stato.finestra.Controls[stato.finestra.Controls.Count - 1];
                stato.pulsantecercareti = Comuni.CreaPulsanteDialogofnz("Cerca altre reti", Colori.globottoneneutro, 16, y);
                stato.pulsantecercareti.Width = 140;
                stato.finestra.Controls.Add(stato.pulsantecercareti);
                y += 36;
                stato.pulsantenuova = Comuni.CreaPulsanteDialogofnz("Nuova rete...", Colori.globottoneprimario, 16, y); stato.pulsantenuova.Width = 110;
                stato.pulsanteentra = Comuni.CreaPulsanteDialogofnz("Entra", Colori.globottoneprimario, 134, y);
                stato.pulsanteservermanuale = Comuni.CreaPulsanteDialogofnz("Server manuale...", Colori.globottoneneutro, 222, y); stato.pulsanteservermanuale.Width = 130;
                stato.pulsantechiudi = Comuni.CreaPulsanteDialogofnz("Chiudi", Colori.globottoneneutro, 364, y);
                stato.finestra.Controls.Add(stato.pulsantenuova); stato.finestra.Controls.Add(stato.pulsanteentra);
                stato.finestra.Controls.Add(stato.pulsanteservermanuale); stato.finestra.Controls.Add(stato.pulsantechiudi);
                // Pressing Escape triggers the Chiudi button.
                stato.finestra.CancelButton = stato.pulsantechiudi;
                y += 36;

                // All controls now exist, so from here on every reload reflows the layout.
                stato.rilayoutfnz = stato.Rilayout;
                stato.finestra.ClientSize = new Size(460, y + 30);
                // Footer added after the provisional client size is set.
                stato.finestra.Controls.Add(Comuni.CreaPiedipaginafnz());

                stato.RicaricaElenco();
                // The selection handler is attached after the first load. The initial button state
                // comes from the explicit `AggiornaPulsanti` call that follows.
                stato.elenco.SelectedIndexChanged += stato.ElencoSelezioneCambiata;
                stato.AggiornaPulsanti();

                stato.pulsantecercareti.Click += stato.CercaRetiClick;
                stato.pulsantenuova.Click += stato.NuovaReteClick;
                stato.pulsanteentra.Click += stato.EntraClick;
                stato.pulsanteservermanuale.Click += stato.ServerManualeClick;
                stato.pulsanterinomina.Click += stato.RinominaClick;
                stato.pulsantepassword.Click += stato.PasswordClick;
                stato.pulsanteoriginefile.Click += stato.OrigineFileClick;
                stato.pulsantepredefinita.Click += stato.PredefinitaClick;
                stato.pulsanteelimina.Click += stato.EliminaClick;
                stato.pulsanteblocchi.Click += stato.BlocchiClick;
                stato.pulsanteretibloccate.Click += stato.RetiBloccateClick;
                stato.pulsantechiudi.Click += stato.ChiudiClick;

                // Blocks until the window closes. The handlers modify `stato.reteattiva` in the
                // meantime.
                stato.finestra.ShowDialog(proprietario);
                return stato.reteattiva;
            }
            finally
            {
                // Disposes the window even when construction throws; the search timer checks
                // `IsDisposed` for the same reason.
                stato.finestra?.Dispose();
            }
        }

        // Altezza per una lista che mostra tutte le righe entro [righeminime, righemassime]:
        // abbastanza stretta da non lasciare spazio vuoto, con barra di scorrimento se serve.
        private static int AltezzaListaAdattivafnz(ListView lista, int righeminime, int righemassime)
        {
            // The row count is clamped to [righeminime, righemassime]. Height is one font height
            // for the header, plus 8, plus rows × (font + 4), plus 8. With a 15 px font and 5
            // items the height is 15 + 8 + 95 + 8 = 126. With 0 items, 2 rows are still reserved,
            // giving 69.
            int righe = lista.Items.Count;
            if (righe < righeminime) righe = righeminime;
            if (righe > righemassime) righe = righemassime;
            int altezzariga = lista.Font.Height + glomargineriga;
            return lista.Font.Height + glomargineheaderlista + righe * altezzariga + globordolista;
        }

        internal static ListView CreaSezioneStradefnz(Form finestra, ref int posizioney, Func<Rete?> ottienireteattivafnz)
        {
            // Adds the section header and advances the caller's y past it. The list itself starts
            // 120 px tall and advances y by 128.
            posizioney = Comuni.AggiungiIntestazionesezionefnz(finestra, "Strade disponibili", posizioney);
            var elencostrade = new ListView { View = View.Details, FullRowSelect = true, MultiSelect = false,
                HeaderStyle = ColumnHeaderStyle.Nonclickable, BackColor = Colori.gloareascura, ForeColor = Colori.glotestoinput,
                BorderStyle = BorderStyle.FixedSingle, Location = new Point(16, posizioney), Size = new Size(428, 120) };
            elencostrade.Columns.Add("Strada", 160);
            elencostrade.Columns.Add("Velocita'", 240);
            Comuni.ApplicaTemaScuroIntestazionefnz(elencostrade, false);
            finestra.Controls.Add(elencostrade);
            posizioney += 128;

            // Doppio clic su una strada: apre la finestra degli inviti con quella strada preselezionata.
            elencostrade.DoubleClick += (s, ev) =>
            {
                // Ignored when nothing is selected or the row's tag is not a `Strada`.
                if (elencostrade.SelectedItems.Count == 0 || !(elencostrade.SelectedItems[0].Tag is Strada strada)) return;
                var retecorrente = ottienireteattivafnz();
                // The invitations window needs an active network, so without one only an
                // information message is shown.
                if (retecorrente == null) { Messaggio.Info(null, "Entrare prima in una rete per poter cercare dispositivi su una strada.", "BriroTia"); return; }
                InvitoSchermata.MostraFinestrafnz(finestra, strada, retecorrente);
            };
            return elencostrade;
        }

        internal static void RicaricaStradefnz(ListView elencostrade)
        {
            elencostrade.Items.Clear();
            foreach (var strada in Strade.ElencoAttivefnz())
            {
                var item = new ListViewItem(Strade.Etichettafnz(strada.Tipo)) { Tag = strada };
                // Wifi and Cavo are shown as "veloce", Vpn as "media", and any other type as
                // "lenta".
                string velocita = strada.Tipo == TipoStrada.Wifi || strada.Tipo == TipoStrada.Cavo ? "veloce" : (strada.Tipo == TipoStrada.Vpn ? "media" : "lenta");
                item.SubItems.Add(velocita);
                // Each row takes the color of its strada type.
                item.ForeColor = Strade.Colorefnz(strada.Tipo);
                elencostrade.Items.Add(item);
            }
        }

        // Nome e id di una voce dell'elenco, siano locale, già aderita o scoperta sulla rete.
        internal static (string nome, string id) NomeEId(object? tag) => tag switch
        {
            Rete r => (r.Nome, r.Id),
            ReteScoperta sc => (sc.Nome, sc.Id ?? ""),
            _ => ("", ""),
        };

        // Dispositivo possessore mostrato dopo il nome nella lista: locale per le reti proprietarie/condivise di me,
        // altrimenti il nome del server fisico su cui insistono. Vuoto se non disponibile (non si mostra).
        internal static string DispositivoPossessore(object? tag)
        {
            // For any tag other than `Rete` or `ReteScoperta` the name is empty, so only the
            // routing lookup below runs, with an empty name.
            string nome = NomeEId(tag).nome;
            // A local network this device owns, or any network this device serves, shows this
            // device's own name.
            if (tag is Rete retelocale && retelocale.Proprietaria) return Identita.LeggiNomeDispositivofnz();
            if (!string.IsNullOrEmpty(nome) && RuoloServer.EAttivofnz(nome)) return Identita.LeggiNomeDispositivofnz();
            // Otherwise the name of the device routed as the active server is used, or an empty
            // string, which the drawing code does not show.
            return Instradamento.ServerAttivofnz(nome)?.NomeDispositivo ?? "";
        }
    }
}
