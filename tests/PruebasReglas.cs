/*
 * Checks the form's helper rules by calling them by name through Llamar: cycle texts, month
 * parsing and ordering, address checks, test-mode settings, sender choice and the failure log. The
 * cycle and settings tests build a FormEnvio on the UI thread through EnHiloUI. The rest pass null
 * as the target and run directly. Only the log test writes to disk, and it removes its file
 * afterwards.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Xunit;
using static EnvioCorreos_ProfFaltanCalifs.Tests.Ayudante;

namespace EnvioCorreos_ProfFaltanCalifs.Tests
{
    /// <summary>
    /// The rules that the jobs rest on: cycle texts, months, addresses, the test-mode settings, the
    /// sender and the failure log.
    /// </summary>
    public class PruebasReglas
    {
        [Fact]
        public void ElTextoDelCicloTomaElAnioQueCorrespondeAlPeriodo()
        {
            EnHiloUI(delegate
            {
                FormEnvio forma = new FormEnvio(CADENA_CONEXION, null);
                // For cycle 2024-2025, S1, AN and IV take the first year and S2 and VE the second.
                // The unknown code XX comes back as the cycle and code joined by a space.
                Assert.Equal("AGO-DIC 2024", Llamar(forma, "ObtenerDescripcionCiclo", "2024-2025", "S1"));
                Assert.Equal("ENE-JUN 2025", Llamar(forma, "ObtenerDescripcionCiclo", "2024-2025", "S2"));
                Assert.Equal("AÑO 2024", Llamar(forma, "ObtenerDescripcionCiclo", "2024-2025", "AN"));
                Assert.Equal("INVIERNO 2024", Llamar(forma, "ObtenerDescripcionCiclo", "2024-2025", "IV"));
                Assert.Equal("VERANO 2025", Llamar(forma, "ObtenerDescripcionCiclo", "2024-2025", "VE"));
                Assert.Equal("2024-2025 XX", Llamar(forma, "ObtenerDescripcionCiclo", "2024-2025", "XX"));
            });
        }

        [Fact]
        public void LosMesesSeLeenPorNombreONumeroYSeOrdenanPorCalendario()
        {
            // Numbers, full names and accented abbreviations with a dot and spaces all map to
            // three letters. Unrecognised text comes back trimmed and lowercased.
            Assert.Equal("mar", Llamar(null, "ObtenerMesAbreviado", "3"));
            Assert.Equal("sep", Llamar(null, "ObtenerMesAbreviado", "Septiembre"));
            Assert.Equal("dic", Llamar(null, "ObtenerMesAbreviado", " Díc. "));
            Assert.Equal("xyz", Llamar(null, "ObtenerMesAbreviado", " XYZ "));
            List<string> meses = new List<string> { "Otro", "12", "feb", "Enero", "10" };
            // Sorting follows the calendar whatever form each month is written in, and the
            // unrecognised Otro goes after every month.
            meses.Sort(delegate(string a, string b) { return (int)Llamar(null, "CompararMeses", a, b); });
            Assert.Equal(new[] { "Enero", "feb", "10", "12", "Otro" }, meses);
        }

        [Fact]
        public void UnCorreoValidoTieneUnaArrobaUnDominioConPuntoYSoloAscii()
        {
            // Surrounding spaces are accepted, as are plus signs, hyphens and apostrophes.
            foreach (string valido in new[] { "ana.garcia@escuela.example", " a+b@x-y.example ", "o'neil@mx.example" })
                Assert.True((bool)Llamar(null, "CorreoBasicoValido", valido), valido);
            // Rejected cases are null, empty, no at sign, two at signs, a domain without a dot, a
            // leading or doubled dot, a trailing dot and non-ASCII letters.
            foreach (string invalido in new[] { null, "", "sin correo", "a@@b.example", "a@b", ".a@b.example", "a..b@b.example", "a@b.example.", "josé@b.example", "a@b..example" })
                Assert.False((bool)Llamar(null, "CorreoBasicoValido", invalido), invalido);
        }

        [Fact]
        public void LaConfiguracionDePruebaSeLeeDelRecursoYSusDireccionesSeDepuran()
        {
            EnHiloUI(delegate
            {
                FormEnvio forma = new FormEnvio(CADENA_CONEXION, null);
                Dictionary<string, string> configuracion = Campo<Dictionary<string, string>>(forma, "_configCorreosPrueba");
                // From the resource, test mode starts as false, with a single test address.
                Assert.Equal("false", configuracion["modopruebascorreos"]);
                Assert.False((bool)Llamar(forma, "ModoPruebasCorreosActivo"));
                Assert.Equal(new[] { "pruebas@escuela.example" }, (string[])Llamar(forma, "ObtenerCorreosPrueba"));

                // TRUE, si and 1 turn test mode on, but the accented sí does not.
                foreach (string activo in new[] { "TRUE", "si", "1" })
                {
                    configuracion["ModoPruebasCorreos"] = activo;
                    Assert.True((bool)Llamar(forma, "ModoPruebasCorreosActivo"), activo);
                }
                configuracion["ModoPruebasCorreos"] = "sí";
                Assert.False((bool)Llamar(forma, "ModoPruebasCorreosActivo"));

                // Quotes, angle brackets, commas, semicolons, spaces and tabs all separate
                // addresses. UNO, a copy of uno that differs only in case, is dropped. no-valido
                // is discarded, and tres loses its trailing dot.
                configuracion["CorreosPrueba"] = "\"uno@escuela.example\", <dos@escuela.example>; UNO@escuela.example\tno-valido tres@escuela.example.";
                Assert.Equal(new[] { "uno@escuela.example", "dos@escuela.example", "tres@escuela.example" }, (string[])Llamar(forma, "ObtenerCorreosPrueba"));
            });
        }

        [Fact]
        public void ElRemitenteDependeDeLaDependencia()
        {
            // Codes 015 and 009 have their own senders, and an unlisted code such as 999 falls
            // back to the general one.
            Assert.Equal("siae_habitat@correo.escuela.example", Llamar(null, "ObtenerCorreoRemitente", "015"));
            Assert.Equal("siae_medicina@correo.escuela.example", Llamar(null, "ObtenerCorreoRemitente", "009"));
            Assert.Equal("siae@correo.escuela.example", Llamar(null, "ObtenerCorreoRemitente", "999"));
        }

        [Fact]
        public void ElRegistroDeFallosNumeraCadaCasoEnElEscritorio()
        {
            // Cases are numbered in list order, starting at 1.
            string ruta = (string)Llamar(null, "GenerarLogErroresEnvio", new List<string> { "Uno (RPE 1): sin correo", "Dos (RPE 2): rechazado" });
            try
            {
                Assert.Equal(Environment.GetFolderPath(Environment.SpecialFolder.Desktop), Path.GetDirectoryName(ruta));
                string texto = File.ReadAllText(ruta);
                Assert.StartsWith("Errores de envío de correos", texto);
                Assert.Contains("Caso 1" + Environment.NewLine + "Uno (RPE 1): sin correo", texto);
                Assert.Contains("Caso 2" + Environment.NewLine + "Dos (RPE 2): rechazado", texto);
            }
            finally
            {
                // In finally so the log is deleted even when an assertion fails.
                File.Delete(ruta);
            }
        }
    }
}
