using System.Collections.Generic;
using System.Globalization;

namespace DrakkarLantern
{
  /// <summary>
  /// Les textes du journal, en anglais et en français.
  /// </summary>
  internal static class Traductions
  {
    // Pour chaque clé : le texte anglais, puis le français.
    private static readonly Dictionary<string, string[]> Textes = new Dictionary<string, string[]>
    {
      { "journal_charge", new[] { "{0} {1} is loaded.", "{0} {1} est chargé." } },
      { "journal_modele", new[] { "The lantern can't be made from the game's models: {0}",
                                  "La lanterne ne peut pas être faite à partir des modèles du jeu : {0}" } },
      { "journal_couleur", new[] { "The lantern's glass can't be tinted, the lantern keeps its colours: {0}",
                                   "Les vitres de la lanterne ne peuvent pas être teintées, elle garde ses couleurs : {0}" } },
      { "journal_icone", new[] { "The menu icon can't be changed: {0}",
                                 "L'icône du menu ne peut pas être changée : {0}" } },
    };

    /// <summary>
    /// Le texte de <paramref name="cle"/> dans <paramref name="langue"/> ("fr" ou "en"), rempli de
    /// <paramref name="valeurs"/> ; sans langue, celle de l'interface de la machine.
    /// </summary>
    internal static string Format(string cle, string langue, params object[] valeurs)
    {
      langue = langue ?? CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
      return string.Format(Textes[cle][langue == "fr" ? 1 : 0], valeurs);
    }
  }
}
