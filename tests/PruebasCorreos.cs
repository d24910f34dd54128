/*
 * Drives the send form end to end on the UI thread. Each test opens FormEnvio, runs its query and
 * presses its buttons, then checks three things: the dialog texts collected by Mensajes, the
 * messages read back through Buzon, and the files written to the Desktop. Buzon.Vaciar is called
 * after the query and before each send, so Buzon.Leer returns only that send's messages. Each test
 * that checks a Desktop file deletes it first, because the names are fixed and a file left by an
 * earlier run would otherwise satisfy the assertions.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using ClosedXML.Excel;
using Xunit;
using static EnvioCorreos_ProfFaltanCalifs.Tests.Ayudante;

namespace EnvioCorreos_ProfFaltanCalifs.Tests
{
    /// <summary>
    /// Preview, sending and export, read back from the mail stand-in's folder and the Desktop.
    /// </summary>
    public class PruebasCorreos
    {
        /// <summary>
        /// The send form writes its failure logs and Excel exports to the Desktop, so the tests
        /// look for them there.
        /// </summary>
        private static readonly string ESCRITORIO = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);

        [Fact]
        public void VistaPreviaMuestraElCorreoDelProfesorDelRenglonActual()
        {
            EnHiloUI(delegate
            {
                using (new Mensajes(DialogResult.OK))
                {
                    FormEnvio forma = Abrir(null);
                    DataGridView grid = Consultar(forma);
                    // Row index 1 belongs to Núñez Pérez Bruno, so the preview must show his
                    // subject and not García's Diseño Básico.
                    grid.CurrentCell = grid.Rows[1].Cells["clave_habitat"];
                    bool mostrada = false;
                    // The test relies on the click not returning while the preview is open. A
                    // WinForms timer ticking every 50 ms on the same UI thread finds the visible
                    // FormVistaPrevia and closes it, which lets PerformClick return and the
                    // assertion run.
                    System.Windows.Forms.Timer reloj = new System.Windows.Forms.Timer();
                    reloj.Interval = 50;
                    reloj.Tick += delegate
                    {
                        foreach (Form abierta in Application.OpenForms)
                        {
                            // Skips FormEnvio itself and any preview that exists but is not yet
                            // shown.
                            if (!(abierta is FormVistaPrevia) || !abierta.Visible) continue;
                            mostrada = true;
                            // The timer is stopped before closing, so no later tick runs after the
                            // preview is gone.
                            reloj.Stop();
                            abierta.Close();
                            return;
                        }
                    };
                    reloj.Start();
                    Campo<Button>(forma, "buttonVistaPreviaCorreo").PerformClick();
                    Assert.True(mostrada);
                    // Mono's WebBrowser has no HTML engine here, so the HTML is read from the form.
                    DataGridViewRow[] renglones = (DataGridViewRow[])Llamar(forma, "ObtenerRenglonesParaCorreo");
                    DataGridViewRow profesor = (DataGridViewRow)Llamar(forma, "ObtenerRenglonParaVistaPrevia", new object[] { renglones });
                    string html = (string)Llamar(forma, "ArmarHtmlCorreo", profesor, renglones, true);
                    Assert.Contains("Estimado(a) Núñez Pérez Bruno:", html);
                    Assert.Contains("<td>Geometría Descriptiva</td>", html);
                    Assert.DoesNotContain("Diseño Básico", html);
                    Assert.Contains("src=\"file:///", html);
                }
            });
        }

        [Fact]
        public void EnviarEnProduccionMandaUnCorreoPorProfesorYRegistraAlQueNoTieneCorreo()
        {
            EnHiloUI(delegate
            {
                // Yes answers the send confirmation so that the sending goes ahead.
                using (Mensajes mensajes = new Mensajes(DialogResult.Yes))
                {
                    FormEnvio forma = Abrir(null);
                    Consultar(forma);
                    Buzon.Vaciar();
                    // Old logs are removed because the check below uses Single and needs exactly
                    // one log file.
                    foreach (string anterior in Directory.GetFiles(ESCRITORIO, "ErroresEnvioCorreos_*.txt")) File.Delete(anterior);
                    Campo<Button>(forma, "buttonEnviarCorreos").PerformClick();

                    // Textos[0] is the confirmation and Textos[1] the result. Three professors are
                    // counted, but only two mails go out: Ortiz Ramos Carla has no valid address
                    // and ends up in the log instead.
                    Assert.Contains("enviar correo a 3 profesor(es), usando todos los renglones visibles", mensajes.Textos[0]);
                    Assert.Contains("Modo producción", mensajes.Textos[0]);
                    Assert.StartsWith("Se enviaron 2 correo(s), pero hubo fallos en:", mensajes.Textos[1]);
                    // Sorting by recipients puts García before Núñez whatever the send order was.
                    List<Buzon> correos = Buzon.Leer().OrderBy(c => c.Cabecera("X-RcptTo")).ToList();
                    Assert.Equal(2, correos.Count);
                    // García gets her institutional and personal addresses plus the shared
                    // address. Núñez, next, gets only his institutional one plus the same shared
                    // address.
                    Assert.Equal("ana.garcia@escuela.example, ana.personal@correo.example, computacion@fh.escuela.example", correos[0].Cabecera("X-RcptTo"));
                    Assert.Equal("bruno.nunez@escuela.example, computacion@fh.escuela.example", correos[1].Cabecera("X-RcptTo"));
                    Assert.Contains("siae_habitat@correo.escuela.example", correos[0].Cabecera("From"));
                    Assert.Equal("correo: Calificaciones pendientes", correos[0].Cabecera("Subject"));
                    Assert.Contains("Estimado(a) García López Ana:", correos[0].Html);
                    // The body lists only García's own subjects, each with its pending count, for
                    // example 2 de 3.
                    Assert.Contains("<td>Diseño Básico</td><td>Ordinario</td><td style=\"text-align:right;\">2 de 3</td>", correos[0].Html);
                    Assert.DoesNotContain("Geometría", correos[0].Html);
                    // Sent mail refers to the logo by a cid reference instead of a file path.
                    Assert.Contains("cid:logo-jalvivio", correos[0].Html);

                    string log = Directory.GetFiles(ESCRITORIO, "ErroresEnvioCorreos_*.txt").Single();
                    Assert.Contains("Ortiz Ramos Carla (RPE 1003): no tiene correo institucional ni personal válido.", File.ReadAllText(log));
                }
            });
        }

        [Fact]
        public void EnviarSoloSeleccionadosYUnMensajeVacioSeRechaza()
        {
            EnHiloUI(delegate
            {
                using (Mensajes mensajes = new Mensajes(DialogResult.Yes))
                {
                    FormEnvio forma = Abrir(null);
                    DataGridView grid = Consultar(forma);
                    Buzon.Vaciar();
                    TextBox mensaje = Campo<TextBox>(forma, "textBoxMensaje");
                    // Whitespace only counts as an empty message. The single text expected below
                    // shows that no confirmation is asked and nothing is sent.
                    mensaje.Text = " \r\n ";
                    Campo<Button>(forma, "buttonEnviarCorreos").PerformClick();
                    Assert.Equal(new[] { "Falta redactar el mensaje que llevará el correo." }, mensajes.Textos);

                    mensaje.Text = "Recuerde la fecha límite.";
                    // In selected-only mode with just row 1 selected, only Núñez is counted and
                    // mailed.
                    Campo<RadioButton>(forma, "radioButtonEnviarSeleccionados").Checked = true;
                    grid.ClearSelection();
                    grid.Rows[1].Selected = true;
                    Campo<Button>(forma, "buttonEnviarCorreos").PerformClick();
                    // Indexes 1 and 2 follow the rejection text already at index 0.
                    Assert.Contains("1 profesor(es), usando solo los renglones seleccionados", mensajes.Textos[1]);
                    Assert.Equal("Se enviaron correctamente 1 correo(s).", mensajes.Textos[2]);
                    Buzon correo = Buzon.Leer().Single();
                    Assert.Equal("bruno.nunez@escuela.example, computacion@fh.escuela.example", correo.Cabecera("X-RcptTo"));
                    Assert.Contains("Recuerde la fecha límite.", correo.Html);
                }
            });
        }

        [Fact]
        public void EnModoPruebasTodoVaALasDireccionesDePrueba()
        {
            EnHiloUI(delegate
            {
                using (Mensajes mensajes = new Mensajes(DialogResult.Yes))
                {
                    FormEnvio forma = Abrir(null);
                    // The settings are changed after the form opens and before the send, and the
                    // send already honours them.
                    Dictionary<string, string> configuracion = Campo<Dictionary<string, string>>(forma, "_configCorreosPrueba");
                    configuracion["ModoPruebasCorreos"] = "si";
                    // Mixed separators and angle brackets are expected to yield two clean
                    // addresses.
                    configuracion["CorreosPrueba"] = "pruebas@escuela.example; <revisor@escuela.example>";
                    Consultar(forma);
                    Buzon.Vaciar();
                    Campo<Button>(forma, "buttonEnviarCorreos").PerformClick();
                    Assert.Contains("Modo pruebas activo: detecté 2 correo(s) de prueba: pruebas@escuela.example, revisor@escuela.example.", mensajes.Textos[0]);
                    List<Buzon> correos = Buzon.Leer();
                    // In test mode nobody is skipped: Ortiz Ramos Carla, who has no valid address,
                    // still gets a mail, and all three go only to the test addresses.
                    Assert.Equal(3, correos.Count);
                    foreach (Buzon correo in correos)
                    {
                        Assert.Equal("pruebas@escuela.example, revisor@escuela.example", correo.Cabecera("X-RcptTo"));
                        // Test mode marks the subject with [PRUEBA].
                        Assert.Equal("correo: [PRUEBA] Calificaciones pendientes", correo.Cabecera("Subject"));
                    }
                    Assert.Contains(correos, c => c.Html.Contains("Estimado(a) Ortiz Ramos Carla:"));
                }
            });
        }

        [Fact]
        public void EnListasDeAsistenciaCadaGrupoLlevaSusAlumnosNuevosYElExcelLaFecha()
        {
            EnHiloUI(delegate
            {
                using (Mensajes mensajes = new Mensajes(DialogResult.Yes))
                {
                    // Opens the attendance-list job instead of the default pending-grades job.
                    FormEnvio forma = Abrir("ListasDeAsistencia");
                    // The date and hour form the cutoff. It appears as 03/02/2025 14:00 in the
                    // body and as 03-02-2025 14-00 in the export's file name.
                    Campo<DateTimePicker>(forma, "dateTimePickerFechaInscripcion").Value = new DateTime(2025, 2, 3);
                    Seleccionar(Campo<ComboBox>(forma, "comboBoxHoraInscripcion"), "14:00 hrs.");
                    Consultar(forma);
                    Buzon.Vaciar();
                    Campo<Button>(forma, "buttonEnviarCorreos").PerformClick();
                    Buzon garcia = Buzon.Leer().Single(c => c.Cabecera("X-RcptTo").StartsWith("ana.garcia"));
                    Assert.Equal("correo: Actualización de listas de grupo", garcia.Cabecera("Subject"));
                    Assert.Contains("<strong>Inscritos a partir de:</strong> 03/02/2025 14:00", garcia.Html);
                    // Each professor's mail lists students with number, name, institutional and
                    // personal address. Gloria Delgado Estrada appears in García's mail and
                    // Barrios does not.
                    Assert.Contains("<td>3</td><td>Delgado Estrada Gloria</td><td>a3@alumnos.escuela.example</td><td>gloria@correo.example</td>", garcia.Html);
                    Assert.DoesNotContain("Barrios", garcia.Html);

                    string archivo = Path.Combine(ESCRITORIO, "Profesores con alumnos inscritos a partir de una fecha - ENE-JUN 2025 - desde 03-02-2025 14-00.xlsx");
                    File.Delete(archivo);
                    Campo<Button>(forma, "buttonExportarExcel").PerformClick();
                    // The export message is the last text, after the ones shown by the send.
                    Assert.Equal("Se exportó el archivo:\r\n" + archivo, mensajes.Textos.Last());
                    Assert.True(File.Exists(archivo));
                }
            });
        }

        [Fact]
        public void ExportarEscribeLaRejillaComoSeVeOAvisaQueNoHayDatos()
        {
            EnHiloUI(delegate
            {
                using (Mensajes mensajes = new Mensajes(DialogResult.OK))
                {
                    FormEnvio forma = Abrir(null);
                    // Before any query the grid is empty, so the export shows only this warning
                    // and writes nothing.
                    Campo<Button>(forma, "buttonExportarExcel").PerformClick();
                    Assert.Equal(new[] { "No hay datos para exportar." }, mensajes.Textos);

                    DataGridView grid = Consultar(forma);
                    // The file name carries the job title, the cycle text ENE-JUN 2025 and
                    // Ordinario.
                    string archivo = Path.Combine(ESCRITORIO, "Profesores con calificaciones pendientes - ENE-JUN 2025 - Ordinario.xlsx");
                    File.Delete(archivo);
                    Campo<Button>(forma, "buttonExportarExcel").PerformClick();
                    using (XLWorkbook libro = new XLWorkbook(archivo))
                    {
                        IXLWorksheet hoja = libro.Worksheet(1);
                        // Headers are expected exactly as the user sees them: visible columns
                        // only, in display order.
                        List<string> esperados = grid.Columns.Cast<DataGridViewColumn>().Where(c => c.Visible).OrderBy(c => c.DisplayIndex).Select(c => c.HeaderText).ToList();
                        Assert.Equal(esperados, hoja.Row(1).CellsUsed().Select(c => c.GetString()).ToList());
                        // One header row plus three data rows.
                        Assert.Equal(4, hoja.RowsUsed().Count());
                        int id = esperados.IndexOf("Núm.") + 1;
                        int pendientes = esperados.IndexOf("Pendientes") + 1;
                        // Núm. is written as a number, while Grupo keeps its leading zero as 01
                        // and Pendientes stays the text 2 de 3.
                        Assert.Equal(XLDataType.Number, hoja.Cell(2, id).DataType);
                        Assert.Equal("2 de 3", hoja.Cell(2, pendientes).GetString());
                        Assert.Equal("01", hoja.Cell(2, esperados.IndexOf("Grupo") + 1).GetString());
                    }
                }
            });
        }
    }
}
