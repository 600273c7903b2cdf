namespace MesMissions.Ui;

/// <summary>
/// Dessin des icônes des boutons et du cadenas.
///
/// Aucun lien externe n'est chargé : chaque icône est tracée avec
/// GraphicsPath. Elles s'adaptent donc à toutes les résolutions, et
/// prennent la couleur demandée à chaque dessin.
/// </summary>
public static class Icones
{
    /// <summary>Taille de base en pixels pour les boutons.</summary>
    public const int Taille = 20;

    /// <summary>
    /// Dessine l'icône dans la zone donnée (carrée de préférence).
    /// Le centrage est fait sur la plus petite dimension de la zone.
    /// </summary>
    public static void Dessiner(Graphics graphiques, Icone icone,
        RectangleF zone, Color couleur, Color couleurFond)
    {
        // This returns before Save, so nothing needs restoring for Aucune.
        if (icone == Icone.Aucune) return;

        // Saving the whole state lets each routine change settings freely. Restore at the end
        // hands the caller back its own smoothing mode.
        var sauvegarde = graphiques.Save();
        graphiques.SmoothingMode =
            System.Drawing.Drawing2D.SmoothingMode.AntiAlias;

        // With no default branch, a value not listed draws nothing, but the state is still
        // restored.
        switch (icone)
        {
            case Icone.Cadenas:
                DessinerCadenas(graphiques, zone, couleur, couleurFond);
                break;
            case Icone.Reglages:
                DessinerReglages(graphiques, zone, couleur, couleurFond);
                break;
            case Icone.Mallette:
                DessinerMallette(graphiques, zone, couleur, couleurFond);
                break;
            case Icone.Historique:
                DessinerHistorique(graphiques, zone, couleur);
                break;
            case Icone.Contact:
                DessinerContact(graphiques, zone, couleur);
                break;
            case Icone.Calendrier:
                DessinerCalendrier(graphiques, zone, couleur);
                break;
            case Icone.Alerte:
                DessinerAlerte(graphiques, zone, couleur, couleurFond);
                break;
            case Icone.Liste:
                DessinerListe(graphiques, zone, couleur);
                break;
            case Icone.Euro:
                DessinerEuro(graphiques, zone, couleur);
                break;
            case Icone.Etiquette:
                DessinerEtiquette(graphiques, zone, couleur, couleurFond);
                break;
            case Icone.Crayon:
                DessinerCrayon(graphiques, zone, couleur);
                break;
            case Icone.Document:
                DessinerDocument(graphiques, zone, couleur);
                break;
            case Icone.Ia:
                DessinerIa(graphiques, zone, couleur);
                break;
            case Icone.Telephone:
                DessinerTelephone(graphiques, zone, couleur);
                break;
            case Icone.Releve:
                DessinerReleve(graphiques, zone, couleur);
                break;
        }

        graphiques.Restore(sauvegarde);
    }

    // -- Les icônes ne dépendent pas de la langue : aucune chaîne ici. --

    /// <summary>Cadenas fermé.</summary>
    private static void DessinerCadenas(Graphics graphiques, RectangleF zone,
        Color couleur, Color couleurFond)
    {
        // Every icon is drawn in the largest centred square of the zone. Example: a 40 × 24 zone
        // gives cote 24, shifted 8 px to the right with no vertical shift.
        float cote = Math.Min(zone.Width, zone.Height);
        float x = zone.X + (zone.Width  - cote) / 2f;
        float y = zone.Y + (zone.Height - cote) / 2f;
        // The floor keeps strokes visible at small sizes. At cote 20 the pen is 2 px; at cote 10
        // it would be 1 px and is raised to 1.4.
        float epaisseur = Math.Max(1.4f, cote * 0.1f);

        // Corps du cadenas.
        var corps = new RectangleF(
            x + cote * 0.16f, y + cote * 0.44f,
            cote * 0.68f, cote * 0.44f);
        using (var trajet = Dessin.RectangleArrondi(corps, cote * 0.1f))
        using (var pinceau = new SolidBrush(couleur))
            graphiques.FillPath(pinceau, trajet);

        // Anse.
        var anse = new RectangleF(
            x + cote * 0.28f, y + cote * 0.14f,
            cote * 0.44f, cote * 0.46f);
        using (var stylo = new Pen(couleur, epaisseur)
        {
            StartCap = System.Drawing.Drawing2D.LineCap.Round,
            EndCap   = System.Drawing.Drawing2D.LineCap.Round
        })
            graphiques.DrawArc(stylo, anse, 180f, 180f);

        // Trou de la serrure, pour donner l'air d'un vrai cadenas.
        float ecartement = cote * 0.16f;
        // The hole is centred horizontally in the body and placed 28% down from its top. It is
        // drawn after the body so it sits on top of it.
        var trou = new RectangleF(
            corps.X + (corps.Width - ecartement) / 2f,
            corps.Y + corps.Height * 0.28f,
            ecartement, ecartement);
        using (var pinceau = new SolidBrush(couleurFond))
            graphiques.FillEllipse(pinceau, trou);
    }

