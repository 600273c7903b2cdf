namespace MesMissions.Ui;

/// <summary>
/// Pose les tailles minimales des volets d'un séparateur dès qu'il est assez grand
/// pour les recevoir.
/// </summary>
public static class Separateurs
{
    public static void DefinirMinimums(SplitContainer separateur, int volet1, int volet2)
    {
        void Appliquer()
        {
            // Once both minimums are set, later resizes do nothing.
            if (separateur.Panel1MinSize == volet1 && separateur.Panel2MinSize == volet2) return;
            var taille = separateur.Orientation == Orientation.Vertical ? separateur.Width : separateur.Height;
            // SplitContainer throws if the minimums do not fit its current size, so this waits
            // until they do.
            if (taille < volet1 + volet2 + separateur.SplitterWidth) return;
            separateur.Panel1MinSize = volet1;
            separateur.Panel2MinSize = volet2;
        }

        separateur.SizeChanged += (_, _) => Appliquer();
        Appliquer();
    }
}
