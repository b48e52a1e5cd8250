/*
 * Saves a label recipe as indented JSON and reads one back with System.Text.Json defaults. Load
 * throws on a missing file or malformed JSON, and returns null when the document is the literal
 * null.
 */
using System.IO;
using System.Text.Json;
using TelneVan.Models;

namespace TelneVan.Services
{
    public static class RecipeService
    {
        public static void Save(LabelRecipe recipe, string path)
        {
            var json = JsonSerializer.Serialize(recipe, new JsonSerializerOptions { WriteIndented = true });
            File.WriteAllText(path, json);
        }

        public static LabelRecipe? Load(string path)
        {
            var json = File.ReadAllText(path);
            return JsonSerializer.Deserialize<LabelRecipe>(json);
        }
    }
}