    /// <summary>Glissières de réglage.</summary>
    private static void DessinerReglages(Graphics graphiques, RectangleF zone,
        Color couleur, Color couleurFond)
    {
        float cote = Math.Min(zone.Width, zone.Height);
        float x = zone.X + (zone.Width  - cote) / 2f;
        float y = zone.Y + (zone.Height - cote) / 2f;
        float epaisseur = Math.Max(1.4f, cote * 0.09f);
        float rayon = cote * 0.13f;

        // Trois glissières, chacune avec son curseur.
        float[] positions = [0.24f, 0.5f, 0.76f];
        // positions are vertical fractions of cote and curseurs are horizontal ones. They pair by
        // index and the loop runs three times, so both arrays need three entries.
        float[] curseurs  = [0.66f, 0.34f, 0.6f];

        using var stylo = new Pen(couleur, epaisseur)
        {
            StartCap = System.Drawing.Drawing2D.LineCap.Round,
            EndCap   = System.Drawing.Drawing2D.LineCap.Round
        };
        using var pinceauCurseur = new SolidBrush(couleur);
        using var pinceauFond = new SolidBrush(couleurFond);

        for (int i = 0; i < 3; i++)
        {
            float ligneY = y + cote * positions[i];
            float gauche = x + cote * 0.14f;
            float droite = x + cote * 0.86f;
            graphiques.DrawLine(stylo, gauche, ligneY, droite, ligneY);

            float curseurX = x + cote * curseurs[i];
            var curseur = new RectangleF(
                curseurX - rayon, ligneY - rayon, rayon * 2f, rayon * 2f);
            graphiques.FillEllipse(pinceauCurseur, curseur);

            // Petit trou au centre du curseur : c'est ce qui le rend
            // lisible en plus petit format.
            var trou = curseur;
            // Worked: at cote 20, rayon 2.6 gives a 5.2 px knob. An epaisseur of 1.8 shrinks it by
            // 1.08 on each side, leaving a 3.04 px hole.
            trou.Inflate(-epaisseur * 0.6f, -epaisseur * 0.6f);
            graphiques.FillEllipse(pinceauFond, trou);
        }
    }

    /// <summary>Silhouette d'une fiche contact.</summary>
    private static void DessinerContact(Graphics graphiques, RectangleF zone,
        Color couleur)
    {
        float cote = Math.Min(zone.Width, zone.Height);
        float x = zone.X + (zone.Width  - cote) / 2f;
        float y = zone.Y + (zone.Height - cote) / 2f;

        using var pinceau = new SolidBrush(couleur);

        // Tête.
        float rayon = cote * 0.38f;
        // rayon is passed as both width and height, so the head is 0.38 of cote across and is
        // centred by (cote - rayon) / 2.
        graphiques.FillEllipse(pinceau,
            x + (cote - rayon) / 2f, y + cote * 0.08f, rayon, rayon);

        // Épaules : demi-ellipse dont on ne voit que le haut.
        var epaules = new RectangleF(
            x + cote * 0.12f, y + cote * 0.52f,
            cote * 0.76f, cote * 0.6f);
        // A start of 180 and a sweep of 180 keep only the upper half. The ellipse reaches 1.12 of
        // cote, outside the square, but the visible part ends at 0.82.
        graphiques.FillPie(pinceau,
            epaules.X, epaules.Y, epaules.Width, epaules.Height,
            180f, 180f);
    }

