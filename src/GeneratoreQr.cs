/*
 * Encodes a string as a QR symbol image, using UTF-8 bytes in byte mode, error-correction level L
 * and mask 0 only, for versions 1 to 9. GeneraQrfnz first picks the smallest version whose
 * capacity fits the bytes. It then builds the padded data codewords and computes Reed-Solomon
 * error-correction codewords with the GF(256) helpers, then interleaves them. Next it draws the
 * function patterns into a module grid while marking those cells reserved, fills the remaining
 * cells with the masked bit stream, and writes the format and version bits. The grid is rendered
 * by DisegnaBitmapfnz.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Text;

namespace BriroTia;

/// <summary>
/// Generatore QR Code ridotto: byte mode, EC level L, versioni 1-9, maschera fissa 0.
/// Restituisce un Bitmap scalabile.
/// </summary>
internal static class GeneratoreQr
{
    /// <summary>
    /// Capacity of one version at level L: total data codewords, how many equal blocks they split
    /// into, and ECC codewords per block.
    /// </summary>
    private sealed class Capienza
    {
        internal int DataCodewords { get; init; }
        internal int Blocchi { get; init; }
        internal int EccPerBlocco { get; init; }
    }

    /// <summary>
    /// Keys 1 to 9 bound the supported versions; the version search iterates these keys, so a
    /// version missing here can never be chosen.
    /// </summary>
    private static readonly Dictionary<int, Capienza> glotabellaversioni = new Dictionary<int, Capienza>
    {
        [1] = new Capienza { DataCodewords = 19,  Blocchi = 1, EccPerBlocco = 7 },
        [2] = new Capienza { DataCodewords = 34,  Blocchi = 1, EccPerBlocco = 10 },
        [3] = new Capienza { DataCodewords = 55,  Blocchi = 1, EccPerBlocco = 15 },
        [4] = new Capienza { DataCodewords = 80,  Blocchi = 1, EccPerBlocco = 20 },
        [5] = new Capienza { DataCodewords = 108, Blocchi = 1, EccPerBlocco = 26 },
        [6] = new Capienza { DataCodewords = 136, Blocchi = 2, EccPerBlocco = 18 },
        [7] = new Capienza { DataCodewords = 156, Blocchi = 2, EccPerBlocco = 20 },
        [8] = new Capienza { DataCodewords = 194, Blocchi = 2, EccPerBlocco = 24 },
        [9] = new Capienza { DataCodewords = 232, Blocchi = 2, EccPerBlocco = 30 },
    };

    // Posizioni allineamento per versione
    private static readonly Dictionary<int, int[]> glotabellaallineamento = new Dictionary<int, int[]>
    {
        [2] = new[] { 18 },
        [3] = new[] { 22 },
        [4] = new[] { 26 },
        [5] = new[] { 30 },
        [6] = new[] { 34 },
        [7] = new[] { 6, 22, 38 },
        [8] = new[] { 6, 24, 42 },
        [9] = new[] { 6, 26, 46 },
    };

    /// <summary>
    /// Returns null when the UTF-8 byte count exceeds the largest entry minus two, i.e. more than
    /// 230 bytes; the caller owns the returned Bitmap.
    /// </summary>
    internal static Bitmap? GeneraQrfnz(string testo, int dimensionepixel = 260)
    {
        byte[] dati = Encoding.UTF8.GetBytes(testo);

        // Scegli la versione minima che contiene tutto
        int versione = 0;
        foreach (int v in glotabellaversioni.Keys.OrderBy(v => v))
        {
            // Two codewords are held back for the 4-bit mode and 8-bit count header (12 bits). For
            // example, version 1 with 19 codewords accepts at most 17 bytes.
            int max = glotabellaversioni[v].DataCodewords - 2; // margine intestazione
            if (dati.Length <= max)
            {
                versione = v;
                break;
            }
        }
        if (versione == 0) return null;

        Capienza cap = glotabellaversioni[versione];

        // --- Bit stream ---
        List<int> bits = new List<int>();
        AggiungiBitfnz(bits, 0b0100, 4); // Byte mode
        // The count is written in 8 bits, which holds because the version search caps the length
        // at 230.
        AggiungiBitfnz(bits, dati.Length, 8); // Count del Byte mode: 8 bit nelle versioni 1-9
        foreach (byte b in dati) AggiungiBitfnz(bits, b, 8);

        int capacitaBit = cap.DataCodewords * 8;
        // The terminator is up to four zero bits, shortened if capacity runs out. With the
        // two-codeword margin the stream is at most 8*DataCodewords-4 bits, so all four always
        // fit.
        int stopPad = Math.Min(4, capacitaBit - bits.Count);
        if (stopPad > 0) AggiungiBitfnz(bits, 0, stopPad);
        while (bits.Count % 8 != 0) bits.Add(0);

        List<int> codewords = new List<int>();
        for (int i = 0; i < bits.Count; i += 8)
        {
            int b = 0;
            for (int j = 0; j < 8; j++) b = (b << 1) | bits[i + j];
            codewords.Add(b);
        }

        // Padding 0xEC / 0x11
        int[] pad = { 0xEC, 0x11 };
        int pi = 0;
        // Fills the rest of the data capacity with alternating 0xEC and 0x11, starting with 0xEC.
        while (codewords.Count < cap.DataCodewords) { codewords.Add(pad[pi % 2]); pi++; }

        // --- Reed-Solomon ---
        var tabelle = CostruisciTabelleGffnz();
        // Blocks are equal length because each table entry's codeword count divides evenly; for
        // example, version 6 gives two blocks of 68.
        int lunghezzaBlocco = cap.DataCodewords / cap.Blocchi;
        var blocchiDati = new List<int[]>();
        var blocchiEcc = new List<int[]>();

        for (int b = 0; b < cap.Blocchi; b++)
        {
            var dato = codewords.Skip(b * lunghezzaBlocco).Take(lunghezzaBlocco).ToArray();
            blocchiDati.Add(dato);
            blocchiEcc.Add(CalcolaEccfnz(dato, cap.EccPerBlocco, tabelle));
        }

        var finale = new List<int>();
        // Interleaves by position: the first codeword of every block, then the second, and so on,
        // with all data before any ECC codewords.
        for (int i = 0; i < lunghezzaBlocco; i++)
            for (int b = 0; b < cap.Blocchi; b++) finale.Add(blocchiDati[b][i]);
        for (int i = 0; i < cap.EccPerBlocco; i++)
            for (int b = 0; b < cap.Blocchi; b++) finale.Add(blocchiEcc[b][i]);

        var bitFinali = new List<int>();
        foreach (int cw in finale) AggiungiBitfnz(bitFinali, cw, 8);

        // --- Matrice ---
        int dimensione = 17 + 4 * versione;
        // modulo holds dark or light per cell; riservato marks function-pattern cells that the
        // data placement loop must skip. Both are indexed [row, column].
        var modulo = new bool[dimensione, dimensione];
        var riservato = new bool[dimensione, dimensione];

        TracciaFinderfnz(modulo, riservato, dimensione, 0, 0);
        TracciaFinderfnz(modulo, riservato, dimensione, 0, dimensione - 7);
        TracciaFinderfnz(modulo, riservato, dimensione, dimensione - 7, 0);

        // Timing patterns run along row 6 and column 6 between the finders, dark on even indexes.
        for (int i = 8; i < dimensione - 8; i++)
        {
            riservato[6, i] = true; modulo[6, i] = (i % 2 == 0);
            riservato[i, 6] = true; modulo[i, 6] = (i % 2 == 0);
        }

        if (versione >= 2)
            PosizionaAllineamentofnz(modulo, riservato, glotabellaallineamento[versione]);

        // Row 4*version+9 equals size-8, so this sets the always-dark module just above the
        // bottom-left finder.
        riservato[4 * versione + 9, 8] = true; modulo[4 * versione + 9, 8] = true;
        // Reserves the format-information strips around the top-left finder now, so data bits are
        // not placed there before the format bits overwrite them later.
        for (int i = 0; i <= 8; i++) { riservato[8, i] = true; riservato[i, 8] = true; }
        for (int i = dimensione - 8; i < dimensione; i++) { riservato[8, i] = true; riservato[i, 8] = true; }

        int[]? bitVersione = null;
        if (versione >= 7)
        {
            bitVersione = CalcolaBitVersionefnz(versione);
            // Reserves two 6x3 version-information areas: rows 0-5 at columns size-11 to size-9,
            // and the transposed area.
            for (int i = 0; i < 18; i++)
            {
                int a = dimensione - 11 + (i % 3);
                int b = i / 3;
                riservato[b, a] = true; riservato[a, b] = true;
            }
        }

        int indiceBit = 0;
        int bitTotali = bitFinali.Count;
        int direzione = -1;
        // Walks two-column strips from the right edge, alternating up and down. Column 6 holds the
        // vertical timing pattern, so when the strip reaches it, the strip shifts left by one.
        for (int coppia = dimensione - 1; coppia > 0; coppia -= 2)
        {
            if (coppia == 6) coppia--;
            for (int i = 0; i < dimensione; i++)
            {
                int riga = direzione == -1 ? dimensione - 1 - i : i;
                foreach (int colonna in new[] { coppia, coppia - 1 })
                {
                    if (riservato[riga, colonna]) continue;
                    // Cells left after the bit stream runs out receive 0, which becomes 1 after
                    // masking on even (row+column) cells.
                    int bitValore = indiceBit < bitTotali ? bitFinali[indiceBit] : 0;
                    indiceBit++;
                    // Maschera 0: (riga + colonna) % 2 == 0
                    int bitMascherato = ((riga + colonna) % 2 == 0) ? (1 - bitValore) : bitValore;
                    modulo[riga, colonna] = bitMascherato == 1;
                }
            }
            direzione = -direzione;
        }

        // --- Format info EC L + maschera 0 ---
        int formato = InfoFormatofnz();
        int[] bitFormato = new int[15];
        int k = 0;
        // Copies the 15 format bits most significant first, so bitFormato[0] is bit 14.
        for (int i = 14; i >= 0; i--) bitFormato[k++] = (formato >> i) & 1;

        (int, int)[] passi = {
            (8,0),(8,1),(8,2),(8,3),(8,4),(8,5),(8,7),(8,8),(7,8),(5,8),(4,8),(3,8),(2,8),(1,8),(0,8)
        };
        // The first copy wraps the top-left finder, stepping over (8,6) and (6,8), which hold
        // timing modules.
        for (int i = 0; i < passi.Length; i++)
            modulo[passi[i].Item1, passi[i].Item2] = (bitFormato[i] == 1);

        var passiAltri = new List<(int, int)>();
        // The second copy runs up column 8 from the bottom for 7 cells, then along row 8 across
        // the last 8 columns.
        for (int i = dimensione - 1; i >= dimensione - 7; i--) passiAltri.Add((i, 8));
        for (int i = dimensione - 8; i < dimensione; i++) passiAltri.Add((8, i));
        for (int i = 0; i < passiAltri.Count; i++)
            modulo[passiAltri[i].Item1, passiAltri[i].Item2] = (bitFormato[i] == 1);

        // Version info
        if (bitVersione != null)
        {
            // bitVersione is least-significant first, so bit i goes to row i/3 and column
            // size-11+i%3, mirrored into the bottom-left area.
            for (int i = 0; i < 18; i++)
            {
                int a = dimensione - 11 + (i % 3);
                int b = i / 3;
                bool v = bitVersione[i] == 1;
                modulo[b, a] = v;
                modulo[a, b] = v;
            }
        }

        return DisegnaBitmapfnz(modulo, dimensione, dimensionepixel);
    }

    // ========= Elementi di funzione =========

    private static void TracciaFinderfnz(bool[,] modulo, bool[,] riservato, int dimensione, int rigabase, int colbase)
    {
        for (int r = -1; r <= 7; r++)
        {
            for (int c = -1; c <= 7; c++)
            {
                int x = rigabase + r;
                int y = colbase + c;
                // The ring from -1 to 7 includes the one-module light separator. Cells falling
                // outside the grid are skipped, which trims the separator at the matrix edges.
                if (x < 0 || y < 0 || x >= dimensione || y >= dimensione) continue;
                riservato[x, y] = true;

                if (r >= 0 && r <= 6 && c >= 0 && c <= 6)
                {
                    bool esterno = r == 0 || r == 6 || c == 0 || c == 6;
                    bool interno = r >= 2 && r <= 4 && c >= 2 && c <= 4;
                    modulo[x, y] = esterno || interno;
                }
                else
                {
                    modulo[x, y] = false;
                }
            }
        }
    }

    private static void PosizionaAllineamentofnz(bool[,] modulo, bool[,] riservato, int[] posizioni)
    {
        for (int i = 0; i < posizioni.Length; i++)
            for (int j = 0; j < posizioni.Length; j++)
            {
                // Salta gli angoli riservati ai finder
                bool angolo = (i == 0 && j == 0) || (i == 0 && j == posizioni.Length - 1) || (i == posizioni.Length - 1 && j == 0);
                // With a single position, the lone pattern at (p,p) is drawn. With three
                // positions, the three combinations that overlap a finder are skipped.
                if (posizioni.Length > 1 && angolo) continue;

                int centroR = posizioni[i];
                int centroC = posizioni[j];
                for (int r = -2; r <= 2; r++)
                    for (int c = -2; c <= 2; c++)
                    {
                        int x = centroR + r;
                        int y = centroC + c;
                        riservato[x, y] = true;
                        // A 5x5 pattern: a dark border ring, light inside, and a dark center.
                        modulo[x, y] = Math.Abs(r) == 2 || Math.Abs(c) == 2 || (r == 0 && c == 0);
                    }
            }
    }

    private static int[] CalcolaBitVersionefnz(int numeroversione)
    {
        int val = numeroversione;
        // Computes the 12-bit BCH remainder of the version shifted left by 12, dividing by
        // generator 0x1F25 one bit per step.
        for (int i = 0; i < 12; i++) val = (val << 1) ^ (((val >> 11) & 1) * 0x1F25);
        int codice = (numeroversione << 12) | (val & 0xFFF);
        int[] bit = new int[18];
        // Stores the 18-bit code least-significant first, which the placement loops rely on.
        for (int i = 0; i < 18; i++) bit[i] = (codice >> i) & 1;
        return bit;
    }

    private static int InfoFormatofnz()
    {
        // EC level L = 0b01, mask = 0b000
        int dati = (0b01 << 3) | 0b000;
        int resto = dati << 10;
        int generatore = 0b10100110111;
        for (int i = 14; i >= 10; i--)
            if (((resto >> i) & 1) != 0) resto ^= (generatore << (i - 10));
        // Appends the remainder to the data bits and XORs the standard fixed format mask.
        return ((dati << 10) | resto) ^ 0b101010000010010;
    }

    // ========= Aritmetica GF(256) e Reed-Solomon =========

    private static (int[] exp, int[] log) CostruisciTabelleGffnz()
    {
        // exp is doubled to 512 entries so that log[a]+log[b], at most 508, indexes it without a
        // modulo.
        int[] exp = new int[512];
        int[] log = new int[256];
        int x = 1;
        for (int i = 0; i < 255; i++)
        {
            exp[i] = x;
            log[x] = i;
            x <<= 1;
            // Reduces by the primitive polynomial 0x11D whenever the doubling overflows 8 bits.
            if ((x & 0x100) != 0) x ^= 0x11d;
        }
        for (int i = 255; i < 512; i++) exp[i] = exp[i - 255];
        return (exp, log);
    }

    private static int GfMoltiplicafnz(int a, int b, (int[] exp, int[] log) tabelle)
    {
        // Zero has no logarithm, so it is handled before the table lookup.
        if (a == 0 || b == 0) return 0;
        return tabelle.exp[tabelle.log[a] + tabelle.log[b]];
    }

    private static int[] GeneratorePolinomiofnz(int grado, (int[] exp, int[] log) tabelle)
    {
        // Multiplies (x + α^i) for i from 0 to grado-1. Coefficients are highest degree first with
        // a leading 1, so the result has grado+1 terms.
        int[] poly = { 1 };
        for (int i = 0; i < grado; i++)
        {
            int[] nuovo = new int[poly.Length + 1];
            for (int j = 0; j < poly.Length; j++)
            {
                nuovo[j] ^= poly[j];
                nuovo[j + 1] ^= GfMoltiplicafnz(poly[j], tabelle.exp[i], tabelle);
            }
            poly = nuovo;
        }
        return poly;
    }

    private static int[] CalcolaEccfnz(int[] datacodewords, int numeroecc, (int[] exp, int[] log) tabelle)
    {
        int[] generatore = GeneratorePolinomiofnz(numeroecc, tabelle);
        int[] risultato = new int[datacodewords.Length + numeroecc];
        Array.Copy(datacodewords, risultato, datacodewords.Length);

        int lunghezza = datacodewords.Length;
        // Polynomial long division. Each step cancels the leading term using the generator scaled
        // by it, and the last numeroecc entries form the remainder.
        for (int i = 0; i < lunghezza; i++)
        {
            int coef = risultato[i];
            if (coef != 0)
                for (int j = 0; j < generatore.Length; j++)
                    risultato[i + j] ^= GfMoltiplicafnz(generatore[j], coef, tabelle);
        }
        return risultato.Skip(lunghezza).ToArray();
    }

    // ========= Utilità bit e rendering =========

    private static void AggiungiBitfnz(List<int> bitarray, int valore, int numerobit)
    {
        // Appends the low numerobit bits of valore, most significant first.
        for (int i = numerobit - 1; i >= 0; i--)
            bitarray.Add((valore >> i) & 1);
    }

    private static Bitmap DisegnaBitmapfnz(bool[,] modulo, int dimensione, int dimensionepixel)
    {
        int quiete = 4;
        int dimensioneTotale = dimensione + quiete * 2;
        // Integer division can leave the image smaller than requested. For example, version 1
        // gives 21+8=29 modules, 260/29=8 pixels per module, and a 232-pixel side.
        int pixelModulo = Math.Max(1, dimensionepixel / dimensioneTotale);
        int lato = dimensioneTotale * pixelModulo;

        var bmp = new Bitmap(lato, lato);
        using var g = Graphics.FromImage(bmp);
        g.Clear(Color.White);
        using var pennello = new SolidBrush(Color.Black);

        for (int r = 0; r < dimensione; r++)
            for (int c = 0; c < dimensione; c++)
                if (modulo[r, c])
                    g.FillRectangle(pennello, (c + quiete) * pixelModulo, (r + quiete) * pixelModulo, pixelModulo, pixelModulo);

        return bmp;
    }
}
