/*
 * Plain data classes for a label layout, its objects and its print settings. RecipeService writes
 * and reads LabelRecipe as JSON under these property names.
 */
using System.Collections.Generic;

namespace TelneVan.Models
{
    /// <summary>
    /// One item placed on the label. Type defaults to "Text", and nullable members such as AutoSize
    /// and TextOrientationAngle stay null until they are set.
    /// </summary>
    public class LabelObject
    {
        public string Type { get; set; } = "Text";
        public string? Name { get; set; }
        public int? TextOrientationAngle { get; set; }
        public double X { get; set; }
        public double Y { get; set; }
        public double Width { get; set; }
        public double Height { get; set; }
        public double Rotation { get; set; }
        public string? Content { get; set; }
        public string? Font { get; set; }
        public int FontSize { get; set; }
        public bool Bold { get; set; }
        public double Stroke { get; set; }
        public bool IsVertical { get; set; }
        public string? DataField { get; set; }
        public string? Align { get; set; }
        public string? TextAlign { get; set; }
        public bool? AutoSize { get; set; }
        public int ZIndex { get; set; }
    }

    public class LabelRecipe
    {
        public double Width { get; set; }
        public double Height { get; set; }
        /// <summary>
        /// Starts as an empty list rather than null, so a fresh recipe can take objects at once.
        /// </summary>
        public List<LabelObject> Objects { get; set; } = new List<LabelObject>();
    }

    public class PrintOptions
    {
        public PrintScope Scope { get; set; }
        /// <summary>
        /// Defaults to 1. PrintService still prints one copy when this is 0 or negative.
        /// </summary>
        public int CopiesPerLabel { get; set; } = 1;
    }
}