    /// <summary>Horloge avec une flèche de retour, pour l'historique.</summary>
    private static void DessinerHistorique(Graphics graphiques, RectangleF zone,
        Color couleur)
    {
        float cote = Math.Min(zone.Width, zone.Height);
        float x = zone.X + (zone.Width  - cote) / 2f;
        float y = zone.Y + (zone.Height - cote) / 2f;
        float epaisseur = Math.Max(1.4f, cote * 0.1f);

        var cadran = new RectangleF(
            x + cote * 0.12f, y + cote * 0.12f,
            cote * 0.76f, cote * 0.76f);
        var centre = new PointF(cadran.X + cadran.Width / 2f,
                                cadran.Y + cadran.Height / 2f);
        float rayon = cadran.Width / 2f;

        using var stylo = new Pen(couleur, epaisseur)
        {
            StartCap = System.Drawing.Drawing2D.LineCap.Round,
            EndCap   = System.Drawing.Drawing2D.LineCap.Round,
            LineJoin = System.Drawing.Drawing2D.LineJoin.Round
        };

        // Le contour tracé sans le segment gauche : c'est ce qui
        // donne l'allure de retour en arrière.
        graphiques.DrawArc(stylo, cadran, 250f, 290f);

        // Pointe de la flèche à l'extrémité du tracé.
        var extremite = new PointF(centre.X - rayon, centre.Y);
        // GDI+ angles run clockwise from the right. The arc goes from 250° to 540°, which is 180°,
        // so it ends at the left point of the dial, where extremite sits. The 70° gap lies between
        // 180° and 250°, in the upper left.
        float cote_pointe = cote * 0.2f;
        using (var pinceau = new SolidBrush(couleur))
            graphiques.FillPolygon(pinceau, new[]
            {
                new PointF(extremite.X, extremite.Y + cote_pointe * 0.55f),
                new PointF(extremite.X - cote_pointe * 0.55f,
                           extremite.Y - cote_pointe * 0.35f),
                new PointF(extremite.X + cote_pointe * 0.55f,
                           extremite.Y - cote_pointe * 0.35f)
            });

        // Aiguilles de l'horloge, au centre.
        graphiques.DrawLine(stylo, centre,
            new PointF(centre.X, centre.Y - rayon * 0.5f));
        graphiques.DrawLine(stylo, centre,
            new PointF(centre.X + rayon * 0.42f, centre.Y));
    }

    /// <summary>Serviette posée, poignée au-dessus.</summary>
    private static void DessinerMallette(Graphics graphiques, RectangleF zone,
        Color couleur, Color couleurFond)
    {
        float cote = Math.Min(zone.Width, zone.Height);
        float x = zone.X + (zone.Width  - cote) / 2f;
        float y = zone.Y + (zone.Height - cote) / 2f;
        float epaisseur = Math.Max(1.4f, cote * 0.085f);

        // Poignée : arc ouvert vers le bas.
        var poignee = new RectangleF(
            x + cote * 0.32f, y + cote * 0.1f,
            cote * 0.36f, cote * 0.32f);
        using (var stylo = new Pen(couleur, epaisseur)
        {
            StartCap = System.Drawing.Drawing2D.LineCap.Round,
            EndCap   = System.Drawing.Drawing2D.LineCap.Round
        })
            graphiques.DrawArc(stylo, poignee, 180f, 180f);

        // Corps.
        var corps = new RectangleF(
            x + cote * 0.06f, y + cote * 0.3f,
            cote * 0.88f, cote * 0.56f);
        using (var trajet = Dessin.RectangleArrondi(corps, cote * 0.11f))
        using (var pinceau = new SolidBrush(couleur))
            graphiques.FillPath(pinceau, trajet);

        // Fermoir : on évide un rectangle au milieu pour qu'il se
        // voie. La couleur d'évidement est celle du fond.
        float milieu = corps.Y + corps.Height * 0.34f;
        // The band is cut after the body is filled, otherwise the fill would cover it. It spans
        // the full body width and is 0.085 of cote tall.
        Evider(graphiques,
            new RectangleF(corps.X, milieu,
                           corps.Width, cote * 0.085f),
            couleurFond);

        // The tab is drawn after the band so it covers it. It runs from milieu − 0.055 to milieu +
        // 0.14, straddling the band.
        var languette = new RectangleF(
            x + cote * 0.42f, milieu - cote * 0.055f,
            cote * 0.16f, cote * 0.195f);
        using (var trajet = Dessin.RectangleArrondi(languette,
                                                    cote * 0.035f))
        using (var pinceau = new SolidBrush(couleur))
            graphiques.FillPath(pinceau, trajet);
    }

