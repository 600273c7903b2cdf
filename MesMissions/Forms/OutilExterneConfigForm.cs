/*
 * Lists external tools in a read-only grid and lets the user add, edit, delete and reorder them,
 * with a status line counting how many are active. Creation and editing open
 * OutilExterneDetailForm modally and reload only on DialogResult.OK. Deletion and reordering write
 * through OutilExterneRepository and then call Recharger. Recharger re-reads all tools, rebinds
 * the grid to OutilAffiche projections and, when given an id, moves the current row back to that
 * tool. Reordering normalises the stored Ordre values to 1..n before swapping two neighbours.
 */
using MesMissions.Data;
using MesMissions.Models;
using MesMissions.Ui;
using MesMissions.Ui.Controls;

namespace MesMissions.Forms
{
    // Gestion des outils ouvrables hors du logiciel : une grille
    // Libellé / Programme / Arguments / Actif et une barre d'actions.
    public class OutilExterneConfigForm : Form
    {
        /// <summary>
        /// A single repository instance, shared by loading, deletion and reordering for the form's
        /// lifetime.
        /// </summary>
        private readonly OutilExterneRepository _depot = new();
        private readonly DataGridView _grille = new();
        private readonly Label _resume = new();

        public OutilExterneConfigForm()
        {
            Text = "Outils externes";
            Width = 900;
            Height = 560;
            MinimumSize = new System.Drawing.Size(720, 440);
            StartPosition = FormStartPosition.CenterParent;
            // The fill grid is added first, so it is docked last and fills the space left between
            // the top toolbar and the bottom status bar.
            Controls.Add(ConstruireGrille());
            Controls.Add(ConstruireBarreOutils());
            Controls.Add(ConstruireBarreEtat());
            Theme.Appliquer(this);
            // Loading waits for the Load event, so the repository is not queried while the form is
            // only being constructed.
            Load += (_, _) => Recharger();
        }

        private Control ConstruireBarreOutils()
        {
            Panel barre = new()
            {
                Dock = DockStyle.Top,
                Height = 64,
                Padding = new Padding(10, 10, 10, 0),
            };
            FlowLayoutPanel ajouts = new()
            {
                Dock = DockStyle.Left,
                AutoSize = true,
                WrapContents = false,
            };
            BoutonMaterial nouveau = new() { Text = "Nouveau", Variante = VarianteBouton.Rempli };
            BoutonMaterial modifier = new() { Text = "Modifier", Variante = VarianteBouton.Teinte };
            BoutonMaterial supprimer = new() { Text = "Supprimer", Variante = VarianteBouton.Contour };
            BoutonMaterial monter = new() { Text = "Monter", Variante = VarianteBouton.Contour };
            BoutonMaterial descendre = new() { Text = "Descendre", Variante = VarianteBouton.Contour };
            nouveau.Click += (_, _) => Creer();
            modifier.Click += (_, _) => Modifier(Selectionne());
            supprimer.Click += (_, _) => Supprimer(Selectionne());
            // Monter passes -1 and Descendre +1, which is the offset Deplacer adds to the row
            // position.
            monter.Click += (_, _) => Deplacer(Selectionne(), -1);
            descendre.Click += (_, _) => Deplacer(Selectionne(), 1);
            ajouts.Controls.AddRange([nouveau, modifier, supprimer, monter, descendre]);

            BoutonMaterial fermer = BoutonsEcran.Fermer(this);
            // Setting CancelButton lets the Escape key trigger the close button too.
            CancelButton = fermer;
            FlowLayoutPanel droite = new() { Dock = DockStyle.Right, AutoSize = true };
            droite.Controls.Add(fermer);
            barre.Controls.Add(ajouts);
            barre.Controls.Add(droite);
            return barre;
        }

        private Control ConstruireGrille()
        {
            Panel support = new()
            {
                Dock = DockStyle.Fill,
                Padding = new Padding(10),
            };
            _grille.Dock = DockStyle.Fill;
            // ReadOnly, together with disallowing user-added and user-deleted rows, keeps every
            // change going through the buttons and the detail dialog.
            _grille.ReadOnly = true;
            _grille.AllowUserToAddRows = false;
            _grille.AllowUserToDeleteRows = false;
            _grille.MultiSelect = false;
            _grille.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            // Without auto-generation, only the four columns declared below appear, each bound by
            // DataPropertyName to an OutilAffiche property, so IdOutil stays hidden.
            _grille.AutoGenerateColumns = false;
            _grille.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
            // The fill weights 26, 34, 30 and 10 sum to 100, so in Fill mode they act as
            // percentage shares of the width.
            Colonne("Libellé", nameof(OutilAffiche.Libelle), 26);
            Colonne("Programme", nameof(OutilAffiche.Chemin), 34);
            Colonne("Arguments", nameof(OutilAffiche.Arguments), 30);
            Colonne("Actif", nameof(OutilAffiche.ActifLibelle), 10);
            _grille.CellDoubleClick += (_, evenement) =>
            {
                // RowIndex is -1 for a double-click on the header, which must not open the editor.
                if (evenement.RowIndex >= 0)
                {
                    Modifier(Selectionne());
                }
            };
            support.Controls.Add(_grille);
            return support;
        }

        private void Colonne(string entete, string propriete, int poids)
        {
            _grille.Columns.Add(new DataGridViewTextBoxColumn
            {
                HeaderText = entete,
                DataPropertyName = propriete,
                FillWeight = poids,
                SortMode = DataGridViewColumnSortMode.NotSortable,
            });
        }

