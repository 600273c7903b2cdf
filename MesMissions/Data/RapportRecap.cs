/*
 * Builds a recap report from blocks of entries plus an optional mission-wide total, and renders it
 * as plain text joined with Environment.NewLine or as an HTML fragment. Both renderers walk Blocs
 * in order and print each block's title and hour/day totals, then its entries. Detailed blocks
 * also print each entry's comment via Outils, while other blocks list headers only. The mission
 * total comes last, after a separator.
 */
using System.Text;

using MesMissions.Core;

namespace MesMissions.Data;

/// <summary>
/// Rapport récapitulatif d'une ou plusieurs missions, en texte ou en HTML.
/// </summary>
public sealed record RapportRecap(
	IReadOnlyList<BlocRapportRecap> Blocs,
	TotalRapportRecap? TotalMission)
{
	public static RapportRecap Vide { get; } = new(Array.Empty<BlocRapportRecap>(), null);

	public bool EstVide => Blocs.Count == 0;

	public string EnTexte()
	{
		var lignes = new List<string>();
		foreach (var bloc in Blocs)
		{
			// lignes is still empty for the first block, so the divider appears only between
			// blocks.
			if (lignes.Count > 0)
			{
				lignes.Add("");
				lignes.Add("=====================================================");
				lignes.Add("");
			}

			lignes.Add(bloc.Titre);
			lignes.Add($"Total heures : {bloc.TotalHeures}");
			lignes.Add($"Total jours : {bloc.TotalJours}");
			lignes.Add("");
			lignes.Add("-----------------------------------------------------");
			// A non-detailed block gets one blank line before its bullets, while a detailed block
			// gets a blank line before each entry instead.
			if (!bloc.Detaille)
				lignes.Add("");

			foreach (var ligne in bloc.Lignes)
			{
				if (bloc.Detaille)
					lignes.Add("");

				lignes.Add($"* {ligne.Entete}");
				if (bloc.Detaille)
				{
					// The comment is reduced to trimmed text, and an empty result adds no line.
					var txt = Outils.HtmlVersTexte(ligne.CommentaireHtml).Trim();
					if (txt.Length > 0)
						lignes.Add(txt);
				}
			}
		}

		// The divider is added even when Blocs is empty, so the text then starts with a blank
		// line.
		if (TotalMission is { } tot)
		{
			lignes.Add("");
			lignes.Add("=====================================================");
			lignes.Add("");
			lignes.Add(tot.Titre);
			lignes.Add($"Total heures : {tot.TotalHeures}");
			lignes.Add($"Total jours : {tot.TotalJours}");
		}

		return string.Join(Environment.NewLine, lignes);
	}

	public string EnHtml()
	{
		var sb = new StringBuilder();
		for (var i = 0; i < Blocs.Count; i++)
		{
			var bloc = Blocs[i];
			if (i > 0)
				sb.Append("<hr>");

			sb.Append("<h2>").Append(Encoder(bloc.Titre)).Append("</h2>");
			sb.Append(Totaux(bloc.TotalHeures, bloc.TotalJours));

			// An empty block stops after its totals, so no empty list is emitted.
			if (bloc.Lignes.Count == 0)
				continue;

			if (bloc.Detaille)
			{
				foreach (var ligne in bloc.Lignes)
				{
					sb.Append("<h3>").Append(Encoder(ligne.Entete)).Append("</h3>");
					// Emptiness is judged on the text form so markup-only comments are dropped,
					// but the kept comment is emitted through Outils.VersHtml rather than Encoder.
					if (Outils.HtmlVersTexte(ligne.CommentaireHtml).Trim().Length > 0)
						sb.Append(Outils.VersHtml(ligne.CommentaireHtml));
				}

				continue;
			}

			sb.Append("<ul>");
			foreach (var ligne in bloc.Lignes)
				sb.Append("<li>").Append(Encoder(ligne.Entete)).Append("</li>");

			sb.Append("</ul>");
		}

		if (TotalMission is { } tot)
		{
			sb.Append("<hr>");
			sb.Append("<h2>").Append(Encoder(tot.Titre)).Append("</h2>");
			sb.Append(Totaux(tot.TotalHeures, tot.TotalJours));
		}

		return sb.ToString();
	}

	private static string Totaux(string heures, string jours) =>
		$"<p><b>Total heures :</b> {Encoder(heures)}<br><b>Total jours :</b> {Encoder(jours)}</p>";

	/// <summary>
	/// "&amp;" is replaced first so the entities added afterwards are not escaped again, e.g.
	/// "a&lt;b" becomes "a&amp;lt;b" and not "a&amp;amp;lt;b".
	/// </summary>
	private static string Encoder(string texte) =>
		texte.Replace("&", "&amp;")
			.Replace("<", "&lt;")
			.Replace(">", "&gt;")
			.Replace("\"", "&quot;");
}

public sealed record BlocRapportRecap(
	string Titre,
	string TotalHeures,
	string TotalJours,
	bool Detaille,
	IReadOnlyList<LigneRapportRecap> Lignes);

public sealed record LigneRapportRecap(
	string Entete,
	string CommentaireHtml);

public sealed record TotalRapportRecap(
	string Titre,
	string TotalHeures,
	string TotalJours);
