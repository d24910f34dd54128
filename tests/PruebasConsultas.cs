/*
 * Runs the form's query modes end to end and checks what a user would see in them. Each test hands
 * its body to EnHiloUI so it runs on the shared UI thread, and opens a Mensajes that answers any
 * message box with OK. It opens the form with Abrir, sets filters on private controls reached by
 * reflection, and queries through Consultar, which waits for the loading panel to hide. Grid
 * columns, read as strings by Columna, and the summary labels are compared with fixed values, so a
 * change to the sample data changes these expectations.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Windows.Forms;
using Xunit;
using static EnvioCorreos_ProfFaltanCalifs.Tests.Ayudante;

namespace EnvioCorreos_ProfFaltanCalifs.Tests
{
    /// <summary>
    /// The query jobs, against the sample data of stubs/sqlserver/datos.sql.
    /// </summary>
    public class PruebasConsultas
    {
        [Fact]
        public void CadaModoMuestraSuTituloYSusFiltros()
        {
            EnHiloUI(delegate
            {
                // Mensajes is disposed at the end of the using block, before EnHiloUI disposes the
                // forms that are still open.
                using (new Mensajes(DialogResult.OK))
                {
                    // A null mode opens the pending-grades view. This form stays open while the
                    // second one is opened, and EnHiloUI disposes both at the end.
                    FormEnvio faltantes = Abrir(null);
                    Assert.Equal("Profesores con calificaciones pendientes", faltantes.Text);
                    Assert.True(Campo<ComboBox>(faltantes, "comboBoxTipoExamen").Visible);
                    Assert.False(Campo<DateTimePicker>(faltantes, "dateTimePickerFechaInscripcion").Visible);
                    Assert.Equal("Consultar", Campo<Button>(faltantes, "buttonConsultar").Text);
                    FormEnvio listas = Abrir("ListasDeAsistencia");
                    Assert.Equal("Profesores con alumnos inscritos a partir de una fecha", listas.Text);
                    Assert.False(Campo<ComboBox>(listas, "comboBoxTipoExamen").Visible);
                    Assert.True(Campo<DateTimePicker>(listas, "dateTimePickerFechaInscripcion").Visible);
                    // The hour filter starts at 00:00 hrs., and in this mode the date picker
                    // replaces the exam-type selector.
                    Assert.Equal("00:00 hrs.", Campo<ComboBox>(listas, "comboBoxHoraInscripcion").Text);
                    Assert.Equal("Generar listado", Campo<Button>(listas, "buttonConsultar").Text);
                }
            });
        }

        [Fact]
        public void LaCargaInicialLlenaCiclosYTiposYElCambioDeCicloLosRehace()
        {
            EnHiloUI(delegate
            {
                using (new Mensajes(DialogResult.OK))
                {
                    FormEnvio forma = Abrir(null);
                    ComboBox ciclos = Campo<ComboBox>(forma, "comboBoxCiclo");
                    ComboBox tipos = Campo<ComboBox>(forma, "comboBoxTipoExamen");
                    Assert.Equal(new[] { "ENE-JUN 2025", "AGO-DIC 2024", "ENE-JUN 2024" }, Textos(ciclos));
                    // Ten types are expected after loading, four of them solicitados entries that
                    // the cycle change below removes.
                    Assert.Equal(new[] { "Ordinario", "Extraordinario", "Título", "Título (solicitados - mar)", "Título (solicitados - jun)", "Regu. (solicitados - mar)", "Regu. (solicitados - jun)", "Parcial 1", "Parcial 2", "Parcial 3" }, Textos(tipos));

                    Seleccionar(tipos, "Parcial 2");
                    // On the second cycle six types remain. A chosen type that is still in the new
                    // list stays selected.
                    ciclos.SelectedIndex = 1;
                    Assert.Equal(new[] { "Ordinario", "Extraordinario", "Título", "Parcial 1", "Parcial 2", "Parcial 3" }, Textos(tipos));
                    Assert.Equal("Parcial 2", tipos.Text);

                    ciclos.SelectedIndex = 0;
                    Seleccionar(tipos, "Regu. (solicitados - jun)");
                    // A solicitados type that the third cycle does not list is expected to give
                    // way to Ordinario.
                    ciclos.SelectedIndex = 2;
                    Assert.Equal("Ordinario", tipos.Text);
                }
            });
        }

        [Fact]
        public void ConsultarUnExamenFinalLlenaLaRejillaConPendientesYCorreos()
        {
            EnHiloUI(delegate
            {
                using (Mensajes mensajes = new Mensajes(DialogResult.OK))
                {
                    FormEnvio forma = Abrir(null);
                    DataGridView grid = Consultar(forma);
                    Assert.Equal(new[] { "García López Ana", "Núñez Pérez Bruno", "Ortiz Ramos Carla" }, Columna(grid, "nombre_profesor"));
                    // Each text reads pending of total. The summary's Pendientes adds the first
                    // numbers, 2 + 1 + 2 = 5, and counts one group per row.
                    Assert.Equal(new[] { "2 de 3", "1 de 2", "2 de 2" }, Columna(grid, "pendientes_texto"));
                    // Columna turns a null or DBNull cell into an empty string, so the third
                    // professor is expected to have no address here.
                    Assert.Equal(new[] { "ana.garcia@escuela.example", "bruno.nunez@escuela.example", "" }, Columna(grid, "email_jalvivio"));
                    Assert.Equal("Núm.", grid.Columns["id"].HeaderText);
                    Assert.Equal("Pendientes", grid.Columns["pendientes_texto"].HeaderText);
                    // The plain email column stays in the grid but hidden, while email_jalvivio is
                    // read above.
                    Assert.False(grid.Columns["email"].Visible);
                    Assert.Equal("Grupos: 3   Profesores: 3   Pendientes: 5", Campo<Label>(forma, "labelResumen").Text);

                    Seleccionar(Campo<ComboBox>(forma, "comboBoxTipoExamen"), "Título");
                    grid = Consultar(forma);
                    Assert.Equal(new[] { "HAB-101", "HAB-102", "HAB-103" }, Columna(grid, "clave_habitat"));
                    Assert.Equal(new[] { "1 de 2", "1 de 1", "1 de 1" }, Columna(grid, "pendientes_texto"));
                    Assert.Equal("Título", Columna(grid, "desc_tipo_examen")[0]);
                    // Both queries must end without any message box, since Mensajes would have
                    // recorded its text.
                    Assert.Empty(mensajes.Textos);
                }
            });
        }

        [Fact]
        public void MostrarInglesAgregaLaMateriaDeIngles()
        {
            EnHiloUI(delegate
            {
                using (new Mensajes(DialogResult.OK))
                {
                    FormEnvio forma = Abrir(null);
                    Campo<CheckBox>(forma, "checkBoxMostrarIngles").Checked = true;
                    DataGridView grid = Consultar(forma);
                    // With the checkbox on, the English subject is expected as an extra first row,
                    // 1 de 2.
                    Assert.Equal(new[] { "Inglés I", "Diseño Básico", "Geometría Descriptiva", "Historia del Arte" }, Columna(grid, "nombre_materia"));
                    Assert.Equal("1 de 2", Columna(grid, "pendientes_texto")[0]);
                }
            });
        }

        [Fact]
        public void ConsultarUnParcialCuentaLasCalificacionesParciales()
        {
            EnHiloUI(delegate
            {
                using (new Mensajes(DialogResult.OK))
                {
                    FormEnvio forma = Abrir(null);
                    Seleccionar(Campo<ComboBox>(forma, "comboBoxTipoExamen"), "Parcial 1");
                    DataGridView grid = Consultar(forma);
                    Assert.Equal(new[] { "01", "01", "02" }, Columna(grid, "clave_grupo"));
                    // The first row differs from the Ordinario run above, 1 de 3 against 2 de 3,
                    // while the group keys show two rows in group 01.
                    Assert.Equal(new[] { "1 de 3", "1 de 2", "2 de 2" }, Columna(grid, "pendientes_texto"));
                    Assert.Equal("Parcial 1", Columna(grid, "desc_tipo_examen")[0]);
                }
            });
        }

        [Fact]
        public void ConsultarSolicitadosDelMesMuestraPendientesOLaListaCompleta()
        {
            EnHiloUI(delegate
            {
                using (new Mensajes(DialogResult.OK))
                {
                    FormEnvio forma = Abrir(null);
                    ComboBox mostrar = Campo<ComboBox>(forma, "comboBoxTipoListadoTitulo");
                    Seleccionar(Campo<ComboBox>(forma, "comboBoxTipoExamen"), "Título (solicitados - mar)");
                    // A solicitados type shows the Mostrar selector and hides the English
                    // checkbox.
                    Assert.True(mostrar.Visible);
                    Assert.False(Campo<CheckBox>(forma, "checkBoxMostrarIngles").Visible);
                    DataGridView grid = Consultar(forma);
                    Assert.Equal(new[] { "1 de 2", "1 de 1" }, Columna(grid, "pendientes_texto"));
                    Assert.Equal("ET - mar", Columna(grid, "desc_tipo_examen")[0]);
                    // The second row has no exam date, which Columna shows as an empty cell.
                    Assert.Equal(new[] { "20/03/2025", "" }, Columna(grid, "fecha_examen"));
                    Assert.Equal("10:00 hrs.", Columna(grid, "hora_examen")[0]);
                    Assert.Equal("A-12", Columna(grid, "salon")[0]);

                    // Index 1 asks for the full list. The column then holds bare counts under the
                    // header Solicitados, and _alumnosGrupos is expected to hold 3 rows, the 2 + 1
                    // of the column.
                    mostrar.SelectedIndex = 1;
                    grid = Consultar(forma);
                    Assert.Equal(new[] { "2", "1" }, Columna(grid, "pendientes_texto"));
                    Assert.Equal("Solicitados", grid.Columns["pendientes_texto"].HeaderText);
                    Assert.Equal(3, Campo<DataTable>(forma, "_alumnosGrupos").Rows.Count);

                    Seleccionar(Campo<ComboBox>(forma, "comboBoxTipoExamen"), "Regu. (solicitados - mar)");
                    // Index 0 is set again after the type change, so the regularization type is
                    // queried in the pending view and gives one row.
                    mostrar.SelectedIndex = 0;
                    grid = Consultar(forma);
                    Assert.Equal(new[] { "1 de 2" }, Columna(grid, "pendientes_texto"));
                    Assert.Equal("Regu. - mar", Columna(grid, "desc_tipo_examen")[0]);
                }
            });
        }

        [Fact]
        public void CambiarUnFiltroLimpiaLosResultados()
        {
            EnHiloUI(delegate
            {
                using (new Mensajes(DialogResult.OK))
                {
                    FormEnvio forma = Abrir(null);
                    DataGridView grid = Consultar(forma);
                    Assert.Equal(3, grid.Rows.Count);
                    Seleccionar(Campo<ComboBox>(forma, "comboBoxTipoExamen"), "Extraordinario");
                    // Changing the exam type unbinds the grid at once, without a new query, and
                    // resets the summary.
                    Assert.Null(grid.DataSource);
                    Assert.Equal("Sin consulta", Campo<Label>(forma, "labelResumen").Text);
                }
            });
        }

        [Fact]
        public void LaBusquedaFiltraSugiereYConfirmaPorProfesorOMateria()
        {
            EnHiloUI(delegate
            {
                using (new Mensajes(DialogResult.OK))
                {
                    FormEnvio forma = Abrir(null);
                    Campo<CheckBox>(forma, "checkBoxMostrarIngles").Checked = true;
                    DataGridView grid = Consultar(forma);
                    TextBox buscar = Campo<TextBox>(forma, "textBoxBuscar");
                    ListBox sugerencias = Campo<ListBox>(forma, "listBoxResultados");

                    // Typing filters the grid and fills the suggestion list. Each suggestion is
                    // prefixed by the field it matched.
                    buscar.Text = "gar";
                    Assert.Equal(new[] { "García López Ana" }, Columna(grid, "nombre_profesor"));
                    Assert.Equal(new[] { "Profesor: García López Ana" }, Sugerencias(sugerencias));

                    // The accent-free text nunez still finds Núñez in the suggestions.
                    buscar.Text = "nunez";
                    Assert.Equal(new[] { "Profesor: Núñez Pérez Bruno" }, Sugerencias(sugerencias));

                    // The grid matches inside words; the suggestions only at the start of a word.
                    buscar.Text = "ptiva";
                    Assert.Equal(new[] { "Geometría Descriptiva" }, Columna(grid, "nombre_materia"));
                    Assert.Empty(Sugerencias(sugerencias));

                    buscar.Text = "ing";
                    Assert.Equal(new[] { "Materia: ING-1 - Inglés I" }, Sugerencias(sugerencias));
                    // The private KeyDown handler is called with Return to confirm the only
                    // suggestion. The grid keeps that subject's row, the box shows the filter text
                    // instead of the typed word, the list hides, and the selection summary counts
                    // the single row.
                    Llamar(forma, "textBoxBuscar_KeyDown", buscar, new KeyEventArgs(Keys.Return));
                    Assert.Equal(new[] { "Inglés I" }, Columna(grid, "nombre_materia"));
                    Assert.Equal("CONVERT(clave_materia, 'System.String') = '75501'", buscar.Text);
                    Assert.False(sugerencias.Visible);
                    Assert.Equal("Selección: Grupos: 1   Profesores: 1   Pendientes: 1", Campo<Label>(forma, "labelResumenSeleccion").Text);

                    // Here the suggestion is picked by index and confirmed through
                    // ConfirmarBusqueda. labelResumen itself is expected to count only the
                    // remaining row.
                    buscar.Text = "1002";
                    sugerencias.SelectedIndex = 0;
                    Llamar(forma, "ConfirmarBusqueda");
                    Assert.Equal(new[] { "HAB-102" }, Columna(grid, "clave_habitat"));
                    Assert.Equal("Grupos: 1   Profesores: 1   Pendientes: 1", Campo<Label>(forma, "labelResumen").Text);
                }
            });
        }

        [Fact]
        public void GenerarListadoMuestraLosGruposConAlumnosNuevos()
        {
            EnHiloUI(delegate
            {
                using (new Mensajes(DialogResult.OK))
                {
                    FormEnvio forma = Abrir("ListasDeAsistencia");
                    Campo<DateTimePicker>(forma, "dateTimePickerFechaInscripcion").Value = new DateTime(2025, 2, 3);
                    // A professor with two new groups appears once per group. The summary
                    // therefore counts 4 groups but 3 professors, and Alumnos is 1 + 1 + 1 + 1 =
                    // 4.
                    Seleccionar(Campo<ComboBox>(forma, "comboBoxHoraInscripcion"), "14:00 hrs.");
                    DataGridView grid = Consultar(forma);
                    Assert.Equal(new[] { "García López Ana", "Núñez Pérez Bruno", "Núñez Pérez Bruno", "Ortiz Ramos Carla" }, Columna(grid, "nombre_profesor"));
                    Assert.Equal(new[] { "01", "02", "01", "02" }, Columna(grid, "clave_grupo"));
                    Assert.Equal(new[] { "1", "1", "1", "1" }, Columna(grid, "pendientes_texto"));
                    Assert.Equal("Inscritos", grid.Columns["pendientes_texto"].HeaderText);
                    // This mode hides the exam description column and renames the count column
                    // Inscritos.
                    Assert.False(grid.Columns["desc_tipo_examen"].Visible);
                    Assert.Equal(new[] { "ana.garcia@escuela.example", "bruno.nunez@escuela.example", "bruno.nunez@escuela.example", "" }, Columna(grid, "email_jalvivio"));
                    Assert.Equal("Grupos: 4   Profesores: 3   Alumnos: 4", Campo<Label>(forma, "labelResumen").Text);

                    // Another cutoff date discards the list built for the old one.
                    Campo<DateTimePicker>(forma, "dateTimePickerFechaInscripcion").Value = new DateTime(2025, 2, 4);
                    Assert.Null(grid.DataSource);
                }
            });
        }

        /// <summary>
        /// Returns an empty list while the box is hidden, so an empty result can mean a hidden list
        /// as well as no matches.
        /// </summary>
        private static List<string> Sugerencias(ListBox sugerencias)
        {
            List<string> textos = new List<string>();
            if (!sugerencias.Visible) return textos;
            foreach (object item in sugerencias.Items) textos.Add(item.ToString());
            return textos;
        }
    }
}