    /// <summary>Agenda, pour les dates de suite.</summary>
    private static void DessinerCalendrier(Graphics graphiques, RectangleF zone,
        Color couleur)
    {
        float cote = Math.Min(zone.Width, zone.Height);
        float x = zone.X + (zone.Width  - cote) / 2f;
        float y = zone.Y + (zone.Height - cote) / 2f;
        float epaisseur = Math.Max(1.4f, cote * 0.085f);

        using var stylo = new Pen(couleur, epaisseur)
        {
            StartCap = System.Drawing.Drawing2D.LineCap.Round,
            EndCap   = System.Drawing.Drawing2D.LineCap.Round,
            LineJoin = System.Drawing.Drawing2D.LineJoin.Round
        };
        using var pinceau = new SolidBrush(couleur);

        // Anneaux.
        graphiques.DrawLine(stylo,
            x + cote * 0.3f, y + cote * 0.08f,
            x + cote * 0.3f, y + cote * 0.24f);
        graphiques.DrawLine(stylo,
            x + cote * 0.7f, y + cote * 0.08f,
            x + cote * 0.7f, y + cote * 0.24f);

        // Plaque.
        var plaque = new RectangleF(
            x + cote * 0.1f, y + cote * 0.18f,
            cote * 0.8f, cote * 0.72f);
        using (var trajet = Dessin.RectangleArrondi(plaque, cote * 0.1f))
            graphiques.DrawPath(stylo, trajet);

        // Séparation d'en-tête.
        graphiques.DrawLine(stylo,
            plaque.X, plaque.Y + plaque.Height * 0.3f,
            plaque.Right, plaque.Y + plaque.Height * 0.3f);

        // Un point pour marquer une date du jour.
        var point = new RectangleF(
            plaque.X + plaque.Width * 0.2f,
            plaque.Y + plaque.Height * 0.5f,
            plaque.Width * 0.24f, plaque.Height * 0.24f);
        graphiques.FillRectangle(pinceau, point);
    }

    /// <summary>Triangle d'avertissement.</summary>
    private static void DessinerAlerte(Graphics graphiques, RectangleF zone,
        Color couleur, Color couleurFond)
    {
        float cote = Math.Min(zone.Width, zone.Height);
        float x = zone.X + (zone.Width  - cote) / 2f;
        float y = zone.Y + (zone.Height - cote) / 2f;

        using (var pinceau = new SolidBrush(couleur))
            graphiques.FillPolygon(pinceau, new[]
            {
                new PointF(x + cote * 0.5f, y + cote * 0.1f),
                new PointF(x + cote * 0.94f, y + cote * 0.86f),
                new PointF(x + cote * 0.06f, y + cote * 0.86f)
            });

        // Point d'exclamation, évidé pour qu'il se voie, avec un
        // point plus petit que le grand trait.
        Evider(graphiques, new RectangleF(
            x + cote * 0.44f, y + cote * 0.38f,
            cote * 0.12f, cote * 0.24f), couleurFond);
        // Both holes are 0.12 wide starting at 0.44, so they are centred under the apex at 0.5.
        // The bar runs from 0.38 to 0.62 and the dot from 0.68 to 0.78, leaving a 0.06 gap between
        // them.
        Evider(graphiques, new RectangleF(
            x + cote * 0.44f, y + cote * 0.68f,
            cote * 0.12f, cote * 0.1f), couleurFond);
    }

