namespace Dravonix.Reports.Engine
{
    /// <summary>
    /// Rasteriza una página de un PDF en un bitmap PNG, para mostrarla en la
    /// pestaña de vista previa. La implementación la aporta el destino de
    /// renderizado; el motor no conoce ninguna biblioteca de PDF.
    /// </summary>
    public interface IPdfPageRenderer
    {
        /// <summary>
        /// Devuelve el PNG de la página <paramref name="pageNumber"/> (1..N) del
        /// PDF a la resolución indicada.
        /// </summary>
        byte[] RenderPage(byte[] pdf, int pageNumber, int dpi);
    }
}
