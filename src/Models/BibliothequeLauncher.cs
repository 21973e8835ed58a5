/*
 * The platform list returned for the library request, read from "plateformes".
 */
using System.Text.Json.Serialization;

namespace EvraNex.Launcher.Models;

public class BibliothequeLauncher
{
    [JsonPropertyName("plateformes")]
    public List<PlateformeLauncher> Plateformes { get; set; } = new();
}