    /// <summary>Crayon couché, pointe en bas à gauche.</summary>
    private static void DessinerCrayon(Graphics graphiques,
                                       RectangleF zone, Color couleur)
    {
        float cote  = Math.Min(zone.Width, zone.Height);
        float gauche = zone.X + (zone.Width  - cote) / 2f;
        float haut   = zone.Y + (zone.Height - cote) / 2f;

        // Point maps fractions of the square to pixels, so shape coordinates stay between 0 and 1
        // whatever the zone.
        PointF Point(float x, float y) =>
            new(gauche + cote * x, haut + cote * y);

        // Le corps du crayon.
        using (var pinceau = new SolidBrush(couleur))
        {
            // The tip's two upper corners sit 0.03 lower and 0.03 further left than the body's
            // corners, leaving a thin gap along the diagonal.
            graphiques.FillPolygon(pinceau,
            [
                Point(0.12f, 0.64f),
                Point(0.68f, 0.08f),
                Point(0.92f, 0.32f),
                Point(0.36f, 0.88f)
            ]);

            // La pointe, dans la même couleur : un triangle suffit
            // à la suggérer.
            graphiques.FillPolygon(pinceau,
            [
                Point(0.33f, 0.91f),
                Point(0.09f, 0.67f),
                Point(0.04f, 0.96f)
            ]);
        }
    }

    /// <summary>Feuille avec un coin replié.</summary>
    private static void DessinerDocument(Graphics graphiques,
                                         RectangleF zone, Color couleur)
    {
        float cote  = Math.Min(zone.Width, zone.Height);
        float gauche = zone.X + (zone.Width  - cote) / 2f;
        float haut   = zone.Y + (zone.Height - cote) / 2f;
        float epaisseur = Math.Max(1.2f, cote * 0.08f);

        PointF Point(float x, float y) =>
            new(gauche + cote * x, haut + cote * y);

        using var stylo = new Pen(couleur, epaisseur)
        {
            StartCap = System.Drawing.Drawing2D.LineCap.Round,
            EndCap   = System.Drawing.Drawing2D.LineCap.Round,
            LineJoin = System.Drawing.Drawing2D.LineJoin.Round
        };

        // Le contour de la feuille avec son coin replié en haut à droite.
        graphiques.DrawPolygon(stylo,
        [
            Point(0.2f, 0.08f),
            Point(0.6f, 0.08f),
            Point(0.8f, 0.28f),
            Point(0.8f, 0.92f),
            Point(0.2f, 0.92f)
        ]);
        // The fold shares the points (0.6, 0.08) and (0.8, 0.28) with the outline, so its strokes
        // meet the cut corner exactly. DrawPolygon above closes the outline back to its first
        // point.
        graphiques.DrawLines(stylo,
        [
            Point(0.6f, 0.08f),
            Point(0.6f, 0.28f),
            Point(0.8f, 0.28f)
        ]);

        // Les lignes du texte.
        graphiques.DrawLine(stylo, Point(0.34f, 0.52f), Point(0.66f, 0.52f));
        graphiques.DrawLine(stylo, Point(0.34f, 0.72f), Point(0.66f, 0.72f));
    }

    /// <summary>Étincelle, pour la génération de texte.</summary>
    private static void DessinerIa(Graphics graphiques,
                                    RectangleF zone, Color couleur)
    {
        float cote  = Math.Min(zone.Width, zone.Height);
        float gauche = zone.X + (zone.Width  - cote) / 2f;
        float haut   = zone.Y + (zone.Height - cote) / 2f;

        using var pinceau = new SolidBrush(couleur);

        // Chaque étoile a quatre pointes longues séparées par des
        // creux courts : ça donne l'effet scintillement.
        void Etoile(float cx, float cy, float rayon)
        {
            var centre = new PointF(gauche + cote * cx,
                                    haut   + cote * cy);
            float longueur = cote * rayon;
            float court = longueur * 0.28f;
            // The eight points alternate between long tips on the axes and short inner corners on
            // the diagonals, at 0.28 of the tip length.
            graphiques.FillPolygon(pinceau,
            [
                new PointF(centre.X, centre.Y - longueur),
                new PointF(centre.X + court, centre.Y - court),
                new PointF(centre.X + longueur,  centre.Y),
                new PointF(centre.X + court, centre.Y + court),
                new PointF(centre.X, centre.Y + longueur),
                new PointF(centre.X - court, centre.Y + court),
                new PointF(centre.X - longueur,  centre.Y),
                new PointF(centre.X - court, centre.Y - court)
            ]);
        }

        // Worked: at cote 20 the large star reaches 7.6 px with 2.128 px inner corners. It spans
        // 0.02 to 0.78 across and 0.2 to 0.96 down; the small star spans 0.6 to 0.96 and 0.04 to
        // 0.40, so both stay inside the square.
        Etoile(0.4f, 0.58f, 0.38f);
        Etoile(0.78f, 0.22f, 0.18f);
    }

