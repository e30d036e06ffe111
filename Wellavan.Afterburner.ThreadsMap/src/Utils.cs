using System.Collections.Generic;
using System.Globalization;
using System.IO.Packaging;
using System.Text;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Wellavan.Afterburner.Common;

namespace Wellavan.Afterburner.ThreadsMap
{
    /// <summary>
    /// Text, brush and image helpers shared by the board visuals.
    /// </summary>
    internal static class Utils
    {
        /// <summary>
        /// The icons are WPF resources of this assembly (folder Bitmaps).
        /// </summary>
        public const string BITMAPS_PATH = "pack://application:,,,/" + Constants.THREADS_MAP_ASSEMBLY_NAME + ";component/Bitmaps/";

        /// <summary>
        /// Background of primed (hovered) labels, menu items and icons.
        /// </summary>
        public static readonly SolidColorBrush PRIMED_BRUSH = new SolidColorBrush(Colors.Black) { Opacity = 0.15 };

        private static readonly Typeface typeface = new Typeface(Constants.THREADS_MAP_TYPEFACE);

        static Utils()
        {
            PRIMED_BRUSH.Freeze();
            // Reading the scheme registers "pack://" with Uri, also when no WPF Application runs
            // (the add-in's Windows Forms host).
            string packScheme = PackUriHelper.UriSchemePack;
        }

        public static FormattedText GetFormattedText(string text)
        {
            return new FormattedText(text, CultureInfo.InvariantCulture, FlowDirection.LeftToRight, typeface, Constants.THREADS_MAP_FONT_SIZE, Brushes.Black);
        }

        /// <summary>
        /// Appends "name: value" on a new line; the name and its colon are set in bold. A null or
        /// empty value appends nothing.
        /// </summary>
        public static void AppendDescriptionItemValue(StringBuilder description, string name, string value, IList<int> boldStartIndices, IList<int> boldLengths, IList<FontDecoration> fontDecorations)
        {
            if (string.IsNullOrEmpty(value))
            {
                return;
            }
            if (description.Length > 0)
            {
                description.Append("\r\n");
            }
            boldStartIndices.Add(description.Length);
            boldLengths.Add(name.Length + 1);
            description.Append(name).Append(": ").Append(value);
        }

        /// <summary>
        /// Appends "name: " and the values one per line; with italic set the values are set in
        /// italics. A null or empty collection appends nothing.
        /// </summary>
        public static void AppendDescriptionItemValue(StringBuilder description, string name, ICollection<string> values, IList<int> boldStartIndices, IList<int> boldLengths, IList<FontDecoration> fontDecorations, bool italic)
        {
            if (values == null || values.Count == 0)
            {
                return;
            }
            // The values start after the line break (if any) and "name: ".
            int valuesStartIndex = description.Length + (description.Length > 0 ? 2 : 0) + name.Length + 2;
            AppendDescriptionItemValue(description, name, string.Join("\r\n", values), boldStartIndices, boldLengths, fontDecorations);
            if (italic)
            {
                fontDecorations.Add(new FontDecoration(valuesStartIndex, description.Length - valuesStartIndex, FontStyles.Italic));
            }
        }

        public static void ApplyFontDecorations(FormattedText formattedText, IList<int> boldStartIndices, IList<int> boldLengths, IList<FontDecoration> fontDecorations)
        {
            for (int i = 0; i < boldStartIndices.Count; i++)
            {
                formattedText.SetFontWeight(FontWeights.Bold, boldStartIndices[i], boldLengths[i]);
            }
            foreach (FontDecoration fontDecoration in fontDecorations)
            {
                formattedText.SetFontStyle(fontDecoration.FontStyle, fontDecoration.StartIndex, fontDecoration.Length);
            }
        }

        /// <summary>
        /// Draws the images side by side into rect, each in an equal slice of its width.
        /// </summary>
        public static Drawing mergeImages(Rect rect, BitmapImage[] images)
        {
            var drawingGroup = new DrawingGroup();
            double width = rect.Width / images.Length;
            for (int i = 0; i < images.Length; i++)
            {
                drawingGroup.Children.Add(new ImageDrawing(images[i], new Rect(rect.X + i * width, rect.Y, width, rect.Height)));
            }
            drawingGroup.Freeze();
            return drawingGroup;
        }
    }

    /// <summary>
    /// A range of a description text set in another font style.
    /// </summary>
    internal class FontDecoration
    {
        public FontDecoration(int startIndex, int length, FontStyle fontStyle)
        {
            StartIndex = startIndex;
            Length = length;
            FontStyle = fontStyle;
        }

        public int StartIndex { get; private set; }
        public int Length { get; private set; }
        public FontStyle FontStyle { get; private set; }
    }
}
