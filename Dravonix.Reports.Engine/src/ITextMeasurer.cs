using System;
using System.Linq;
using Dravonix.Reports.Core;

namespace Dravonix.Reports.Engine
{
    /// <summary>
    /// Mide el alto que ocupa un texto en la caja de ancho dado. La disposición
    /// necesita conocer la altura final de las secciones para paginar: por eso
    /// se miden los textos antes de colocar el contenido. La implementación
    /// real la aporta el destino de renderizado; <see cref="ApproximateTextMeasurer"/>
    /// es una estimación portable para cuando no hay medidor disponible.
    /// </summary>
    public interface ITextMeasurer
    {
        /// <summary>Alto en milímetros.</summary>
        double MeasureHeight(string text, TextStyle style, double widthMm);

        /// <summary>Alto de un texto enriquecido. El valor por defecto ignora los
        /// cambios de color, negrita, etc., y mide el texto plano; un medidor con
        /// métricas reales debería sobrescribirlo.</summary>
        double MeasureRichHeight(System.Collections.Generic.IReadOnlyList<TextRun> runs, TextStyle style, double widthMm)
        {
            // The whole text is measured at its largest run size, so mixed sizes reserve height
            // for the biggest. The clone leaves the caller's style untouched, and an empty run
            // list keeps the base size.
            var s = style.Clone();
            s.FontSizePt = runs.Select(r => r.SizePt ?? style.FontSizePt).DefaultIfEmpty(style.FontSizePt).Max();
            return MeasureHeight(string.Concat(runs.Select(r => r.Text)), s, widthMm);
        }
    }

    /// <summary>
    /// Estimación de texto proporcional a la fuente: reparte cada párrafo en
    /// líneas del ancho disponible usando un ancho medio de carácter
    /// (~0,5 em para tipos latinas). No es exacta, pero reserva espacio
    /// suficiente para que la paginación no se quede corta.
    /// </summary>
    public sealed class ApproximateTextMeasurer : ITextMeasurer
    {
        public static ApproximateTextMeasurer Instance { get; } = new();

        public double MeasureHeight(string text, TextStyle style, double widthMm)
        {
            double fontSizeMm = Units.PointsToMm(style.FontSizePt);
            double lineHeightMm = fontSizeMm * 1.2;
            // For a 3.5 mm font, a character is 1.75 mm and a line is 4.2 mm. A 50 mm box holds
            // floor(28.57) = 28 characters, so a 60-character paragraph takes 3 lines, or 12.6 mm.
            int charsPerLine = Math.Max(1, (int)Math.Floor(widthMm / (fontSizeMm * 0.5)));

            int lines = 0;
            // CRLF becomes a single break, so no stray "\r" is counted as a character. An empty
            // paragraph still takes one line.
            foreach (var paragraph in text.Replace("\r\n", "\n", StringComparison.Ordinal).Split('\n'))
            {
                // Se cuenta el ancho en caracteres de cada párrafo y se reparte
                // en líneas.
                lines += Math.Max(1, (int)Math.Ceiling(paragraph.Length / (double)charsPerLine));
            }
            return Math.Max(1, lines) * lineHeightMm;
        }
    }
}
