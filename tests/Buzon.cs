using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace EnvioCorreos_ProfFaltanCalifs.Tests
{
    /// <summary>
    /// The mails that the mail stand-in wrote into stubs/buzon, read back as headers and HTML.
    /// </summary>
    internal class Buzon
    {
        public static readonly string CARPETA = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "stubs", "buzon"));

        public static void Vaciar()
        {
            foreach (string sub in new[] { "new", "cur" })
            {
                string carpeta = Path.Combine(CARPETA, sub);
                if (Directory.Exists(carpeta)) foreach (string archivo in Directory.GetFiles(carpeta)) File.Delete(archivo);
            }
        }

        public static List<Buzon> Leer()
        {
            List<Buzon> correos = new List<Buzon>();
            string carpeta = Path.Combine(CARPETA, "new");
            // Only new is read, and nothing is sorted, so the list follows the order
            // Directory.GetFiles returns.
            if (Directory.Exists(carpeta)) foreach (string archivo in Directory.GetFiles(carpeta)) correos.Add(new Buzon(File.ReadAllText(archivo)));
            return correos;
        }

        private readonly string _texto;

        private Buzon(string texto)
        {
            // With CRLF turned into LF, the blank line that ends the headers is found below as a
            // plain "\n\n".
            _texto = texto.Replace("\r\n", "\n");
        }

        /// <summary>
        /// A header's unfolded value, with its encoded words decoded; the stand-in adds X-RcptTo
        /// with every recipient of the envelope, the blind copies included.
        /// </summary>
        public string Cabecera(string nombre)
        {
            // Only the text before the first blank line is searched, so body lines are never taken
            // for headers. Lines that start with a space or tab are continuations and join the
            // capture. A missing header leaves the group empty and gives an empty string.
            Match cabecera = Regex.Match(_texto.Substring(0, _texto.IndexOf("\n\n")), "^" + nombre + ":(.*(?:\n[ \t].*)*)", RegexOptions.Multiline | RegexOptions.IgnoreCase);
            string valor = Regex.Replace(cabecera.Groups[1].Value, "\n[ \t]+", " ").Trim();
            // Each UTF-8 encoded word is decoded, B as base64 and Q through Cita with underscores
            // as spaces. The whitespace after a word is swallowed, so "=?utf-8?Q?a_b?=
            // =?utf-8?Q?c?=" gives "a bc".
            return Regex.Replace(valor, @"=\?utf-8\?([BQ])\?([^?]*)\?=\s*", delegate(Match m)
            {
                if (m.Groups[1].Value.ToUpperInvariant() == "B") return Encoding.UTF8.GetString(Convert.FromBase64String(m.Groups[2].Value));
                return Cita(m.Groups[2].Value.Replace('_', ' '));
            }, RegexOptions.IgnoreCase);
        }

        public string Html
        {
            get
            {
                // With no text/html part, parte is -1 and the IndexOf call below throws.
                int parte = _texto.IndexOf("Content-Type: text/html", StringComparison.OrdinalIgnoreCase);
                int cuerpo = _texto.IndexOf("\n\n", parte) + 2;
                string cabeceras = _texto.Substring(parte, cuerpo - parte);
                int fin = _texto.IndexOf("\n--", cuerpo);
                string contenido = _texto.Substring(cuerpo, (fin < 0 ? _texto.Length : fin) - cuerpo);
                if (cabeceras.IndexOf("base64", StringComparison.OrdinalIgnoreCase) >= 0) return Encoding.UTF8.GetString(Convert.FromBase64String(contenido.Replace("\n", "")));
                return Cita(contenido.Replace("=\n", ""));
            }
        }

        /// <summary>
        /// Collects bytes, =XX as that byte and any other character as its UTF-8 bytes, and decodes
        /// them only at the end, so =C3=B1 comes back as ñ.
        /// </summary>
        private static string Cita(string texto)
        {
            List<byte> bytes = new List<byte>();
            for (int i = 0; i < texto.Length; i++)
            {
                if (texto[i] == '=' && i + 2 < texto.Length && Uri.IsHexDigit(texto[i + 1]) && Uri.IsHexDigit(texto[i + 2]))
                {
                    bytes.Add(Convert.ToByte(texto.Substring(i + 1, 2), 16));
                    i += 2;
                }
                else bytes.AddRange(Encoding.UTF8.GetBytes(texto[i].ToString()));
            }
            return Encoding.UTF8.GetString(bytes.ToArray());
        }
    }
}
