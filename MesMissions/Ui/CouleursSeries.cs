namespace MesMissions.Ui;

/// <summary>
/// Les couleurs des séries d'un graphique ou d'un planning : une par rang, bien distinctes les
/// unes des autres et lisibles sur les surfaces claires du thème.
/// </summary>
public static class CouleursSeries
{
    private static readonly Color[] Base =
    [
        Color.FromArgb(0x1E, 0x5F, 0xA8), // bleu
        Color.FromArgb(0xE0, 0x7A, 0x1F), // orange
        Color.FromArgb(0x2E, 0x8B, 0x57), // vert
        Color.FromArgb(0x8E, 0x44, 0xAD), // violet
        Color.FromArgb(0xC0, 0x39, 0x2B), // brique
        Color.FromArgb(0x16, 0x9A, 0xB0), // cyan
        Color.FromArgb(0xB8, 0x86, 0x0B), // ocre
        Color.FromArgb(0xD6, 0x33, 0x84), // rose
        Color.FromArgb(0x5D, 0x6D, 0x7E), // ardoise
        Color.FromArgb(0x6B, 0x8E, 0x23), // olive
    ];

    /// <summary>
    /// La couleur du rang donné (0 = première série). Au-delà de la palette, les couleurs
    /// reviennent, éclaircies à chaque tour pour rester distinctes.
    /// </summary>
    public static Color Couleur(int rang)
    {
        int n = Base.Length;
        // The double modulo keeps the index in range for negative ranks: −1 gives 9.
        int index = ((rang % n) + n) % n;
        // Ranks 10–19 are lightened by 0.25 and ranks 20–29 by 0.5. From rank 30 on, the
        // lightening stays at 0.6, so colours repeat exactly. Integer division rounds toward zero,
        // so ranks −1 to −9 still count as the first round.
        int tour = Math.Abs(rang / n);
        if (tour == 0)
        {
            return Base[index];
        }

        double eclaircissement = Math.Min(0.6, 0.25 * tour);
        return Palette.Melanger(Base[index], Color.White, eclaircissement);
    }
}
