/*
 * Saves a LabelRecipe with RecipeService.Save, loads it back in a temporary file, and checks that
 * the size, the object order and each object's fields survive. It also checks that a file holding
 * JSON null loads as null.
 */
using System.IO;
using TelneVan.Models;
using TelneVan.Services;
using Xunit;

namespace TelneVan.Tests
{
    public class RecipeServiceTests
    {
        [Fact]
        public void SaveThenLoad_GivesBackSizeAndObjects()
        {
            // GetTempFileName creates an empty file, which Save then overwrites.
            var path = Path.GetTempFileName();
            var recipe = new LabelRecipe { Width = 100, Height = 50 };
            recipe.Objects.Add(new LabelObject { Type = "Barcode", Name = "Barcode 1", X = 5.5, Y = 2, Width = 40, Height = 15, Content = "12345", DataField = "code", ZIndex = 3 });
            recipe.Objects.Add(new LabelObject { Type = "Text", Font = "Arial", FontSize = 12, Bold = true, TextOrientationAngle = -90, TextAlign = "Center" });

            RecipeService.Save(recipe, path);
            var loaded = RecipeService.Load(path)!;

            Assert.Equal(100, loaded.Width);
            Assert.Equal(50, loaded.Height);
            Assert.Equal(2, loaded.Objects.Count);
            var barcode = loaded.Objects[0];
            Assert.Equal(("Barcode", "Barcode 1", 5.5, 2.0, 40.0, 15.0, "12345", "code", 3),
                (barcode.Type, barcode.Name, barcode.X, barcode.Y, barcode.Width, barcode.Height, barcode.Content, barcode.DataField, barcode.ZIndex));
            var text = loaded.Objects[1];
            // The cast to int? makes the expected tuple's type match the nullable
            // TextOrientationAngle.
            Assert.Equal(("Arial", 12, true, (int?)-90, "Center"), (text.Font, text.FontSize, text.Bold, text.TextOrientationAngle, text.TextAlign));

            // A file containing the JSON literal null is expected to make Load return null rather
            // than throw.
            File.WriteAllText(path, "null");
            Assert.Null(RecipeService.Load(path));
            File.Delete(path);
        }
    }
}