    /// <summary>Combiné de téléphone.</summary>
    private static void DessinerTelephone(Graphics graphiques,
                                           RectangleF zone, Color couleur)
    {
        float cote  = Math.Min(zone.Width, zone.Height);
        float gauche = zone.X + (zone.Width  - cote) / 2f;
        float haut   = zone.Y + (zone.Height - cote) / 2f;
        float epaisseur = Math.Max(1.2f, cote * 0.08f);

        // Corps du combiné debout, arrondi.
        var corps = new RectangleF(
            gauche + cote * 0.27f, haut + cote * 0.08f,
            cote * 0.46f, cote * 0.84f);

        using var stylo = new Pen(couleur, epaisseur)
        {
            StartCap = System.Drawing.Drawing2D.LineCap.Round,
            EndCap   = System.Drawing.Drawing2D.LineCap.Round
        };

        using (var chemin = Dessin.RectangleArrondi(corps, cote * 0.1f))
            graphiques.DrawPath(stylo, chemin);

        // Court trait en bas de l'écran.
        graphiques.DrawLine(stylo,
            gauche + cote * 0.43f, haut + cote * 0.78f,
            gauche + cote * 0.57f, haut + cote * 0.78f);
    }

    /// <summary>Flèche pointant vers le bas dans un bac, pour la
    /// réception d'un relevé.</summary>
    private static void DessinerReleve(Graphics graphiques,
                                       RectangleF zone, Color couleur)
    {
        float cote  = Math.Min(zone.Width, zone.Height);
        float gauche = zone.X + (zone.Width  - cote) / 2f;
        float haut   = zone.Y + (zone.Height - cote) / 2f;

        PointF Point(float x, float y) =>
            new(gauche + cote * x, haut + cote * y);

        float epaisseur = Math.Max(1.4f, cote * 0.1f);
        // The shaft ends at 0.6 and the V's apex is at 0.62, so the point covers the end of the
        // shaft. The tray has no top segment and stays open.
        using var stylo = new Pen(couleur, epaisseur)
        {
            StartCap = System.Drawing.Drawing2D.LineCap.Round,
            EndCap   = System.Drawing.Drawing2D.LineCap.Round,
            LineJoin = System.Drawing.Drawing2D.LineJoin.Round
        };

        // Trait vertical de la flèche.
        graphiques.DrawLine(stylo, Point(0.5f, 0.1f), Point(0.5f, 0.6f));

        // Pointe en V, pointée vers le bas.
        graphiques.DrawLines(stylo,
        [
            Point(0.3f, 0.42f),
            Point(0.5f, 0.62f),
            Point(0.7f, 0.42f)
        ]);

        // Bac de réception en dessous.
        graphiques.DrawLines(stylo,
        [
            Point(0.14f, 0.64f),
            Point(0.14f, 0.88f),
            Point(0.86f, 0.88f),
            Point(0.86f, 0.64f)
        ]);
    }

    /// <summary>Trois lignes avec leurs points, pour les actions à cocher.</summary>
    private static void DessinerListe(Graphics graphiques, RectangleF zone,
        Color couleur)
    {
        float cote = Math.Min(zone.Width, zone.Height);
        float x = zone.X + (zone.Width  - cote) / 2f;
        float y = zone.Y + (zone.Height - cote) / 2f;
        float epaisseur = Math.Max(1.4f, cote * 0.1f);

        using var stylo = new Pen(couleur, epaisseur)
        {
            StartCap = System.Drawing.Drawing2D.LineCap.Round,
            EndCap   = System.Drawing.Drawing2D.LineCap.Round
        };
        using var pinceau = new SolidBrush(couleur);

        for (int i = 0; i < 3; i++)
        {
            // Rows fall at 0.22, 0.50 and 0.78 of cote.
            float ligneY = y + cote * (0.22f + i * 0.28f);
            var point = new RectangleF(
                x + cote * 0.1f, ligneY - cote * 0.07f,
                cote * 0.15f, cote * 0.15f);
            graphiques.FillRectangle(pinceau, point);
            graphiques.DrawLine(stylo,
                x + cote * 0.38f, ligneY, x + cote * 0.9f, ligneY);
        }
    }