        private Control ConstruireBarreEtat()
        {
            Panel etat = new() { Dock = DockStyle.Bottom, Height = 40 };
            _resume.Dock = DockStyle.Fill;
            _resume.AutoSize = false;
            _resume.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            _resume.Padding = new Padding(10, 0, 0, 0);
            etat.Controls.Add(_resume);
            return etat;
        }

        private void Recharger(long idASelectionner = 0)
        {
            List<OutilExterne> outils = _depot.ListerTout();
            // Binding a fresh list each time replaces the rows rather than updating them, which is
            // why the selection is restored afterwards by id.
            _grille.DataSource = outils.Select(outil => new OutilAffiche(outil)).ToList();
            int actifs = outils.Count(outil => outil.Actif);
            _resume.Text = outils.Count == 0
                ? "Aucun outil configuré."
                : $"{outils.Count} outil(s), dont {actifs} au menu.";
            // An id of 0 means there is no tool to reselect; Supprimer calls with the default
            // because the deleted row is gone.
            if (idASelectionner > 0)
            {
                Retrouver(idASelectionner);
            }
        }

        private void Retrouver(long idOutil)
        {
            foreach (DataGridViewRow ligne in _grille.Rows)
            {
                // Matches by id rather than by row index because reloading may change positions.
                // If nothing matches, the current row is left as the rebinding set it.
                if (ligne.DataBoundItem is OutilAffiche outil && outil.IdOutil == idOutil)
                {
                    // Making a cell current also selects its whole row in full-row mode, and that
                    // row is what Selectionne reads.
                    _grille.CurrentCell = ligne.Cells[0];
                    return;
                }
            }
        }

        private OutilAffiche? Selectionne()
        {
            // Null when the grid is empty or has no current row; the action methods treat null as
            // nothing selected.
            return _grille.CurrentRow?.DataBoundItem as OutilAffiche;
        }

        private void Creer()
        {
            using OutilExterneDetailForm formulaire = new(0);
            if (formulaire.ShowDialog(this) == DialogResult.OK)
            {
                // The dialog is created with id 0 for a new tool and reports the stored id, so the
                // new row can be selected.
                Recharger(formulaire.IdOutilEnregistre);
            }
        }

        private void Modifier(OutilAffiche? affiche)
        {
            if (affiche == null)
            {
                MessageBox.Show("Sélectionnez un outil.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            using OutilExterneDetailForm formulaire = new(affiche.IdOutil);
            if (formulaire.ShowDialog(this) == DialogResult.OK)
            {
                Recharger(affiche.IdOutil);
            }
        }

        private void Supprimer(OutilAffiche? affiche)
        {
            if (affiche == null)
            {
                MessageBox.Show("Sélectionnez un outil.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            DialogResult reponse = MessageBox.Show(
                "Confirmez-vous la suppression de l'outil « " + affiche.Libelle + " » ?",
                Text,
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Question);
            // Anything but Yes cancels, so closing the box counts as No.
            if (reponse != DialogResult.Yes)
            {
                return;
            }
            _depot.Supprimer(affiche.IdOutil);
            Recharger();
        }

        private void Deplacer(OutilAffiche? affiche, int sens)
        {
            if (affiche == null)
            {
                // Unlike Modifier and Supprimer, a move with no selection is silently ignored.
                return;
            }
            List<OutilExterne> outils = _depot.ListerTout();
            // Renumbers the tools to 1..n in the order ListerTout returns, writing only the values
            // that differ, so gaps or duplicate orders cannot turn the swap below into a no-op.
            // Example: stored orders 1, 3, 3 become 1, 2, 3 with two writes.
            for (int index = 0; index < outils.Count; index++)
            {
                if (outils[index].Ordre != index + 1)
                {
                    _depot.MettreAJourOrdre(outils[index].IdOutilExterne, index + 1);
                }
                outils[index].Ordre = index + 1;
            }
            int position = outils.FindIndex(outil => outil.IdOutilExterne == affiche.IdOutil);
            // Moving the first tool up gives cible -1, and moving the last one down gives cible
            // equal to Count. Both cases stop here, after the renumbering has already been saved.
            // Position is -1 if the tool no longer exists.
            int cible = position + sens;
            if (position < 0 || cible < 0 || cible >= outils.Count)
            {
                return;
            }
            // Both writes read the in-memory orders, which the first call does not change, so the
            // values swap: tools at orders 2 and 3 end up at 3 and 2.
            _depot.MettreAJourOrdre(outils[position].IdOutilExterne, outils[cible].Ordre);
            _depot.MettreAJourOrdre(outils[cible].IdOutilExterne, outils[position].Ordre);
            Recharger(affiche.IdOutil);
        }

        // Ligne de grille — projection affichable de l'outil.
        private sealed class OutilAffiche
        {
            /// <summary>
            /// Copies only what the grid shows plus the id, and turns the Actif flag into "Oui" or
            /// "Non" for the Actif column.
            /// </summary>
            public OutilAffiche(OutilExterne outil)
            {
                IdOutil = outil.IdOutilExterne;
                Libelle = outil.Libelle;
                Chemin = outil.Chemin;
                Arguments = outil.Arguments;
                ActifLibelle = outil.Actif ? "Oui" : "Non";
            }

            public long IdOutil { get; }
            public string Libelle { get; }
            public string Chemin { get; }
            public string Arguments { get; }
            public string ActifLibelle { get; }
        }
    }
}
