namespace MesMissions.Ui.Controls;

/// <summary>Un contrôle qui se redessine lui-même aux couleurs du thème.</summary>
public interface IControleTheme
{
    /// <summary>Reprend les couleurs et polices de <see cref="Theme"/>.</summary>
    void RafraichirTheme();

    /// <summary>Faux quand le contrôle habille lui-même ses enfants : <see cref="Theme"/> ne descend pas.</summary>
    bool ThemerLesEnfants => true;
}