    /// <summary>Symbole de l'euro.</summary>
    private static void DessinerEuro(Graphics graphiques, RectangleF zone,
        Color couleur)
    {
        float cote = Math.Min(zone.Width, zone.Height);
        float x = zone.X + (zone.Width  - cote) / 2f;
        float y = zone.Y + (zone.Height - cote) / 2f;
        float epaisseur = Math.Max(1.4f, cote * 0.11f);

        using var stylo = new Pen(couleur, epaisseur)
        {
            StartCap = System.Drawing.Drawing2D.LineCap.Round,
            EndCap   = System.Drawing.Drawing2D.LineCap.Round
        };

        // Arc ouvert vers la droite.
        var arc = new RectangleF(
            x + cote * 0.22f, y + cote * 0.12f,
            cote * 0.64f, cote * 0.76f);
        // The arc runs from 40° to 320°, so its 80° gap is centred on the right side and opens the
        // C.
        graphiques.DrawArc(stylo, arc, 40f, 280f);

        // Les deux barres traversantes.
        graphiques.DrawLine(stylo,
            x + cote * 0.08f, y + cote * 0.4f,
            x + cote * 0.66f, y + cote * 0.4f);
        graphiques.DrawLine(stylo,
            x + cote * 0.08f, y + cote * 0.6f,
            x + cote * 0.6f, y + cote * 0.6f);
    }

    /// <summary>Étiquette de prix avec son petit rond.</summary>
    private static void DessinerEtiquette(Graphics graphiques, RectangleF zone,
        Color couleur, Color couleurFond)
    {
        float cote = Math.Min(zone.Width, zone.Height);
        float x = zone.X + (zone.Width  - cote) / 2f;
        float y = zone.Y + (zone.Height - cote) / 2f;

        using (var pinceau = new SolidBrush(couleur))
            graphiques.FillPolygon(pinceau, new[]
            {
                new PointF(x + cote * 0.1f, y + cote * 0.16f),
                new PointF(x + cote * 0.62f, y + cote * 0.16f),
                new PointF(x + cote * 0.92f, y + cote * 0.5f),
                new PointF(x + cote * 0.62f, y + cote * 0.84f),
                new PointF(x + cote * 0.1f, y + cote * 0.84f)
            });

        float diametreTrou = cote * 0.16f;
        var trou = new RectangleF(
            x + cote * 0.24f, y + cote * 0.42f,
            diametreTrou, diametreTrou);
        var melange = graphiques.CompositingMode;
        // Same rule as Evider, applied to an ellipse: the hole only cuts through to transparency
        // in SourceCopy mode.
        if (couleurFond.A < 255)
            graphiques.CompositingMode =
                System.Drawing.Drawing2D.CompositingMode.SourceCopy;

        using (var pinceauFond = new SolidBrush(couleurFond))
            graphiques.FillEllipse(pinceauFond, trou);

        graphiques.CompositingMode = melange;
    }

    /// <summary>Repeint une zone de la couleur de fond, quel que soit ce
    /// qui est dessiné en dessous, y compris un fond transparent.</summary>
    private static void Evider(Graphics graphiques, RectangleF zone,
        Color couleurFond)
    {
        var sauvegarde = graphiques.CompositingMode;
        // With a transparent or translucent background, normal blending would change almost
        // nothing over the shape, because an alpha of 0 leaves the pixels as they are. SourceCopy
        // replaces the pixels, alpha included, so a real hole appears. With an opaque background
        // both modes give the same result.
        if (couleurFond.A < 255)
            graphiques.CompositingMode =
                System.Drawing.Drawing2D.CompositingMode.SourceCopy;

        using (var pinceau = new SolidBrush(couleurFond))
            graphiques.FillRectangle(pinceau, zone);
        // The caller's mode is put back so later fills blend normally again.
        graphiques.CompositingMode = sauvegarde;
    }

