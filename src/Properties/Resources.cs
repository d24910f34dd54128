using System.Drawing;
using System.IO;
using System.Reflection;

namespace EnvioCorreos_ProfFaltanCalifs.Properties
{
    /// <summary>
    /// Images embedded in the assembly; the art is missing, so textura_oscura is a blank
    /// placeholder PNG.
    /// </summary>
    internal static class Resources
    {
        private static Bitmap _texturaOscura;

        internal static Bitmap textura_oscura
        {
            get
            {
                if (_texturaOscura == null) _texturaOscura = CargarImagen("EnvioCorreos_ProfFaltanCalifs.Resources.textura_oscura.png");
                return _texturaOscura;
            }
        }

        private static Bitmap CargarImagen(string nombre)
        {
            using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(nombre))
            {
                // Bitmap keeps reading its stream, so the image is copied before the stream closes.
                using (Bitmap imagen = new Bitmap(stream)) return new Bitmap(imagen);
            }
        }
    }
}
