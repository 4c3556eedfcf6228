/*
 * Shared palette for the dark interface. Each colour is parsed from HTML hex notation once, when
 * the class is first initialised, and is readonly, so every form that reads a field gets the same
 * value.
 */
namespace BriroTia;

internal static class Colori
{
    internal static readonly Color glosfondoprincipale = ColorTranslator.FromHtml("#1E1E26");
    internal static readonly Color glotitlebar = ColorTranslator.FromHtml("#2A2A36");
    /// <summary>
    /// Used as the background of the device list in the blocks dialog.
    /// </summary>
    internal static readonly Color gloareascura = ColorTranslator.FromHtml("#16161E");
    internal static readonly Color gloseparatore = ColorTranslator.FromHtml("#3A3A4A");
    internal static readonly Color glotestoetichette = ColorTranslator.FromHtml("#C8C8D2");
    /// <summary>
    /// Used as the text colour of that device list.
    /// </summary>
    internal static readonly Color glotestoinput = ColorTranslator.FromHtml("#B8DEFF");
    internal static readonly Color globordoinput = ColorTranslator.FromHtml("#4A4A5A");
    internal static readonly Color glosfondoinput = ColorTranslator.FromHtml("#2D2D37");
    internal static readonly Color gloaccentoinfo = ColorTranslator.FromHtml("#64C8FF");
    internal static readonly Color glonotasecondaria = ColorTranslator.FromHtml("#8CC8FF");
    internal static readonly Color glostatook = ColorTranslator.FromHtml("#64C864");
    /// <summary>
    /// Also colours the Sblocca button.
    /// </summary>
    internal static readonly Color glostatoerrore = ColorTranslator.FromHtml("#E05555");
    internal static readonly Color glowarning = ColorTranslator.FromHtml("#FFB432");
    /// <summary>
    /// Colours the Blocca button.
    /// </summary>
    internal static readonly Color globottoneprimario = ColorTranslator.FromHtml("#149650");
    /// <summary>
    /// Colours the Chiudi button.
    /// </summary>
    internal static readonly Color globottoneneutro = ColorTranslator.FromHtml("#4A4A6A");
    internal static readonly Color globottonespento = ColorTranslator.FromHtml("#33333F");
    internal static readonly Color glotestofuorirete = ColorTranslator.FromHtml("#8A8A9A");
    internal static readonly Color glostradaveloce = ColorTranslator.FromHtml("#8CE99A");
    internal static readonly Color glostradamedia = ColorTranslator.FromHtml("#FFC145");
    internal static readonly Color glostradalenta = ColorTranslator.FromHtml("#FF922B");
}