    /// <summary>
    /// Tailles habituelles d'une icône de fenêtre Windows.
    ///
    /// Une icône à plusieurs tailles laisse chaque endroit (barre des
    /// tâches, Alt-Tab, explorateur) prendre le rendu le plus proche, sans
    /// zoom qui estompe les traits.
    /// </summary>
    private static readonly int[] TaillesIcone = [16, 20, 24, 32, 48, 64, 128, 256];

    /// <summary>
    /// Crée une icône ICO à partir d'une icône dessinée, à plusieurs
    /// tailles, dans la couleur donnée.
    /// </summary>
    public static Icon CreerIcone(Icone icone, Color couleur)
    {
        // Each size is drawn at its own resolution instead of being scaled. ToList matters here:
        // Select is lazy, and the list is read three times (Count and two loops). Without it,
        // every PNG would be rendered again on each pass.
        var images = TaillesIcone.Select(taille =>
            (taille, octets: EnPng(icone, couleur, taille))).ToList();

        using var memoire = new MemoryStream();
        using (var ecriture = new BinaryWriter(memoire))
        {
            ecriture.Write((short)0);            // Réservé, toujours zéro.
            ecriture.Write((short)1);            // Type « icône ».
            ecriture.Write((short)images.Count);

            // Les entrées font seize octets chacune et précèdent les
            // données de chaque image, elles-mêmes au format PNG.
            int position = 6 + images.Count * 16;
            foreach (var (taille, octets) in images)
            {
                // An ICO entry stores the width in one byte, and 0 there means 256, since 256 does
                // not fit in a byte.
                ecriture.Write((byte)(taille >= 256 ? 0 : taille));
                // Same rule for the height. The images are square, so both bytes match.
                ecriture.Write((byte)(taille >= 256 ? 0 : taille));
                ecriture.Write((byte)0);         // Pas de palette.
                ecriture.Write((byte)0);         // Réservé.
                ecriture.Write((short)1);        // Plans de couleur.
                ecriture.Write((short)32);       // Profondeur de couleur.
                // This length and the offset below are two 4-byte ints that complete the 16-byte
                // entry: 1+1+1+1+2+2+4+4.
                ecriture.Write(octets.Length);
                ecriture.Write(position);
                position += octets.Length;
            }

            // The data must follow in the same order as the directory entries, or the offsets
            // written above point at the wrong images.
            foreach (var (_, octets) in images) ecriture.Write(octets);
            // Every byte must be in the stream before it is rewound and read back.
            ecriture.Flush();

            // Icon reads from the current position, so the stream is rewound to the ICO header
            // first.
            memoire.Position = 0;
            return new Icon(memoire);
        }
    }

    private static byte[] EnPng(Icone icone, Color couleur, int taille)
    {
        using var bitmap = new Bitmap(taille, taille);
        using (var graphiques = Graphics.FromImage(bitmap))
        {
            graphiques.SmoothingMode =
                System.Drawing.Drawing2D.SmoothingMode.AntiAlias;

            // Marge proportionnelle pour que le dessin respire, au lieu de
            // frôler les bords et d'être coupé.
            float marge = taille * 0.06f;
            // Icons are drawn on Color.Transparent, which is what makes Evider and the label hole
            // cut through to the alpha channel. Worked: the margin is 6% per side, so at 16 px it
            // is 0.96 and the zone is 14.08; at 256 px it is 15.36 and the zone is 225.28.
            Dessiner(graphiques, icone,
                new RectangleF(marge, marge,
                               taille - marge * 2, taille - marge * 2),
                couleur, Color.Transparent);
        }

        // Le format PNG préserve la transparence.
        using var memoirePng = new MemoryStream();
        // PNG keeps the alpha channel, which matches the 32-bit depth written in each ICO entry.
        bitmap.Save(memoirePng, System.Drawing.Imaging.ImageFormat.Png);
        return memoirePng.ToArray();
    }
}
