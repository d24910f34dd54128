/*
 * Windows Forms screen that finds professors who still owe grades, or whose groups gained students
 * after a chosen date and hour, and mails each of them an HTML summary. At Shown it loads the
 * faculty row and the cycle list on a background worker; choosing a cycle rebuilds the exam-type
 * list, and any filter change clears the results. Consultar runs the query for the active mode on
 * a worker, adds email and search columns and binds a DataView that the search box filters and
 * draws suggestions from. Sending groups the visible or selected grid rows by professor, builds
 * one message each with embedded logos and retries each failed send.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Data.SqlClient;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Mail;
using System.Text;
using System.Windows.Forms;
using System.Reflection;
using System.Text.RegularExpressions;

using EnvioCorreos_ProfFaltanCalifs.Properties;
using MandarGridAExcel;

namespace EnvioCorreos_ProfFaltanCalifs
{
    public partial class FormEnvio : Form
    {
        /// <summary>
        /// Each query opens and disposes its own SqlConnection built from this string.
        /// </summary>
        private readonly string _cadenaConexion;
        /// <summary>
        /// Fixed for the form's lifetime; layout, queries, grid headers and mail text all branch on
        /// it.
        /// </summary>
        private readonly ModalidadEnvio _modalidad;
        private ComboBox comboBoxCiclo;
        private ComboBox comboBoxTipoExamen;
        private Label labelTipoListadoTitulo;
        private ComboBox comboBoxTipoListadoTitulo;
        private Label labelNotaTipoListadoTitulo;
        private DateTimePicker dateTimePickerFechaInscripcion;
        private ComboBox comboBoxHoraInscripcion;
        private CheckBox checkBoxMostrarIngles;
        private Button buttonConsultar;
        private Button buttonExportarExcel;
        private DataGridView dataGridViewResultados;
        private TextBox textBoxBuscar;
        private TextBox textBoxMensaje;
        private ListBox listBoxResultados;
        private Label labelResumen;
        private Label labelResumenSeleccion;
        private Button buttonVistaPreviaCorreo;
        private Button buttonEnviarCorreos;
        private RadioButton radioButtonEnviarTodos;
        private RadioButton radioButtonEnviarSeleccionados;
        private Panel panelCarga;
        private Label labelCarga;
        private ProgressBar progressBarCarga;
        /// <summary>
        /// View over the last query result; the grid, the search filter, both summaries and the
        /// suggestion list all read it. Null means there is no current query.
        /// </summary>
        private DataView _vistaResultados;
        /// <summary>
        /// Single row from dbo.Facultad loaded at startup; it supplies the dependency id that picks
        /// the sender address, the name shown in mails, the stored logo and the number of partial
        /// exams.
        /// </summary>
        private DataTable _facultad;
        /// <summary>
        /// Per-student rows used for the student tables inside each mail. The attendance query sets
        /// it, the solicited-exam query sets it when the list view is on, and mail building loads
        /// it on demand.
        /// </summary>
        private DataTable _alumnosGrupos;
        /// <summary>
        /// Key/value pairs read once from an embedded text resource; only the test-mode keys are
        /// looked up.
        /// </summary>
        private Dictionary<string, string> _configCorreosPrueba;
        /// <summary>
        /// Set while ConfirmarBusqueda writes into the search box, so TextChanged does not refilter
        /// over the exact filter it just applied.
        /// </summary>
        private bool _actualizandoTextoBusqueda;
        /// <summary>
        /// These two flags let change handlers ignore selection events raised while combo items are
        /// rebuilt in code, so a reload neither clears results nor starts another reload.
        /// </summary>
        private bool _cargandoCiclos;
        private bool _cargandoCombos;
        /// <summary>
        /// Cap on the entries in the suggestion list.
        /// </summary>
        private const int MAX_BUSQUEDA = 50;
        /// <summary>
        /// Five minutes, applied to every command this form runs.
        /// </summary>
        private const int SQL_COMMAND_TIMEOUT_SEGUNDOS = 300;
        /// <summary>
        /// Content-ID values that tie the cid: image sources in the mail HTML to the linked logo
        /// resources added in EnviarCorreoHtml.
        /// </summary>
        private const string CID_LOGO_JALVIVIO = "logo-jalvivio";
        private const string CID_LOGO_FACULTAD = "logo-facultad";

        /// <summary>
        /// Without a mode argument the form opens in the pending-grades mode.
        /// </summary>
        public FormEnvio(string cadenaConexion) : this(cadenaConexion, "FaltanCalificaciones") { }

        public FormEnvio(string cadenaConexion, string modalidad)
        {
            _cadenaConexion = cadenaConexion;
            // Any string other than exactly ListasDeAsistencia, including null or another casing,
            // selects FaltanCalificaciones.
            _modalidad = modalidad == "ListasDeAsistencia" ? ModalidadEnvio.ListasDeAsistencia : ModalidadEnvio.FaltanCalificaciones;
            InitializeComponent();
            // Test-mail settings are read once here, so the send confirmation and every later send
            // use the same values.
            _configCorreosPrueba = CargarConfiguracionCorreosPrueba();
            // Loading waits for Shown, so the window and its loading panel are on screen before
            // the worker starts.
            Shown += FormEnvio_Shown;
        }

        /// <summary>
        /// Builds every control in code. The date and hour pickers occupy the spots of the
        /// exam-type combo and the English checkbox, and the mode decides which set is visible;
        /// buttons and the summary label move left in attendance mode. The two background panels
        /// are sent to back so the labels over them show. The loading panel is created after the
        /// other controls so it sits on top, and the click hook runs last so it reaches every child
        /// already added, the loading panel included.
        /// </summary>
        private void InitializeComponent()
        {
            bool listas = _modalidad == ModalidadEnvio.ListasDeAsistencia;
            Text = listas ? "Profesores con alumnos inscritos a partir de una fecha" : "Profesores con calificaciones pendientes";
            StartPosition = FormStartPosition.CenterScreen;
            MinimumSize = new Size(980, 780);
            Size = new Size(1120, 850);
            BackColor = Color.FromArgb(214, 221, 231);
            Font = new Font("Arial", 9F, FontStyle.Regular, GraphicsUnit.Point, 0);
            ForeColor = Color.Black;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;

            TextBox tituloTextBox = CrearTitulo(listas ? "ENVÍO DE CORREOS A PROFESORES CON" : "CONSULTA DE PROFESORES QUE", 12);
            TextBox subtituloTextBox = CrearTitulo(listas ? "ALUMNOS INSCRITOS A PARTIR DE UNA FECHA" : "FALTAN DE ENTREGAR CALIFICACIONES", 44);

            Panel filtroPanel = new Panel();
            filtroPanel.BackColor = Color.FromArgb(231, 233, 240);
            filtroPanel.BorderStyle = BorderStyle.Fixed3D;
            filtroPanel.Location = new Point(12, 84);
            filtroPanel.Size = new Size(1076, 86);
            filtroPanel.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;

            Label cicloLabel = new Label();
            cicloLabel.AutoSize = true;
            cicloLabel.BackColor = Color.FromArgb(231, 233, 240);
            cicloLabel.Location = new Point(24, 96);
            cicloLabel.Text = "Ciclo y periodo";
            comboBoxCiclo = new ComboBox();
            comboBoxCiclo.DropDownStyle = ComboBoxStyle.DropDownList;
            comboBoxCiclo.Location = new Point(24, 117);
            comboBoxCiclo.Size = new Size(180, 23);
            comboBoxCiclo.SelectedIndexChanged += comboBoxCiclo_SelectedIndexChanged;

            Label tipoExamenLabel = new Label();
            tipoExamenLabel.AutoSize = true;
            tipoExamenLabel.BackColor = Color.FromArgb(231, 233, 240);
            tipoExamenLabel.Location = new Point(220, 96);
            tipoExamenLabel.Text = "Tipo de examen";
            comboBoxTipoExamen = new ComboBox();
            comboBoxTipoExamen.DropDownStyle = ComboBoxStyle.DropDownList;
            comboBoxTipoExamen.Location = new Point(220, 117);
            comboBoxTipoExamen.Size = new Size(190, 23);
            comboBoxTipoExamen.SelectedIndexChanged += comboBoxTipoExamen_SelectedIndexChanged;

            labelTipoListadoTitulo = new Label();
            labelTipoListadoTitulo.AutoSize = true;
            labelTipoListadoTitulo.BackColor = Color.FromArgb(231, 233, 240);
            labelTipoListadoTitulo.Location = new Point(430, 96);
            labelTipoListadoTitulo.Text = "¿Qué quieres mostrar?";
            labelTipoListadoTitulo.Visible = false;
            comboBoxTipoListadoTitulo = new ComboBox();
            comboBoxTipoListadoTitulo.DropDownStyle = ComboBoxStyle.DropDownList;
            comboBoxTipoListadoTitulo.Location = new Point(430, 117);
            comboBoxTipoListadoTitulo.Size = new Size(190, 23);
            comboBoxTipoListadoTitulo.Items.Add("Calificaciones pendientes");
            comboBoxTipoListadoTitulo.Items.Add("Lista solicitados");
            comboBoxTipoListadoTitulo.SelectedIndex = 0;
            comboBoxTipoListadoTitulo.SelectedIndexChanged += comboBoxTipoListadoTitulo_SelectedIndexChanged;
            comboBoxTipoListadoTitulo.Visible = false;
            labelNotaTipoListadoTitulo = new Label();
            labelNotaTipoListadoTitulo.AutoSize = false;
            labelNotaTipoListadoTitulo.BackColor = Color.FromArgb(231, 233, 240);
            labelNotaTipoListadoTitulo.ForeColor = Color.FromArgb(90, 95, 105);
            labelNotaTipoListadoTitulo.Font = new Font("Arial", 8F, FontStyle.Regular, GraphicsUnit.Point, 0);
            labelNotaTipoListadoTitulo.Location = new Point(430, 143);
            labelNotaTipoListadoTitulo.Size = new Size(470, 16);
            labelNotaTipoListadoTitulo.Text = "Incluye solicitados y muestra la calificación capturada cuando exista.";
            labelNotaTipoListadoTitulo.Visible = false;

            Label fechaInscripcionLabel = new Label();
            fechaInscripcionLabel.AutoSize = true;
            fechaInscripcionLabel.BackColor = Color.FromArgb(231, 233, 240);
            fechaInscripcionLabel.Location = new Point(220, 96);
            fechaInscripcionLabel.Text = "Inscritos a partir de";
            fechaInscripcionLabel.Visible = listas;
            dateTimePickerFechaInscripcion = new DateTimePicker();
            dateTimePickerFechaInscripcion.Format = DateTimePickerFormat.Short;
            dateTimePickerFechaInscripcion.Location = new Point(220, 117);
            dateTimePickerFechaInscripcion.Size = new Size(145, 23);
            dateTimePickerFechaInscripcion.ValueChanged += filtro_Changed;
            dateTimePickerFechaInscripcion.Visible = listas;

            Label horaInscripcionLabel = new Label();
            horaInscripcionLabel.AutoSize = true;
            horaInscripcionLabel.BackColor = Color.FromArgb(231, 233, 240);
            horaInscripcionLabel.Location = new Point(385, 96);
            horaInscripcionLabel.Text = "A partir de la hora";
            horaInscripcionLabel.Visible = listas;
            comboBoxHoraInscripcion = new ComboBox();
            comboBoxHoraInscripcion.DropDownStyle = ComboBoxStyle.DropDownList;
            comboBoxHoraInscripcion.Location = new Point(385, 117);
            comboBoxHoraInscripcion.Size = new Size(120, 23);
            comboBoxHoraInscripcion.SelectedIndexChanged += filtro_Changed;
            comboBoxHoraInscripcion.Visible = listas;

            checkBoxMostrarIngles = new CheckBox();
            checkBoxMostrarIngles.AutoSize = true;
            checkBoxMostrarIngles.BackColor = Color.FromArgb(231, 233, 240);
            checkBoxMostrarIngles.Location = new Point(430, 120);
            checkBoxMostrarIngles.Text = "Mostrar Inglés";
            checkBoxMostrarIngles.CheckedChanged += filtro_Changed;

            buttonConsultar = new Button();
            buttonConsultar.Location = listas ? new Point(525, 114) : new Point(645, 114);
            buttonConsultar.Size = new Size(110, 30);
            buttonConsultar.Text = listas ? "Generar listado" : "Consultar";
            buttonConsultar.Click += buttonConsultar_Click;
            EstilizarBoton(buttonConsultar);

            buttonExportarExcel = new Button();
            buttonExportarExcel.Location = listas ? new Point(649, 114) : new Point(765, 114);
            buttonExportarExcel.Size = new Size(120, 30);
            buttonExportarExcel.Text = "Exportar Excel";
            buttonExportarExcel.Click += buttonExportarExcel_Click;
            EstilizarBoton(buttonExportarExcel);

            buttonVistaPreviaCorreo = new Button();
            buttonVistaPreviaCorreo.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            buttonVistaPreviaCorreo.Location = new Point(840, 742);
            buttonVistaPreviaCorreo.Size = new Size(84, 30);
            buttonVistaPreviaCorreo.Text = "Vista previa";
            buttonVistaPreviaCorreo.Click += buttonVistaPreviaCorreo_Click;
            EstilizarBoton(buttonVistaPreviaCorreo);

            buttonEnviarCorreos = new Button();
            buttonEnviarCorreos.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            buttonEnviarCorreos.Location = new Point(934, 742);
            buttonEnviarCorreos.Size = new Size(150, 30);
            buttonEnviarCorreos.Text = "Enviar Correos";
            buttonEnviarCorreos.Click += buttonEnviarCorreos_Click;
            EstilizarBoton(buttonEnviarCorreos);

            labelResumen = new Label();
            labelResumen.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            labelResumen.Location = listas ? new Point(790, 120) : new Point(905, 120);
            labelResumen.Size = listas ? new Size(300, 20) : new Size(180, 20);
            labelResumen.BackColor = Color.FromArgb(231, 233, 240);
            labelResumen.Text = "Sin consulta";
            labelResumen.TextAlign = ContentAlignment.MiddleLeft;

            labelResumenSeleccion = new Label();
            labelResumenSeleccion.Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            labelResumenSeleccion.Location = new Point(242, 592);
            labelResumenSeleccion.Size = new Size(842, 20);
            labelResumenSeleccion.Text = "Selección: sin grupos seleccionados";
            labelResumenSeleccion.TextAlign = ContentAlignment.MiddleRight;

            dataGridViewResultados = new DataGridView();
            dataGridViewResultados.AllowUserToAddRows = false;
            dataGridViewResultados.AllowUserToDeleteRows = false;
            dataGridViewResultados.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            dataGridViewResultados.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.DisplayedCells;
            dataGridViewResultados.BackgroundColor = Color.White;
            dataGridViewResultados.GridColor = Color.DimGray;
            dataGridViewResultados.Location = new Point(16, 190);
            dataGridViewResultados.ReadOnly = true;
            dataGridViewResultados.MultiSelect = true;
            dataGridViewResultados.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            dataGridViewResultados.Size = new Size(1068, 384);
            dataGridViewResultados.SelectionChanged += dataGridViewResultados_SelectionChanged;
            EstilizarGrid(dataGridViewResultados);

            listBoxResultados = new ListBox();
            listBoxResultados.Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            listBoxResultados.BackColor = Color.Azure;
            listBoxResultados.ForeColor = Color.Black;
            listBoxResultados.Location = new Point(16, 638);
            listBoxResultados.Size = new Size(1068, 72);
            listBoxResultados.Visible = false;
            MostrarResumenSeleccion();
            listBoxResultados.KeyDown += listBoxResultados_KeyDown;
            listBoxResultados.Leave += busqueda_Leave;
            listBoxResultados.MouseClick += listBoxResultados_MouseClick;

            Label buscarLabel = new Label();
            buscarLabel.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            buscarLabel.AutoSize = true;
            buscarLabel.Location = new Point(16, 592);
            buscarLabel.Text = "Buscar profesor o materia";
            textBoxBuscar = new TextBox();
            textBoxBuscar.Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            textBoxBuscar.Location = new Point(16, 614);
            textBoxBuscar.Size = new Size(1068, 21);
            textBoxBuscar.TextChanged += textBoxBuscar_TextChanged;
            textBoxBuscar.KeyDown += textBoxBuscar_KeyDown;
            textBoxBuscar.Leave += busqueda_Leave;

            Panel mensajePanel = new Panel();
            mensajePanel.Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            mensajePanel.BackColor = Color.FromArgb(231, 233, 240);
            mensajePanel.BorderStyle = BorderStyle.Fixed3D;
            mensajePanel.Location = new Point(16, 646);
            mensajePanel.Size = new Size(1068, 130);

            Label mensajeLabel = new Label();
            mensajeLabel.AutoSize = true;
            mensajeLabel.BackColor = Color.FromArgb(231, 233, 240);
            mensajeLabel.Location = new Point(24, 662);
            mensajeLabel.Text = "Mensaje para el correo";
            textBoxMensaje = new TextBox();
            textBoxMensaje.AcceptsReturn = true;
            textBoxMensaje.AcceptsTab = true;
            textBoxMensaje.Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            textBoxMensaje.Location = new Point(24, 684);
            textBoxMensaje.Multiline = true;
            textBoxMensaje.ScrollBars = ScrollBars.Vertical;
            textBoxMensaje.Size = new Size(1052, 50);
            textBoxMensaje.Text = listas ? "Favor de revisar la actualización de alumnos inscritos en sus grupos." : "Favor de entregar las calificaciones pendientes a la brevedad.";

            radioButtonEnviarTodos = new RadioButton();
            radioButtonEnviarTodos.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            radioButtonEnviarTodos.AutoSize = true;
            radioButtonEnviarTodos.BackColor = Color.FromArgb(231, 233, 240);
            radioButtonEnviarTodos.Checked = true;
            radioButtonEnviarTodos.Location = new Point(24, 748);
            radioButtonEnviarTodos.Text = "Enviar todos los correos";

            radioButtonEnviarSeleccionados = new RadioButton();
            radioButtonEnviarSeleccionados.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            radioButtonEnviarSeleccionados.AutoSize = true;
            radioButtonEnviarSeleccionados.BackColor = Color.FromArgb(231, 233, 240);
            radioButtonEnviarSeleccionados.Location = new Point(190, 748);
            radioButtonEnviarSeleccionados.Text = "Enviar solo renglones seleccionados";

            Controls.Add(filtroPanel);
            Controls.Add(tituloTextBox);
            Controls.Add(subtituloTextBox);
            Controls.Add(cicloLabel);
            Controls.Add(comboBoxCiclo);
            Controls.Add(tipoExamenLabel);
            Controls.Add(comboBoxTipoExamen);
            Controls.Add(labelTipoListadoTitulo);
            Controls.Add(comboBoxTipoListadoTitulo);
            Controls.Add(labelNotaTipoListadoTitulo);
            Controls.Add(fechaInscripcionLabel);
            Controls.Add(dateTimePickerFechaInscripcion);
            Controls.Add(horaInscripcionLabel);
            Controls.Add(comboBoxHoraInscripcion);
            Controls.Add(checkBoxMostrarIngles);
            Controls.Add(buttonConsultar);
            Controls.Add(buttonExportarExcel);
            Controls.Add(labelResumen);
            Controls.Add(labelResumenSeleccion);
            Controls.Add(dataGridViewResultados);
            Controls.Add(listBoxResultados);
            Controls.Add(buscarLabel);
            Controls.Add(textBoxBuscar);
            Controls.Add(mensajePanel);
            Controls.Add(mensajeLabel);
            Controls.Add(textBoxMensaje);
            Controls.Add(radioButtonEnviarTodos);
            Controls.Add(radioButtonEnviarSeleccionados);
            Controls.Add(buttonVistaPreviaCorreo);
            Controls.Add(buttonEnviarCorreos);
            filtroPanel.SendToBack();
            mensajePanel.SendToBack();
            tipoExamenLabel.Visible = !listas;
            comboBoxTipoExamen.Visible = !listas;
            checkBoxMostrarIngles.Visible = !listas;
            ActualizarVisibilidadTipoListadoTitulo();
            CrearPanelCarga();
            RegistrarOcultarBusquedaAlClick(this);
        }

        /// <summary>
        /// Builds the overlay shown during background work; its marquee bar animates without a
        /// known total. MostrarCarga recenters it each time, since the client size at creation can
        /// differ from the size when shown.
        /// </summary>
        private void CrearPanelCarga()
        {
            panelCarga = new Panel();
            panelCarga.Anchor = AnchorStyles.None;
            panelCarga.BackColor = Color.LemonChiffon;
            panelCarga.BorderStyle = BorderStyle.FixedSingle;
            // Centering uses the fixed 360x110 size; for a client 1100 pixels wide the left edge
            // lands at (1100-360)/2 = 370.
            panelCarga.Location = new Point((ClientSize.Width - 360) / 2, (ClientSize.Height - 110) / 2);
            panelCarga.Size = new Size(360, 110);
            panelCarga.Visible = false;

            labelCarga = new Label();
            labelCarga.AutoSize = false;
            labelCarga.Location = new Point(18, 18);
            labelCarga.Size = new Size(324, 24);
            labelCarga.TextAlign = ContentAlignment.MiddleCenter;
            labelCarga.Text = "Cargando información...";

            progressBarCarga = new ProgressBar();
            progressBarCarga.Location = new Point(18, 56);
            progressBarCarga.Size = new Size(324, 22);
            progressBarCarga.Style = ProgressBarStyle.Marquee;
            progressBarCarga.MarqueeAnimationSpeed = 30;

            panelCarga.Controls.Add(labelCarga);
            panelCarga.Controls.Add(progressBarCarga);
            Controls.Add(panelCarga);
            panelCarga.BringToFront();
        }

        /// <summary>
        /// Titles are read-only borderless text boxes without a tab stop, and Enter moves focus to
        /// the grid, so a title never keeps the caret.
        /// </summary>
        private TextBox CrearTitulo(string texto, int y)
        {
            TextBox titulo = new TextBox();
            titulo.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            titulo.BackColor = Color.FromArgb(214, 221, 231);
            titulo.BorderStyle = BorderStyle.None;
            titulo.Cursor = Cursors.Arrow;
            titulo.Font = new Font("Arial", 20.25F, FontStyle.Bold, GraphicsUnit.Point, 0);
            titulo.ForeColor = Color.Black;
            titulo.Location = new Point(13, y);
            titulo.ReadOnly = true;
            titulo.Size = new Size(1074, 32);
            titulo.TabStop = false;
            titulo.Text = texto;
            titulo.TextAlign = HorizontalAlignment.Center;
            titulo.Enter += titulo_Enter;
            return titulo;
        }

        private void EstilizarBoton(Button button)
        {
            button.BackColor = Color.CornflowerBlue;
            button.BackgroundImage = Resources.textura_oscura;
            button.ForeColor = Color.White;
            button.UseVisualStyleBackColor = false;
        }

        /// <summary>
        /// Both styles set the same colors, so alternating rows look alike; what they fix is the
        /// selection colors, keeping selected rows black on light gray.
        /// </summary>
        private void EstilizarGrid(DataGridView grid)
        {
            DataGridViewCellStyle altStyle = new DataGridViewCellStyle();
            altStyle.BackColor = Color.White;
            altStyle.ForeColor = Color.Black;
            altStyle.SelectionBackColor = Color.Gainsboro;
            altStyle.SelectionForeColor = Color.Black;
            DataGridViewCellStyle defaultStyle = new DataGridViewCellStyle();
            defaultStyle.BackColor = Color.White;
            defaultStyle.ForeColor = Color.Black;
            defaultStyle.SelectionBackColor = Color.Gainsboro;
            defaultStyle.SelectionForeColor = Color.Black;
            // Mono paints cells with this style's own font and does not fill it from the grid.
            defaultStyle.Font = grid.Font;
            grid.AlternatingRowsDefaultCellStyle = altStyle;
            grid.DefaultCellStyle = defaultStyle;
        }

        /// <summary>
        /// Focus moves to the grid whenever a title box would receive it, for example on a mouse
        /// click.
        /// </summary>
        private void titulo_Enter(object sender, EventArgs e)
        {
            ActiveControl = dataGridViewResultados;
        }

        private void FormEnvio_Shown(object sender, EventArgs e)
        {
            IniciarCargaInicial();
        }

        /// <summary>
        /// Runs the two startup queries off the UI thread with controls disabled. On success it
        /// stores the faculty row, then fills cycles, exam types and hours in that order: exam
        /// types need the faculty row for the number of partials and the selected cycle for the
        /// solicited months. On error the controls come back enabled but the combos stay empty.
        /// </summary>
        private void IniciarCargaInicial()
        {
            MostrarCarga("Cargando información inicial...");
            HabilitarControles(false);
            BackgroundWorker worker = new BackgroundWorker();
            // Runs on a pool thread; it only queries the database and touches no control.
            worker.DoWork += delegate(object sender, DoWorkEventArgs e)
            {
                DatosIniciales datos = new DatosIniciales();
                datos.Facultad = EjecutarConsulta("SELECT TOP 1 id_dependencia, nombre, Logotipo, parcialesxmateria FROM dbo.Facultad");
                datos.Ciclos = ObtenerCiclos();
                e.Result = datos;
            };
            // Runs on the UI thread, so it may update controls; the overlay is hidden and controls
            // re-enabled before the error check, so both happen on failure too.
            worker.RunWorkerCompleted += delegate(object sender, RunWorkerCompletedEventArgs e)
            {
                OcultarCarga();
                HabilitarControles(true);
                if (e.Error != null)
                {
                    MessageBox.Show("No se pudo cargar la información inicial.\r\n\r\n" + e.Error.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }
                DatosIniciales datos = (DatosIniciales)e.Result;
                _facultad = datos.Facultad;
                // Filling the cycle combo selects its first entry while _cargandoCiclos is set, so
                // the cycle handler returns early and exam types are loaded by the next call
                // instead.
                CargarCiclosEnCombo(datos.Ciclos);
                // Called in both modes, although the exam-type combo is visible only in
                // FaltanCalificaciones mode.
                CargarTiposExamen();
                CargarHorasInscripcion();
            };
            worker.RunWorkerAsync();
        }

        /// <summary>
        /// The null checks let this run even before CrearPanelCarga has created the panel.
        /// </summary>
        private void MostrarCarga(string texto)
        {
            if (labelCarga != null) labelCarga.Text = texto;
            if (panelCarga != null)
            {
                panelCarga.Location = new Point((ClientSize.Width - panelCarga.Width) / 2, (ClientSize.Height - panelCarga.Height) / 2);
                panelCarga.Visible = true;
                panelCarga.BringToFront();
            }
            Cursor = Cursors.WaitCursor;
        }

        private void OcultarCarga()
        {
            if (panelCarga != null) panelCarga.Visible = false;
            Cursor = Cursors.Default;
        }

        /// <summary>
        /// Called with false before each worker starts and during sending, and with true
        /// afterwards, so filters cannot change and sends cannot start while work is in progress.
        /// </summary>
        private void HabilitarControles(bool habilitar)
        {
            comboBoxCiclo.Enabled = habilitar;
            comboBoxTipoExamen.Enabled = habilitar;
            comboBoxTipoListadoTitulo.Enabled = habilitar;
            dateTimePickerFechaInscripcion.Enabled = habilitar;
            comboBoxHoraInscripcion.Enabled = habilitar;
            checkBoxMostrarIngles.Enabled = habilitar;
            buttonConsultar.Enabled = habilitar;
            buttonExportarExcel.Enabled = habilitar;
            buttonVistaPreviaCorreo.Enabled = habilitar;
            buttonEnviarCorreos.Enabled = habilitar;
            textBoxBuscar.Enabled = habilitar;
            textBoxMensaje.Enabled = habilitar;
            radioButtonEnviarTodos.Enabled = habilitar;
            radioButtonEnviarSeleccionados.Enabled = habilitar;
        }

        /// <summary>
        /// Lists each distinct cycle and period pair in dbo.ProfesoresMateriasHorario, newest cycle
        /// first. The computed orden column turns period codes into digits (AN 0, S1 1, IV 2, S2 3,
        /// VE 5), so within one cycle the descending sort gives VE, S2, IV, S1, AN.
        /// </summary>
        private DataTable ObtenerCiclos()
        {
            return EjecutarConsulta("SELECT clave_ciclo_escolar, periodo, REPLACE(REPLACE(REPLACE(REPLACE(REPLACE(periodo, 'AN', '0'), 'S1', '1'), 'IV', '2'), 'S2', '3'), 'VE', '5') AS orden FROM dbo.ProfesoresMateriasHorario GROUP BY clave_ciclo_escolar, periodo, REPLACE(REPLACE(REPLACE(REPLACE(REPLACE(periodo, 'AN', '0'), 'S1', '1'), 'IV', '2'), 'S2', '3'), 'VE', '5') ORDER BY clave_ciclo_escolar DESC, orden DESC");
        }

        /// <summary>
        /// Synchronous variant that runs the cycle query on the calling thread.
        /// </summary>
        private void CargarCiclos()
        {
            CargarCiclosEnCombo(ObtenerCiclos());
        }

        /// <summary>
        /// Rebuilds the cycle combo from the query rows and selects the first, the most recent one.
        /// With zero rows nothing is selected, and later reads of SelectedItem get null.
        /// </summary>
        private void CargarCiclosEnCombo(DataTable ciclos)
        {
            _cargandoCiclos = true;
            comboBoxCiclo.Items.Clear();
            foreach (DataRow row in ciclos.Rows)
            {
                string clave = row["clave_ciclo_escolar"].ToString();
                string periodo = row["periodo"].ToString();
                comboBoxCiclo.Items.Add(new CicloItem { Ciclo = clave, Periodo = periodo, Texto = ObtenerDescripcionCiclo(clave, periodo) });
            }
            if (comboBoxCiclo.Items.Count > 0) comboBoxCiclo.SelectedIndex = 0;
            _cargandoCiclos = false;
        }

        /// <summary>
        /// Rebuilds the exam-type list while keeping the user's choice where possible. It remembers
        /// the selected item's type number, flags and month, refills the fixed entries (Ordinario
        /// 1, Extraordinario 2, Título 3), adds solicited title and regularization entries per
        /// month of the selected cycle, then one Parcial entry per configured partial. The first
        /// entry matching all five remembered values is reselected; when none matches, index 0,
        /// Ordinario, is chosen.
        /// </summary>
        private void CargarTiposExamen()
        {
            _cargandoCombos = true;
            TipoExamenItem selected = comboBoxTipoExamen.SelectedItem as TipoExamenItem;
            // With nothing selected these defaults (type 1, no flags, empty month) match
            // Ordinario.
            int tipoSeleccionado = selected == null ? 1 : selected.TipoExamen;
            bool parcialSeleccionado = selected != null && selected.EsParcial;
            bool tituloSolicitadoSeleccionado = selected != null && selected.EsTituloSolicitado;
            bool regularizacionSolicitadaSeleccionada = selected != null && selected.EsRegularizacionSolicitada;
            string mesSeleccionado = selected == null ? "" : selected.Mes;
            comboBoxTipoExamen.Items.Clear();
            comboBoxTipoExamen.Items.Add(new TipoExamenItem { Texto = "Ordinario", TipoExamen = 1, EsParcial = false });
            comboBoxTipoExamen.Items.Add(new TipoExamenItem { Texto = "Extraordinario", TipoExamen = 2, EsParcial = false });
            comboBoxTipoExamen.Items.Add(new TipoExamenItem { Texto = "Título", TipoExamen = 3, EsParcial = false });
            AgregarTiposTituloSolicitado();
            AgregarTiposRegularizacionSolicitada();
            // Zero when the faculty row is missing or its value does not parse, so no Parcial
            // entries appear.
            int parciales = ObtenerParcialesPorFacultad();
            for (int i = 1; i <= parciales; i++) comboBoxTipoExamen.Items.Add(new TipoExamenItem { Texto = "Parcial " + i, TipoExamen = i, EsParcial = true });
            int indiceSeleccionado = 0;
            for (int i = 0; i < comboBoxTipoExamen.Items.Count; i++)
            {
                TipoExamenItem item = comboBoxTipoExamen.Items[i] as TipoExamenItem;
                if (item == null) continue;
                // Fixed entries have a null month, which compares as empty, so plain Título never
                // matches a solicited entry with a month. If the new cycle has no rows for the
                // previously chosen month, nothing matches and index 0 is used.
                bool mismoMes = string.Equals(item.Mes ?? "", mesSeleccionado ?? "", StringComparison.OrdinalIgnoreCase);
                if (item.TipoExamen == tipoSeleccionado && item.EsParcial == parcialSeleccionado && item.EsTituloSolicitado == tituloSolicitadoSeleccionado && item.EsRegularizacionSolicitada == regularizacionSolicitadaSeleccionada && mismoMes)
                {
                    indiceSeleccionado = i;
                    break;
                }
            }
            // Only a non-empty list gets a selection. The visibility refresh below runs after the
            // flag is cleared, so it also covers an empty list where no change event fired.
            if (comboBoxTipoExamen.Items.Count > 0) comboBoxTipoExamen.SelectedIndex = indiceSeleccionado;
            _cargandoCombos = false;
            ActualizarVisibilidadTipoListadoTitulo();
        }

        /// <summary>
        /// Changing the exam type may show or hide the listing-type combo, and it invalidates the
        /// current results.
        /// </summary>
        private void comboBoxTipoExamen_SelectedIndexChanged(object sender, EventArgs e)
        {
            ActualizarVisibilidadTipoListadoTitulo();
            LimpiarResultadosPorCambioFiltro();
        }

        /// <summary>
        /// Switching between pending grades and the solicited list changes the query, the grid
        /// header and the mail layout, so results are dropped.
        /// </summary>
        private void comboBoxTipoListadoTitulo_SelectedIndexChanged(object sender, EventArgs e)
        {
            ActualizarVisibilidadTipoListadoTitulo();
            LimpiarResultadosPorCambioFiltro();
        }

        /// <summary>
        /// Shared by the date picker, the hour combo and the English checkbox: any change drops the
        /// results, so the grid never shows data from other filters.
        /// </summary>
        private void filtro_Changed(object sender, EventArgs e)
        {
            LimpiarResultadosPorCambioFiltro();
        }

        /// <summary>
        /// The listing-type combo applies only to solicited-by-month exam types in
        /// FaltanCalificaciones mode, and its note shows only when Lista solicitados (index 1) is
        /// chosen. While the combo is visible the English checkbox hides, as the solicited-exam
        /// query takes no English flag.
        /// </summary>
        private void ActualizarVisibilidadTipoListadoTitulo()
        {
            bool visible = _modalidad == ModalidadEnvio.FaltanCalificaciones && EsSolicitadoPorMesSeleccionado();
            bool mostrarNota = visible && EsListaSolicitadosPorMesSeleccionada();
            if (labelTipoListadoTitulo != null) labelTipoListadoTitulo.Visible = visible;
            if (comboBoxTipoListadoTitulo != null) comboBoxTipoListadoTitulo.Visible = visible;
            if (labelNotaTipoListadoTitulo != null)
            {
                labelNotaTipoListadoTitulo.Text = "Incluye solicitados y muestra la calificación capturada cuando exista.";
                labelNotaTipoListadoTitulo.Visible = mostrarNota;
            }
            // Limited to this mode; in attendance mode the checkbox stays hidden as
            // InitializeComponent left it.
            if (checkBoxMostrarIngles != null && _modalidad == ModalidadEnvio.FaltanCalificaciones) checkBoxMostrarIngles.Visible = !visible;
        }

        /// <summary>
        /// Drops the last query's view and student rows, unbinds grid and suggestions, and resets
        /// both summaries. It is skipped during programmatic reloads and while the loading panel is
        /// up, so startup and worker updates do not wipe what they are loading.
        /// </summary>
        private void LimpiarResultadosPorCambioFiltro()
        {
            if (_cargandoCiclos || _cargandoCombos || panelCarga.Visible) return;
            _vistaResultados = null;
            _alumnosGrupos = null;
            if (dataGridViewResultados != null) dataGridViewResultados.DataSource = null;
            // Clearing the text fires TextChanged; because the view was already set to null above,
            // AplicarFiltroGrid only shows Sin consulta and FiltrarBusqueda hides the list instead
            // of filtering stale data.
            if (textBoxBuscar != null) textBoxBuscar.Text = "";
            if (listBoxResultados != null)
            {
                listBoxResultados.DataSource = null;
                listBoxResultados.Visible = false;
            }
            if (labelResumen != null) labelResumen.Text = "Sin consulta";
            MostrarResumenSeleccion();
        }

        /// <summary>
        /// Ignored while cycles load. In pending-grades mode a new cycle has its own solicited
        /// months, so exam types are rebuilt, keeping the previous choice when it still exists.
        /// </summary>
        private void comboBoxCiclo_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (_cargandoCiclos) return;
            if (_modalidad == ModalidadEnvio.FaltanCalificaciones) CargarTiposExamen();
            LimpiarResultadosPorCambioFiltro();
        }

        /// <summary>
        /// Adds one Título (solicitados) entry per distinct month that has type-3 rows in the
        /// selected cycle. Months are trimmed, blanks dropped, duplicates removed ignoring case,
        /// then sorted by calendar order. Each entry keeps the raw month text in Mes for later
        /// queries while its label shows the short name: a month stored as 3 is labelled mar.
        /// </summary>
        private void AgregarTiposTituloSolicitado()
        {
            CicloItem ciclo = comboBoxCiclo.SelectedItem as CicloItem;
            if (ciclo == null) return;
            // Runs a database query on the UI thread each time the exam types are rebuilt.
            DataTable meses = ObtenerMesesTituloSolicitado(ciclo);
            List<string> mesesUnicos = new List<string>();
            foreach (DataRow row in meses.Rows)
            {
                string mes = row["mes"].ToString().Trim();
                if (mes != "" && !ContieneTexto(mesesUnicos, mes)) mesesUnicos.Add(mes);
            }
            mesesUnicos.Sort(CompararMeses);
            foreach (string mes in mesesUnicos)
            {
                comboBoxTipoExamen.Items.Add(new TipoExamenItem { Texto = "Título (solicitados - " + ObtenerMesAbreviado(mes) + ")", TipoExamen = 3, EsParcial = false, EsTituloSolicitado = true, Mes = mes });
            }
        }

        /// <summary>
        /// Same as the title variant but for rows whose exam type is above 3, labelled Regu.; every
        /// entry carries TipoExamen 4, and the later queries select the same rows again with &gt;
        /// 3.
        /// </summary>
        private void AgregarTiposRegularizacionSolicitada()
        {
            CicloItem ciclo = comboBoxCiclo.SelectedItem as CicloItem;
            if (ciclo == null) return;
            DataTable meses = ObtenerMesesRegularizacionSolicitada(ciclo);
            List<string> mesesUnicos = new List<string>();
            foreach (DataRow row in meses.Rows)
            {
                string mes = row["mes"].ToString().Trim();
                if (mes != "" && !ContieneTexto(mesesUnicos, mes)) mesesUnicos.Add(mes);
            }
            mesesUnicos.Sort(CompararMeses);
            foreach (string mes in mesesUnicos)
            {
                comboBoxTipoExamen.Items.Add(new TipoExamenItem { Texto = "Regu. (solicitados - " + ObtenerMesAbreviado(mes) + ")", TipoExamen = 4, EsParcial = false, EsRegularizacionSolicitada = true, Mes = mes });
            }
        }

        /// <summary>
        /// Distinct non-blank months of type 3 in the cycle; the cycle key goes as VarChar(9) and
        /// the period as VarChar(2), the sizes every parameterized query here uses.
        /// </summary>
        private DataTable ObtenerMesesTituloSolicitado(CicloItem ciclo)
        {
            string sql = "SELECT DISTINCT LTRIM(RTRIM(mes)) AS mes FROM dbo.AlumnosExamenes WHERE clave_ciclo_escolar = @ciclo AND periodo = @periodo AND clave_tipo_examen = 3 AND LTRIM(RTRIM(ISNULL(mes, ''))) <> ''";
            using (SqlConnection conexion = new SqlConnection(_cadenaConexion))
            using (SqlCommand comando = new SqlCommand(sql, conexion))
            using (SqlDataAdapter adapter = new SqlDataAdapter(comando))
            {
                comando.CommandType = CommandType.Text;
                comando.CommandTimeout = SQL_COMMAND_TIMEOUT_SEGUNDOS;
                comando.Parameters.Add("@ciclo", SqlDbType.VarChar, 9).Value = ciclo.Ciclo;
                comando.Parameters.Add("@periodo", SqlDbType.VarChar, 2).Value = ciclo.Periodo;
                DataTable tabla = new DataTable();
                adapter.Fill(tabla);
                return tabla;
            }
        }

        /// <summary>
        /// Same month list as the title query but for exam types above 3.
        /// </summary>
        private DataTable ObtenerMesesRegularizacionSolicitada(CicloItem ciclo)
        {
            string sql = "SELECT DISTINCT LTRIM(RTRIM(mes)) AS mes FROM dbo.AlumnosExamenes WHERE clave_ciclo_escolar = @ciclo AND periodo = @periodo AND clave_tipo_examen > 3 AND LTRIM(RTRIM(ISNULL(mes, ''))) <> ''";
            using (SqlConnection conexion = new SqlConnection(_cadenaConexion))
            using (SqlCommand comando = new SqlCommand(sql, conexion))
            using (SqlDataAdapter adapter = new SqlDataAdapter(comando))
            {
                comando.CommandType = CommandType.Text;
                comando.CommandTimeout = SQL_COMMAND_TIMEOUT_SEGUNDOS;
                comando.Parameters.Add("@ciclo", SqlDbType.VarChar, 9).Value = ciclo.Ciclo;
                comando.Parameters.Add("@periodo", SqlDbType.VarChar, 2).Value = ciclo.Periodo;
                DataTable tabla = new DataTable();
                adapter.Fill(tabla);
                return tabla;
            }
        }

        /// <summary>
        /// Linear membership test ignoring case, used to drop duplicate months.
        /// </summary>
        private static bool ContieneTexto(List<string> valores, string valor)
        {
            foreach (string item in valores)
            {
                if (item.Equals(valor, StringComparison.OrdinalIgnoreCase)) return true;
            }
            return false;
        }

        /// <summary>
        /// Sort comparer: calendar month first, text second. Unrecognized months get 99 and so come
        /// after every real month, ordered by text among themselves; [mar, 1, xyz] sorts as 1, mar,
        /// xyz.
        /// </summary>
        private static int CompararMeses(string a, string b)
        {
            int na = ObtenerNumeroMes(a);
            int nb = ObtenerNumeroMes(b);
            if (na != nb) return na.CompareTo(nb);
            return string.Compare(a, b, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Accepts a Spanish month name or any text starting with its three-letter stem after
        /// accents are removed and case lowered (marzo and mar both give 3), or a number from 1 to
        /// 12; anything else gives 99.
        /// </summary>
        private static int ObtenerNumeroMes(string mes)
        {
            string m = QuitaAcentos((mes ?? "").Trim()).ToLowerInvariant();
            string[] meses = new string[] { "ene", "feb", "mar", "abr", "may", "jun", "jul", "ago", "sep", "oct", "nov", "dic" };
            for (int i = 0; i < meses.Length; i++) if (m == meses[i] || m.StartsWith(meses[i])) return i + 1;
            int numero;
            if (int.TryParse(m, out numero) && numero >= 1 && numero <= 12) return numero;
            return 99;
        }

        /// <summary>
        /// Three-letter label for a month value; unrecognized values fall back to their own trimmed
        /// lower-case text, so 13 stays 13.
        /// </summary>
        private static string ObtenerMesAbreviado(string mes)
        {
            int numero = ObtenerNumeroMes(mes);
            string[] meses = new string[] { "ene", "feb", "mar", "abr", "may", "jun", "jul", "ago", "sep", "oct", "nov", "dic" };
            if (numero >= 1 && numero <= 12) return meses[numero - 1];
            return (mes ?? "").Trim().ToLowerInvariant();
        }

        /// <summary>
        /// Resets the date to today and fills 24 entries from 00:00 hrs. to 23:00 hrs., selecting
        /// midnight; ObtenerFechaHoraInscripcion reads the first two characters of the entry as the
        /// hour.
        /// </summary>
        private void CargarHorasInscripcion()
        {
            if (dateTimePickerFechaInscripcion != null) dateTimePickerFechaInscripcion.Value = DateTime.Today;
            if (comboBoxHoraInscripcion == null) return;
            comboBoxHoraInscripcion.Items.Clear();
            for (int h = 0; h <= 23; h++) comboBoxHoraInscripcion.Items.Add(h.ToString().PadLeft(2, '0') + ":00 hrs.");
            if (comboBoxHoraInscripcion.Items.Count > 0) comboBoxHoraInscripcion.SelectedIndex = 0;
        }

        /// <summary>
        /// Synchronous reload of the faculty row with the same query the startup worker uses.
        /// </summary>
        private void CargarFacultad()
        {
            _facultad = EjecutarConsulta("SELECT TOP 1 id_dependencia, nombre, Logotipo, parcialesxmateria FROM dbo.Facultad");
        }

        /// <summary>
        /// Reads parcialesxmateria from the faculty row; a missing table, row or column or text
        /// that does not parse gives 0, and negative values are clamped to 0.
        /// </summary>
        private int ObtenerParcialesPorFacultad()
        {
            if (_facultad == null || _facultad.Rows.Count == 0 || !_facultad.Columns.Contains("parcialesxmateria")) return 0;
            int parciales;
            if (!int.TryParse(_facultad.Rows[0]["parcialesxmateria"].ToString(), out parciales)) return 0;
            return parciales < 0 ? 0 : parciales;
        }

        /// <summary>
        /// Builds the combo label from a cycle key with a hyphen. AN, S1 and IV take the part
        /// before the hyphen, S2 and VE the part after it: for a key A-B, S1 gives AGO-DIC A and S2
        /// gives ENE-JUN B. S2 and VE require a hyphen in the key. Other periods show key and
        /// period as they are.
        /// </summary>
        private string ObtenerDescripcionCiclo(string ciclo, string periodo)
        {
            if (periodo == "AN") return "AÑO " + ciclo.Split('-')[0];
            if (periodo == "S1") return "AGO-DIC " + ciclo.Split('-')[0];
            if (periodo == "IV") return "INVIERNO " + ciclo.Split('-')[0];
            if (periodo == "S2") return "ENE-JUN " + ciclo.Split('-')[1];
            if (periodo == "VE") return "VERANO " + ciclo.Split('-')[1];
            return ciclo + " " + periodo;
        }

        /// <summary>
        /// Validates the selection and snapshots the filter values into ConsultaArgs on the UI
        /// thread, then runs the query, the email lookup and the grid preparation on a worker. The
        /// completion handler binds a fresh DataView, hides technical columns, clears the search
        /// box and applies an empty filter so the summary shows the new totals.
        /// </summary>
        private void buttonConsultar_Click(object sender, EventArgs e)
        {
            CicloItem ciclo = comboBoxCiclo.SelectedItem as CicloItem;
            TipoExamenItem tipo = comboBoxTipoExamen.SelectedItem as TipoExamenItem;
            // Attendance mode needs only a cycle; its exam type is hidden and may be null.
            if (ciclo == null || (_modalidad == ModalidadEnvio.FaltanCalificaciones && tipo == null))
            {
                MessageBox.Show("Selecciona ciclo/periodo y tipo de examen.", "Atención", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            string texto = _modalidad == ModalidadEnvio.ListasDeAsistencia ? "Consultando alumnos inscritos..." : "Consultando calificaciones pendientes...";
            bool mostrarIngles = checkBoxMostrarIngles.Checked;
            // Read here because the worker must not read combo boxes.
            bool mostrarListaSolicitados = EsListaSolicitadosPorMesSeleccionada();
            ConsultaArgs args = new ConsultaArgs { Ciclo = ciclo, Tipo = tipo, MostrarIngles = mostrarIngles, MostrarListaSolicitados = mostrarListaSolicitados, FechaHoraInscripcion = ObtenerFechaHoraInscripcion() };
            MostrarCarga(texto);
            HabilitarControles(false);

            BackgroundWorker worker = new BackgroundWorker();
            worker.DoWork += delegate(object workerSender, DoWorkEventArgs workerArgs)
            {
                ConsultaArgs work = (ConsultaArgs)workerArgs.Argument;
                // EjecutarExamenesSolicitados sets _alumnosGrupos from the worker thread.
                DataTable data = _modalidad == ModalidadEnvio.ListasDeAsistencia ? EjecutarListasDeAsistencia(work.Ciclo, work.FechaHoraInscripcion) : EjecutarFaltantes(work.Ciclo, work.Tipo, work.MostrarIngles, work.MostrarListaSolicitados);
                // Attendance rows already carry professor emails from their own join;
                // pending-grade rows get them from a second query.
                if (_modalidad == ModalidadEnvio.FaltanCalificaciones) AgregarCorreosProfesores(data);
                // Adds the display and search columns before the table is bound, while only the
                // worker holds it.
                PrepararTablaParaGrid(data, work.MostrarListaSolicitados);
                workerArgs.Result = data;
            };
            worker.RunWorkerCompleted += delegate(object completedSender, RunWorkerCompletedEventArgs completedArgs)
            {
                OcultarCarga();
                HabilitarControles(true);
                if (completedArgs.Error != null)
                {
                    MessageBox.Show("No se pudo consultar la información.\r\n\r\n" + completedArgs.Error.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }
                DataTable data = (DataTable)completedArgs.Result;
                // A new DataView for each query; its RowFilter is what the search box changes.
                _vistaResultados = new DataView(data);
                dataGridViewResultados.DataSource = _vistaResultados;
                AjustarEncabezados();
                // Emptying the text fires TextChanged, which filters with the new view; the
                // explicit AplicarFiltroGrid covers a box that was already empty, where no event
                // fires.
                textBoxBuscar.Text = "";
                AplicarFiltroGrid();
                listBoxResultados.Visible = false;
            };
            worker.RunWorkerAsync(args);
        }
        /// <summary>
        /// Exports through the external exporter class, naming the file from the mode, the cycle
        /// label and either the exam-type label or the inscription date and hour.
        /// </summary>
        private void buttonExportarExcel_Click(object sender, EventArgs e)
        {
            // Rows.Count follows the current RowFilter, so a search that hides every row also
            // blocks export.
            if (dataGridViewResultados.DataSource == null || dataGridViewResultados.Rows.Count == 0)
            {
                MessageBox.Show("No hay datos para exportar.", "Atención", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            CicloItem ciclo = comboBoxCiclo.SelectedItem as CicloItem;
            TipoExamenItem tipo = comboBoxTipoExamen.SelectedItem as TipoExamenItem;
            string nombre = _modalidad == ModalidadEnvio.ListasDeAsistencia ? "Profesores con alumnos inscritos a partir de una fecha" : "Profesores con calificaciones pendientes";
            if (ciclo != null) nombre += " - " + ciclo.Texto;
            if (_modalidad == ModalidadEnvio.FaltanCalificaciones && tipo != null) nombre += " - " + tipo.Texto;
            if (_modalidad == ModalidadEnvio.ListasDeAsistencia) nombre += " - desde " + ObtenerFechaHoraInscripcion().ToString("dd/MM/yyyy HH:mm");
            ExportadorUltra.ExportarDatosExcelUltra(dataGridViewResultados, nombre);
        }

        /// <summary>
        /// Builds the mail one professor would receive, picked from the current row, else the first
        /// visible selected row, else the first row in scope, and shows it modally with logos
        /// written to temp files instead of cid references.
        /// </summary>
        private void buttonVistaPreviaCorreo_Click(object sender, EventArgs e)
        {
            DataGridViewRow[] renglones = ObtenerRenglonesParaCorreo();
            if (renglones.Length == 0)
            {
                MessageBox.Show("No hay grupos para armar la vista previa.", "Atención", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            DataGridViewRow profesor = ObtenerRenglonParaVistaPrevia(renglones);
            string html = ArmarHtmlCorreo(profesor, renglones, true);
            FormVistaPrevia vistaPrevia = new FormVistaPrevia(html);
            vistaPrevia.ShowDialog();
            vistaPrevia.Dispose();
        }

        /// <summary>
        /// Confirms and sends one mail per distinct professor in scope. It first counts distinct
        /// non-empty RPE values for the dialog and the progress bar, states whether test mode
        /// redirects the mail, then sends on the UI thread with controls disabled. Per-professor
        /// failures are collected and written to a desktop log, and an exception that escapes the
        /// loop is logged as one case. The finally block closes the progress window on every path.
        /// </summary>
        private void buttonEnviarCorreos_Click(object sender, EventArgs e)
        {
            if (textBoxMensaje.Text.Trim(new char[] { ' ', '\r', '\n' }) == "")
            {
                MessageBox.Show("Falta redactar el mensaje que llevará el correo.", "Atención", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            DataGridViewRow[] renglones = ObtenerRenglonesParaCorreo();
            if (renglones.Length == 0)
            {
                MessageBox.Show("No hay grupos para enviar correo.", "Atención", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // Comma-delimited set: each RPE is stored as ,rpe, so checking for ,12, does not hit
            // 123. Rows with 12, 123 and 12 build ,12,123, and count 2.
            string profesores = ",";
            for (int i = 0; i < renglones.Length; i++)
            {
                string rpe = ValorCelda(renglones[i], "rpe_profesor");
                if (rpe != "" && !profesores.Contains("," + rpe + ",")) profesores += rpe + ",";
            }
            // Trimming the outer commas before splitting avoids empty pieces: ,12,123, becomes
            // 12,123 and splits into 2.
            int totalProfesores = profesores.Trim(',') == "" ? 0 : profesores.Trim(',').Split(',').Length;
            if (totalProfesores == 0)
            {
                MessageBox.Show("No se encontraron profesores válidos para enviar.", "Atención", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            string alcance = radioButtonEnviarSeleccionados.Checked ? "solo los renglones seleccionados" : "todos los renglones visibles";
            string[] correosPrueba = ObtenerCorreosPrueba();
            // Built from the same configuration the sender reads, so the dialog lists the test
            // recipients EnviarCorreoHtml will use.
            string infoPruebas = ModoPruebasCorreosActivo() ? "Modo pruebas activo: detecté " + correosPrueba.Length.ToString() + " correo(s) de prueba: " + string.Join(", ", correosPrueba) + "." : "Modo producción: se enviarán a los correos institucional/personal registrados de cada profesor.";
            if (MessageBox.Show("Estás a punto de enviar correo a " + totalProfesores.ToString() + " profesor(es), usando " + alcance + ".\r\n\r\n" + infoPruebas + "\r\n\r\n¿Quieres continuar?", "Atención", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;

            FormProgresoCorreos progreso = new FormProgresoCorreos(totalProfesores);
            // Owned by the form so it stays in front of it; Show rather than ShowDialog lets this
            // method go on to run the loop.
            progreso.Show(this);
            HabilitarControles(false);
            try
            {
                ResultadoEnvioCorreos resultado = EnviarCorreos(renglones, progreso, totalProfesores);
                if (resultado.Fallidos.Count == 0)
                {
                    MessageBox.Show("Se enviaron correctamente " + resultado.Enviados + " correo(s).", "Proceso terminado", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                else
                {
                    // The log path goes into the message so the user can find the file.
                    string rutaLog = GenerarLogErroresEnvio(resultado.Fallidos);
                    MessageBox.Show("Se enviaron " + resultado.Enviados + " correo(s), pero hubo fallos en:\r\n\r\n" + string.Join("\r\n", resultado.Fallidos.ToArray()) + "\r\n\r\nSe generó el archivo de errores:\r\n" + rutaLog, "Envío incompleto", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }
            catch (Exception ex)
            {
                List<string> errores = new List<string>();
                errores.Add(ObtenerDetalleError(ex));
                string rutaLog = GenerarLogErroresEnvio(errores);
                MessageBox.Show("No se pudo enviar el correo.\r\n\r\n" + ObtenerDetalleError(ex) + "\r\n\r\nSe generó el archivo de errores:\r\n" + rutaLog, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                progreso.Close();
                progreso.Dispose();
                HabilitarControles(true);
            }
        }

        private DataTable EjecutarFaltantes(CicloItem ciclo, TipoExamenItem tipo, bool mostrarIngles, bool mostrarListaSolicitados)
        {
            if (EsSolicitadoPorMes(tipo)) return EjecutarExamenesSolicitados(ciclo, tipo, mostrarListaSolicitados);
            string storedProcedure = tipo.EsParcial ? "dbo.EntregaCalifs_FaltantesParciales" : "dbo.EntregaCalifs_FaltantesFinales";
            using (SqlConnection conexion = new SqlConnection(_cadenaConexion))
            using (SqlCommand comando = new SqlCommand(storedProcedure, conexion))
            using (SqlDataAdapter adapter = new SqlDataAdapter(comando))
            {
                comando.CommandType = CommandType.StoredProcedure;
                comando.CommandTimeout = SQL_COMMAND_TIMEOUT_SEGUNDOS;
                comando.Parameters.Add("@ciclo", SqlDbType.VarChar, 9).Value = ciclo.Ciclo;
                comando.Parameters.Add("@periodo", SqlDbType.VarChar, 2).Value = ciclo.Periodo;
                comando.Parameters.Add("@tipo_examen", SqlDbType.Int).Value = tipo.TipoExamen;
                comando.Parameters.Add("@mostrar_ingles", SqlDbType.Bit).Value = mostrarIngles;
                DataTable tabla = new DataTable();
                adapter.Fill(tabla);
                return tabla;
            }
        }

        /// <summary>
        /// Builds grid rows for solicited title or regularization exams in one month.
        /// numero_de_alumnos counts the students still without a grade, or all solicited students
        /// when the list view is on, and n_inscritos the total solicited for the same type,
        /// subject, group and professor. The schedule columns come from GruposExamenes and stay
        /// empty when no schedule row matches.
        /// </summary>
        private DataTable EjecutarExamenesSolicitados(CicloItem ciclo, TipoExamenItem tipo, bool mostrarListaSolicitados)
        {
            // Filled only for the list view; otherwise it is set to null, so mail building finds
            // no per-student grade table until it loads one.
            _alumnosGrupos = mostrarListaSolicitados ? ObtenerAlumnosExamenesSolicitados(ciclo, tipo) : null;
            // tipoSql is one of two fixed fragments, so the text concatenated into the query never
            // comes from user input; all user values travel as parameters.
            string tipoSql = tipo.EsRegularizacionSolicitada ? "> 3" : "= 3";
            // Label for the Examen column: month 3 of a regularization gives Regu. - mar, and
            // title exams show ET - followed by the short month.
            string desc = tipo.EsRegularizacionSolicitada ? "Regu. - " + ObtenerMesAbreviado(tipo.Mes) : "ET - " + ObtenerMesAbreviado(tipo.Mes);
            // The Solicitados CTE lists each requested exam with a non-blank grade taken from
            // Kardex, from Kardex_PagosPendientes or from the revalidation paths for
            // id_tipo_modalidad 5 and 6, or blank when none exists. The final filter keeps only
            // blank grades unless @mostrar_lista is 1. The id numbering sorts names with N
            // rewritten as N1 and Ñ as N2, while the result rows themselves are ordered by the
            // plain concatenated name.
            string sql = "WITH Solicitados AS ( SELECT ae.clave_unica, ae.clave_materia, ae.clave_grupo, ae.rpe_profesor, ae.clave_tipo_examen, LTRIM(RTRIM(ISNULL(k.calificacion, ''))) AS calificacion FROM dbo.AlumnosExamenes ae OUTER APPLY ( SELECT TOP 1 calificacion FROM ( SELECT k.calificacion FROM dbo.Kardex k WHERE k.clave_unica = ae.clave_unica AND k.clave_materia = ae.clave_materia AND k.clave_ciclo_escolar = ae.clave_ciclo_escolar AND k.periodo = ae.periodo AND k.clave_tipo_examen = ae.clave_tipo_examen AND k.mesregularizacion = ae.mes AND ISNULL(k.activo, 1) = 1 AND LTRIM(RTRIM(ISNULL(k.calificacion, ''))) <> '' UNION ALL SELECT kp.calificacion FROM dbo.Kardex_PagosPendientes kp WHERE kp.clave_unica = ae.clave_unica AND kp.clave_materia = ae.clave_materia AND kp.clave_ciclo_escolar = ae.clave_ciclo_escolar AND kp.periodo = ae.periodo AND kp.clave_tipo_examen = ae.clave_tipo_examen AND kp.mesregularizacion = ae.mes AND ISNULL(kp.activo, 1) = 1 AND LTRIM(RTRIM(ISNULL(kp.calificacion, ''))) <> '' UNION ALL SELECT k5.calificacion FROM dbo.Kardex k5 WHERE ae.id_tipo_modalidad = 5 AND k5.clave_unica = ae.clave_unica AND k5.clave_materia = ( SELECT TOP 1 clave_materia_revalidacion_normal FROM dbo.AlumnosPre_Inscripciones WHERE periodo IN ('S1', 'S2') AND clave_ciclo_escolar + periodo <= @ciclo + @periodo AND id_tipo_modalidad = 5 AND clave_unica = ae.clave_unica AND clave_materia = ae.clave_materia ORDER BY clave_ciclo_escolar DESC, periodo DESC ) AND k5.clave_ciclo_escolar = ae.clave_ciclo_escolar AND k5.periodo = ae.periodo AND k5.clave_tipo_examen = ae.clave_tipo_examen AND k5.mesregularizacion = ae.mes AND LTRIM(RTRIM(ISNULL(k5.calificacion, ''))) <> '' UNION ALL SELECT kp5.calificacion FROM dbo.Kardex_PagosPendientes kp5 WHERE ae.id_tipo_modalidad = 5 AND kp5.clave_unica = ae.clave_unica AND kp5.clave_materia = ( SELECT TOP 1 clave_materia_revalidacion_normal FROM dbo.AlumnosPre_Inscripciones WHERE periodo IN ('S1', 'S2') AND clave_ciclo_escolar + periodo <= @ciclo + @periodo AND id_tipo_modalidad = 5 AND clave_unica = ae.clave_unica AND clave_materia = ae.clave_materia ORDER BY clave_ciclo_escolar DESC, periodo DESC ) AND kp5.clave_ciclo_escolar = ae.clave_ciclo_escolar AND kp5.periodo = ae.periodo AND kp5.clave_tipo_examen = ae.clave_tipo_examen AND kp5.mesregularizacion = ae.mes AND LTRIM(RTRIM(ISNULL(kp5.calificacion, ''))) <> '' UNION ALL SELECT k6.calificacion FROM dbo.RevalidacionesTemporales rt INNER JOIN dbo.Kardex k6 ON k6.clave_unica = ae.clave_unica AND k6.clave_ciclo_escolar = ae.clave_ciclo_escolar AND k6.periodo = ae.periodo AND k6.clave_tipo_examen = ae.clave_tipo_examen AND k6.mesregularizacion = ae.mes AND k6.clave_materia = rt.clave_materia_inscribir WHERE ae.id_tipo_modalidad = 6 AND rt.clave_unica = ae.clave_unica AND rt.clave_ciclo_escolar = ae.clave_ciclo_escolar AND rt.periodo = ae.periodo AND rt.clave_materia_revalidada = ae.clave_materia AND LTRIM(RTRIM(ISNULL(k6.calificacion, ''))) <> '' UNION ALL SELECT kp6.calificacion FROM dbo.RevalidacionesTemporales rt INNER JOIN dbo.Kardex_PagosPendientes kp6 ON kp6.clave_unica = ae.clave_unica AND kp6.clave_ciclo_escolar = ae.clave_ciclo_escolar AND kp6.periodo = ae.periodo AND kp6.clave_tipo_examen = ae.clave_tipo_examen AND kp6.mesregularizacion = ae.mes AND kp6.clave_materia = rt.clave_materia_inscribir WHERE ae.id_tipo_modalidad = 6 AND rt.clave_unica = ae.clave_unica AND rt.clave_ciclo_escolar = ae.clave_ciclo_escolar AND rt.periodo = ae.periodo AND rt.clave_materia_revalidada = ae.clave_materia AND LTRIM(RTRIM(ISNULL(kp6.calificacion, ''))) <> '' ) califs ) k WHERE ae.clave_ciclo_escolar = @ciclo AND ae.periodo = @periodo AND ae.clave_tipo_examen " + tipoSql + " AND LTRIM(RTRIM(CONVERT(VARCHAR(20), ae.mes))) = @mes AND ae.clave_materia NOT IN (652, 75501, 75502, 75503, 75504, 75505, 75510, 75511, 75512, 75513, 75514) ), TotalesSolicitados AS ( SELECT clave_tipo_examen, clave_materia, clave_grupo, rpe_profesor, COUNT(DISTINCT clave_unica) AS n_inscritos FROM Solicitados GROUP BY clave_tipo_examen, clave_materia, clave_grupo, rpe_profesor ) SELECT ROW_NUMBER() OVER(ORDER BY REPLACE(REPLACE(p.apellido_paterno, 'N', 'N1'), N'Ñ', 'N2'), REPLACE(REPLACE(p.apellido_materno, 'N', 'N1'), N'Ñ', 'N2'), REPLACE(REPLACE(p.nombre, 'N', 'N1'), N'Ñ', 'N2'), m.nombre, s.clave_grupo) AS id, s.clave_materia, m.clave_habitat, s.clave_grupo, m.nombre AS nombre_materia, s.rpe_profesor, LTRIM(RTRIM(ISNULL(p.apellido_paterno, '') + ' ' + ISNULL(p.apellido_materno, '') + ' ' + ISNULL(p.nombre, ''))) AS nombre_profesor, COUNT(DISTINCT s.clave_unica) AS numero_de_alumnos, ts.n_inscritos, CONVERT(VARCHAR, ge.fecha_examen, 103) AS fecha_examen, CASE WHEN ge.fecha_examen IS NULL THEN '' ELSE SUBSTRING(CONVERT(VARCHAR, ge.fecha_examen, 8), 0, 6) + ' hrs.' END AS hora_examen, ISNULL(ge.clave_salon, '') AS salon, CAST(@descripcion AS VARCHAR(40)) AS desc_tipo_examen, s.clave_tipo_examen AS tipo_examen FROM Solicitados s INNER JOIN TotalesSolicitados ts ON s.clave_tipo_examen = ts.clave_tipo_examen AND s.clave_materia = ts.clave_materia AND s.clave_grupo = ts.clave_grupo AND s.rpe_profesor = ts.rpe_profesor INNER JOIN dbo.Profesores p ON s.rpe_profesor = p.rpe_profesor INNER JOIN dbo.Materias m ON s.clave_materia = m.clave_materia LEFT JOIN dbo.GruposExamenes ge ON ge.clave_ciclo_escolar = @ciclo AND ge.periodo = @periodo AND ge.mes = CONVERT(NUMERIC(2, 0), @mes) AND ge.clave_tipo_examen = s.clave_tipo_examen AND ge.clave_materia = s.clave_materia AND ge.clave_grupo = s.clave_grupo AND ge.rpe_profesor = s.rpe_profesor WHERE @mostrar_lista = 1 OR s.calificacion = '' GROUP BY s.clave_tipo_examen, s.clave_materia, m.clave_habitat, s.clave_grupo, m.nombre, s.rpe_profesor, p.apellido_paterno, p.apellido_materno, p.nombre, ts.n_inscritos, ge.fecha_examen, ge.clave_salon ORDER BY nombre_profesor, m.nombre, s.clave_grupo";
            using (SqlConnection conexion = new SqlConnection(_cadenaConexion))
            using (SqlCommand comando = new SqlCommand(sql, conexion))
            using (SqlDataAdapter adapter = new SqlDataAdapter(comando))
            {
                comando.CommandType = CommandType.Text;
                comando.CommandTimeout = SQL_COMMAND_TIMEOUT_SEGUNDOS;
                comando.Parameters.Add("@ciclo", SqlDbType.VarChar, 9).Value = ciclo.Ciclo;
                comando.Parameters.Add("@periodo", SqlDbType.VarChar, 2).Value = ciclo.Periodo;
                comando.Parameters.Add("@mes", SqlDbType.VarChar, 20).Value = tipo.Mes;
                comando.Parameters.Add("@descripcion", SqlDbType.VarChar, 40).Value = desc;
                comando.Parameters.Add("@mostrar_lista", SqlDbType.Bit).Value = mostrarListaSolicitados;
                DataTable tabla = new DataTable();
                adapter.Fill(tabla);
                return tabla;
            }
        }

        /// <summary>
        /// Groups the students inscribed on or after the chosen date and hour by subject, group and
        /// professor, for subject status 1 or 2, and reads professor emails in the same query. Both
        /// count columns hold the same value, so the grid shows just the count. The per-student
        /// rows for the mails are loaded first.
        /// </summary>
        private DataTable EjecutarListasDeAsistencia(CicloItem ciclo, DateTime fecha)
        {
            _alumnosGrupos = ObtenerAlumnosInscritosDesde(ciclo, fecha);
            string sql = "SELECT ROW_NUMBER() OVER(ORDER BY REPLACE(REPLACE(p.apellido_paterno, 'N', 'N1'), N'Ñ', 'N2'), REPLACE(REPLACE(p.apellido_materno, 'N', 'N1'), N'Ñ', 'N2'), REPLACE(REPLACE(p.nombre, 'N', 'N1'), N'Ñ', 'N2'), m.nombre) AS id, ai.clave_materia, m.clave_habitat, ai.clave_grupo, m.nombre AS nombre_materia, pmh.rpe_profesor, LTRIM(RTRIM(ISNULL(p.apellido_paterno, '') + ' ' + ISNULL(p.apellido_materno, '') + ' ' + ISNULL(p.nombre, ''))) AS nombre_profesor, COUNT(ai.clave_unica) AS numero_de_alumnos, COUNT(ai.clave_unica) AS n_inscritos, CAST('Actualización de lista' AS VARCHAR(40)) AS desc_tipo_examen, LTRIM(RTRIM(ISNULL(pdp.email_jalvivio, ''))) AS email_jalvivio, LTRIM(RTRIM(ISNULL(pdp.email, ''))) AS email FROM dbo.AlumnosInscripciones ai INNER JOIN dbo.ProfesoresMateriasHorario pmh ON ai.clave_ciclo_escolar = pmh.clave_ciclo_escolar AND ai.periodo = pmh.periodo AND ai.clave_materia = pmh.clave_materia AND ai.clave_grupo = pmh.clave_grupo INNER JOIN dbo.Profesores p ON pmh.rpe_profesor = p.rpe_profesor INNER JOIN dbo.Materias m ON ai.clave_materia = m.clave_materia LEFT JOIN dbo.ProfesoresDatosParticulares pdp ON pmh.rpe_profesor = pdp.rpe_profesor WHERE ai.clave_ciclo_escolar = @ciclo AND ai.periodo = @periodo AND ai.fecha_inscripcion >= @fecha_hora AND pmh.clave_materia_estatus IN (1, 2) AND ai.clave_materia NOT IN (652, 75501, 75502, 75503, 75504, 75505, 75510, 75511, 75512, 75513, 75514) GROUP BY ai.clave_materia, m.clave_habitat, ai.clave_grupo, m.nombre, pmh.rpe_profesor, p.apellido_paterno, p.apellido_materno, p.nombre, pdp.email_jalvivio, pdp.email ORDER BY nombre_profesor, m.nombre, ai.clave_grupo";
            using (SqlConnection conexion = new SqlConnection(_cadenaConexion))
            using (SqlCommand comando = new SqlCommand(sql, conexion))
            using (SqlDataAdapter adapter = new SqlDataAdapter(comando))
            {
                comando.CommandType = CommandType.Text;
                comando.CommandTimeout = SQL_COMMAND_TIMEOUT_SEGUNDOS;
                comando.Parameters.Add("@ciclo", SqlDbType.VarChar, 9).Value = ciclo.Ciclo;
                comando.Parameters.Add("@periodo", SqlDbType.VarChar, 2).Value = ciclo.Periodo;
                comando.Parameters.Add("@fecha_hora", SqlDbType.DateTime).Value = fecha;
                DataTable tabla = new DataTable();
                adapter.Fill(tabla);
                return tabla;
            }
        }

        /// <summary>
        /// Per-student rows for the same solicited exams, with name, emails and any captured grade;
        /// the calificacion column is what later switches the mail's student table to show grades.
        /// </summary>
        private DataTable ObtenerAlumnosExamenesSolicitados(CicloItem ciclo, TipoExamenItem tipo)
        {
            string tipoSql = tipo.EsRegularizacionSolicitada ? "> 3" : "= 3";
            // Applies the same grade lookup and filters as the grid query, without grouping,
            // ordered by student surname.
            string sql = "SELECT ae.clave_unica, LTRIM(RTRIM(ISNULL(a.apellido_paterno, '') + ' ' + ISNULL(a.apellido_materno, '') + ' ' + ISNULL(a.nombre, ''))) AS nombre_alumno, ae.clave_tipo_examen, ae.clave_materia, ae.clave_grupo, ae.rpe_profesor, LTRIM(RTRIM(ISNULL(a.email_jalvivio, ''))) AS email_jalvivio, LTRIM(RTRIM(ISNULL(a.email, ''))) AS email, LTRIM(RTRIM(ISNULL(k.calificacion, ''))) AS calificacion FROM dbo.AlumnosExamenes ae INNER JOIN dbo.Alumnos a ON ae.clave_unica = a.clave_unica OUTER APPLY ( SELECT TOP 1 calificacion FROM ( SELECT k.calificacion FROM dbo.Kardex k WHERE k.clave_unica = ae.clave_unica AND k.clave_materia = ae.clave_materia AND k.clave_ciclo_escolar = ae.clave_ciclo_escolar AND k.periodo = ae.periodo AND k.clave_tipo_examen = ae.clave_tipo_examen AND k.mesregularizacion = ae.mes AND ISNULL(k.activo, 1) = 1 AND LTRIM(RTRIM(ISNULL(k.calificacion, ''))) <> '' UNION ALL SELECT kp.calificacion FROM dbo.Kardex_PagosPendientes kp WHERE kp.clave_unica = ae.clave_unica AND kp.clave_materia = ae.clave_materia AND kp.clave_ciclo_escolar = ae.clave_ciclo_escolar AND kp.periodo = ae.periodo AND kp.clave_tipo_examen = ae.clave_tipo_examen AND kp.mesregularizacion = ae.mes AND ISNULL(kp.activo, 1) = 1 AND LTRIM(RTRIM(ISNULL(kp.calificacion, ''))) <> '' UNION ALL SELECT k5.calificacion FROM dbo.Kardex k5 WHERE ae.id_tipo_modalidad = 5 AND k5.clave_unica = ae.clave_unica AND k5.clave_materia = ( SELECT TOP 1 clave_materia_revalidacion_normal FROM dbo.AlumnosPre_Inscripciones WHERE periodo IN ('S1', 'S2') AND clave_ciclo_escolar + periodo <= @ciclo + @periodo AND id_tipo_modalidad = 5 AND clave_unica = ae.clave_unica AND clave_materia = ae.clave_materia ORDER BY clave_ciclo_escolar DESC, periodo DESC ) AND k5.clave_ciclo_escolar = ae.clave_ciclo_escolar AND k5.periodo = ae.periodo AND k5.clave_tipo_examen = ae.clave_tipo_examen AND k5.mesregularizacion = ae.mes AND LTRIM(RTRIM(ISNULL(k5.calificacion, ''))) <> '' UNION ALL SELECT kp5.calificacion FROM dbo.Kardex_PagosPendientes kp5 WHERE ae.id_tipo_modalidad = 5 AND kp5.clave_unica = ae.clave_unica AND kp5.clave_materia = ( SELECT TOP 1 clave_materia_revalidacion_normal FROM dbo.AlumnosPre_Inscripciones WHERE periodo IN ('S1', 'S2') AND clave_ciclo_escolar + periodo <= @ciclo + @periodo AND id_tipo_modalidad = 5 AND clave_unica = ae.clave_unica AND clave_materia = ae.clave_materia ORDER BY clave_ciclo_escolar DESC, periodo DESC ) AND kp5.clave_ciclo_escolar = ae.clave_ciclo_escolar AND kp5.periodo = ae.periodo AND kp5.clave_tipo_examen = ae.clave_tipo_examen AND kp5.mesregularizacion = ae.mes AND LTRIM(RTRIM(ISNULL(kp5.calificacion, ''))) <> '' UNION ALL SELECT k6.calificacion FROM dbo.RevalidacionesTemporales rt INNER JOIN dbo.Kardex k6 ON k6.clave_unica = ae.clave_unica AND k6.clave_ciclo_escolar = ae.clave_ciclo_escolar AND k6.periodo = ae.periodo AND k6.clave_tipo_examen = ae.clave_tipo_examen AND k6.mesregularizacion = ae.mes AND k6.clave_materia = rt.clave_materia_inscribir WHERE ae.id_tipo_modalidad = 6 AND rt.clave_unica = ae.clave_unica AND rt.clave_ciclo_escolar = ae.clave_ciclo_escolar AND rt.periodo = ae.periodo AND rt.clave_materia_revalidada = ae.clave_materia AND LTRIM(RTRIM(ISNULL(k6.calificacion, ''))) <> '' UNION ALL SELECT kp6.calificacion FROM dbo.RevalidacionesTemporales rt INNER JOIN dbo.Kardex_PagosPendientes kp6 ON kp6.clave_unica = ae.clave_unica AND kp6.clave_ciclo_escolar = ae.clave_ciclo_escolar AND kp6.periodo = ae.periodo AND kp6.clave_tipo_examen = ae.clave_tipo_examen AND kp6.mesregularizacion = ae.mes AND kp6.clave_materia = rt.clave_materia_inscribir WHERE ae.id_tipo_modalidad = 6 AND rt.clave_unica = ae.clave_unica AND rt.clave_ciclo_escolar = ae.clave_ciclo_escolar AND rt.periodo = ae.periodo AND rt.clave_materia_revalidada = ae.clave_materia AND LTRIM(RTRIM(ISNULL(kp6.calificacion, ''))) <> '' ) califs ) k WHERE ae.clave_ciclo_escolar = @ciclo AND ae.periodo = @periodo AND ae.clave_tipo_examen " + tipoSql + " AND LTRIM(RTRIM(CONVERT(VARCHAR(20), ae.mes))) = @mes AND ae.clave_materia NOT IN (652, 75501, 75502, 75503, 75504, 75505, 75510, 75511, 75512, 75513, 75514) ORDER BY a.apellido_paterno, a.apellido_materno, a.nombre";
            using (SqlConnection conexion = new SqlConnection(_cadenaConexion))
            using (SqlCommand comando = new SqlCommand(sql, conexion))
            using (SqlDataAdapter adapter = new SqlDataAdapter(comando))
            {
                comando.CommandType = CommandType.Text;
                comando.CommandTimeout = SQL_COMMAND_TIMEOUT_SEGUNDOS;
                comando.Parameters.Add("@ciclo", SqlDbType.VarChar, 9).Value = ciclo.Ciclo;
                comando.Parameters.Add("@periodo", SqlDbType.VarChar, 2).Value = ciclo.Periodo;
                comando.Parameters.Add("@mes", SqlDbType.VarChar, 20).Value = tipo.Mes;
                DataTable tabla = new DataTable();
                adapter.Fill(tabla);
                return tabla;
            }
        }

        /// <summary>
        /// Per-student rows with both emails for students inscribed from the chosen date and hour;
        /// having no calificacion column, their mail tables list emails instead of grades.
        /// </summary>
        private DataTable ObtenerAlumnosInscritosDesde(CicloItem ciclo, DateTime fechaHora)
        {
            string sql = "SELECT ai.clave_unica, LTRIM(RTRIM(ISNULL(a.apellido_paterno, '') + ' ' + ISNULL(a.apellido_materno, '') + ' ' + ISNULL(a.nombre, ''))) AS nombre_alumno, ai.clave_materia, ai.clave_grupo, LTRIM(RTRIM(ISNULL(a.email_jalvivio, ''))) AS email_jalvivio, LTRIM(RTRIM(ISNULL(a.email, ''))) AS email FROM dbo.AlumnosInscripciones ai INNER JOIN dbo.Alumnos a ON ai.clave_unica = a.clave_unica WHERE ai.clave_ciclo_escolar = @ciclo AND ai.periodo = @periodo AND ai.fecha_inscripcion >= @fecha_hora AND ai.clave_materia NOT IN (652, 75501, 75502, 75503, 75504, 75505, 75510, 75511, 75512, 75513, 75514) ORDER BY a.apellido_paterno, a.apellido_materno, a.nombre";
            using (SqlConnection conexion = new SqlConnection(_cadenaConexion))
            using (SqlCommand comando = new SqlCommand(sql, conexion))
            using (SqlDataAdapter adapter = new SqlDataAdapter(comando))
            {
                comando.CommandType = CommandType.Text;
                comando.CommandTimeout = SQL_COMMAND_TIMEOUT_SEGUNDOS;
                comando.Parameters.Add("@ciclo", SqlDbType.VarChar, 9).Value = ciclo.Ciclo;
                comando.Parameters.Add("@periodo", SqlDbType.VarChar, 2).Value = ciclo.Periodo;
                comando.Parameters.Add("@fecha_hora", SqlDbType.DateTime).Value = fechaHora;
                DataTable tabla = new DataTable();
                adapter.Fill(tabla);
                return tabla;
            }
        }

        /// <summary>
        /// Combines the picker's date with the hour prefix of the combo entry: 07:00 hrs. gives
        /// that date plus 7 hours. When parsing fails TryParse leaves 0, so midnight is used.
        /// </summary>
        private DateTime ObtenerFechaHoraInscripcion()
        {
            DateTime fecha = dateTimePickerFechaInscripcion == null ? DateTime.Today : dateTimePickerFechaInscripcion.Value.Date;
            int hora = 0;
            if (comboBoxHoraInscripcion != null && comboBoxHoraInscripcion.SelectedItem != null) int.TryParse(comboBoxHoraInscripcion.SelectedItem.ToString().Substring(0, 2), out hora);
            return fecha.AddHours(hora);
        }

        /// <summary>
        /// Runs SQL without parameters; its callers pass fixed text or text built only from ids
        /// that parsed as numbers.
        /// </summary>
        private DataTable EjecutarConsulta(string sql)
        {
            using (SqlConnection conexion = new SqlConnection(_cadenaConexion))
            using (SqlCommand comando = new SqlCommand(sql, conexion))
            using (SqlDataAdapter adapter = new SqlDataAdapter(comando))
            {
                comando.CommandType = CommandType.Text;
                comando.CommandTimeout = SQL_COMMAND_TIMEOUT_SEGUNDOS;
                DataTable tabla = new DataTable();
                adapter.Fill(tabla);
                return tabla;
            }
        }

        /// <summary>
        /// Fills email_jalvivio and email for each result row. It collects distinct RPE values that
        /// parse as whole numbers, queries them all at once with an IN list, and copies each row's
        /// addresses from the first matching row. Rows without a match keep whatever their email
        /// columns held.
        /// </summary>
        private void AgregarCorreosProfesores(DataTable resultados)
        {
            if (!resultados.Columns.Contains("email_jalvivio")) resultados.Columns.Add("email_jalvivio", typeof(string));
            if (!resultados.Columns.Contains("email")) resultados.Columns.Add("email", typeof(string));
            string ids = ",";
            foreach (DataRow row in resultados.Rows)
            {
                string id = row["rpe_profesor"].ToString();
                long numero;
                // Only numeric ids enter the IN list, so the concatenated SQL holds only digits
                // and commas; ids 12, abc and 12 give IN (12).
                if (id != "" && long.TryParse(id, out numero) && !ids.Contains("," + id + ",")) ids += id + ",";
            }
            // With no numeric id there is nothing to look up, and the added email columns stay
            // null.
            if (ids.Trim(',') == "") return;
            string sql = "SELECT dbo.Profesores.rpe_profesor, LTRIM(RTRIM(dbo.ProfesoresDatosParticulares.email_jalvivio)) AS email_jalvivio, LTRIM(RTRIM(dbo.ProfesoresDatosParticulares.email)) AS email FROM dbo.Profesores LEFT OUTER JOIN dbo.ProfesoresDatosParticulares ON dbo.Profesores.rpe_profesor = dbo.ProfesoresDatosParticulares.rpe_profesor WHERE dbo.Profesores.rpe_profesor IN (" + ids.Trim(',') + ")";
            DataTable infoProfesores = EjecutarConsulta(sql);
            for (int i = 0; i < resultados.Rows.Count; i++)
            {
                // Looks up the fetched rows by numeric comparison; a row without a match is
                // skipped.
                DataRow[] rows = infoProfesores.Select("rpe_profesor = " + resultados.Rows[i]["rpe_profesor"].ToString());
                if (rows.Length == 0) continue;
                resultados.Rows[i]["email_jalvivio"] = rows[0]["email_jalvivio"].ToString();
                resultados.Rows[i]["email"] = rows[0]["email"].ToString();
            }
        }

        /// <summary>
        /// Adds pendientes_texto, the count shown in the grid and the mails, and
        /// busqueda_normalizada, the accent-free lower-case text that the search filter matches.
        /// </summary>
        private void PrepararTablaParaGrid(DataTable resultados, bool mostrarListaSolicitados)
        {
            if (!resultados.Columns.Contains("pendientes_texto")) resultados.Columns.Add("pendientes_texto", typeof(string));
            if (!resultados.Columns.Contains("busqueda_normalizada")) resultados.Columns.Add("busqueda_normalizada", typeof(string));
            for (int i = 0; i < resultados.Rows.Count; i++)
            {
                int pendientes = Convert.ToInt32(resultados.Rows[i]["numero_de_alumnos"]);
                // Tables without n_inscritos use the pending count as their total.
                int total = resultados.Columns.Contains("n_inscritos") ? Convert.ToInt32(resultados.Rows[i]["n_inscritos"]) : pendientes;
                // In pending mode the text is x de y, so 3 ungraded out of 10 shows 3 de 10; the
                // solicited list and attendance mode show only the count.
                resultados.Rows[i]["pendientes_texto"] = _modalidad == ModalidadEnvio.ListasDeAsistencia ? pendientes.ToString() : (mostrarListaSolicitados ? pendientes.ToString() : pendientes + " de " + total);
                // Professor, subject, subject key, group and RPE are joined with spaces, so one
                // search can match any of them.
                resultados.Rows[i]["busqueda_normalizada"] = QuitaAcentos(resultados.Rows[i]["nombre_profesor"].ToString() + " " + resultados.Rows[i]["nombre_materia"].ToString() + " " + resultados.Rows[i]["clave_habitat"].ToString() + " " + resultados.Rows[i]["clave_grupo"].ToString() + " " + resultados.Rows[i]["rpe_profesor"].ToString());
            }
        }

        /// <summary>
        /// Hides technical and mail-only columns, which stay in the bound table for filtering,
        /// summaries and mail building, and renames the visible ones. Each lookup checks the column
        /// by name, so one routine serves result tables with different column sets.
        /// </summary>
        private void AjustarEncabezados()
        {
            OcultarColumna("numero_de_alumnos");
            OcultarColumna("n_inscritos");
            OcultarColumna("clave_materia");
            OcultarColumna("tipo_examen");
            OcultarColumna("busqueda_normalizada");
            OcultarColumna("email_jalvivio");
            OcultarColumna("email");
            OcultarColumna("fecha_examen");
            OcultarColumna("hora_examen");
            OcultarColumna("salon");
            if (dataGridViewResultados.Columns["id"] != null) { dataGridViewResultados.Columns["id"].HeaderText = "Núm."; dataGridViewResultados.Columns["id"].DisplayIndex = 0; }
            // The header follows the mode and listing type in effect when the results are bound.
            if (dataGridViewResultados.Columns["pendientes_texto"] != null) { dataGridViewResultados.Columns["pendientes_texto"].HeaderText = _modalidad == ModalidadEnvio.ListasDeAsistencia ? "Inscritos" : (EsListaSolicitadosPorMesSeleccionada() ? "Solicitados" : "Pendientes"); dataGridViewResultados.Columns["pendientes_texto"].DisplayIndex = 1; }
            if (dataGridViewResultados.Columns["clave_habitat"] != null) { dataGridViewResultados.Columns["clave_habitat"].HeaderText = "Clave de la Materia"; dataGridViewResultados.Columns["clave_habitat"].DisplayIndex = 2; }
            if (dataGridViewResultados.Columns["clave_grupo"] != null) dataGridViewResultados.Columns["clave_grupo"].HeaderText = "Grupo";
            if (dataGridViewResultados.Columns["nombre_materia"] != null) dataGridViewResultados.Columns["nombre_materia"].HeaderText = "Materia";
            if (dataGridViewResultados.Columns["rpe_profesor"] != null) dataGridViewResultados.Columns["rpe_profesor"].HeaderText = "RPE";
            if (dataGridViewResultados.Columns["nombre_profesor"] != null) dataGridViewResultados.Columns["nombre_profesor"].HeaderText = "Profesor";
            // Attendance rows all carry the same fixed text here, so the column is hidden in that
            // mode.
            if (dataGridViewResultados.Columns["desc_tipo_examen"] != null) { dataGridViewResultados.Columns["desc_tipo_examen"].HeaderText = "Examen"; if (_modalidad == ModalidadEnvio.ListasDeAsistencia) dataGridViewResultados.Columns["desc_tipo_examen"].Visible = false; }
        }

        private void OcultarColumna(string nombre)
        {
            if (dataGridViewResultados.Columns[nombre] != null) dataGridViewResultados.Columns[nombre].Visible = false;
        }

        /// <summary>
        /// Sums numero_de_alumnos over the filtered view and counts distinct RPE values with the
        /// comma set. Three rows for RPEs 5, 5 and 7 holding 2, 1 and 4 students show Grupos 3,
        /// Profesores 2 and a student total of 7.
        /// </summary>
        private void MostrarResumen(DataView resultados)
        {
            int profesores = 0;
            int alumnos = 0;
            string ids = ",";
            for (int i = 0; i < resultados.Count; i++)
            {
                alumnos += Convert.ToInt32(resultados[i]["numero_de_alumnos"]);
                string id = resultados[i]["rpe_profesor"].ToString();
                if (!ids.Contains("," + id + ","))
                {
                    ids += id + ",";
                    profesores++;
                }
            }
            labelResumen.Text = "Grupos: " + resultados.Count + "   Profesores: " + profesores + ObtenerEtiquetaResumenAlumnos() + alumnos;
        }

        /// <summary>
        /// The label matches the grid header for the same mode and listing type.
        /// </summary>
        private string ObtenerEtiquetaResumenAlumnos()
        {
            if (_modalidad == ModalidadEnvio.ListasDeAsistencia) return "   Alumnos: ";
            return EsListaSolicitadosPorMesSeleccionada() ? "   Solicitados: " : "   Pendientes: ";
        }

        private bool EsSolicitadoPorMesSeleccionado()
        {
            TipoExamenItem tipo = comboBoxTipoExamen == null ? null : comboBoxTipoExamen.SelectedItem as TipoExamenItem;
            return EsSolicitadoPorMes(tipo);
        }

        private bool EsListaSolicitadosPorMesSeleccionada()
        {
            // Index 1 is Lista solicitados, the second item added in InitializeComponent.
            return EsSolicitadoPorMesSeleccionado() && comboBoxTipoListadoTitulo != null && comboBoxTipoListadoTitulo.SelectedIndex == 1;
        }

        /// <summary>
        /// Both solicited kinds carry a month and use the inline query instead of the stored
        /// procedures.
        /// </summary>
        private static bool EsSolicitadoPorMes(TipoExamenItem tipo)
        {
            return tipo != null && (tipo.EsTituloSolicitado || tipo.EsRegularizacionSolicitada);
        }

        /// <summary>
        /// Scope of a send or preview: the selected rows when the second radio button is checked,
        /// else every grid row, skipping hidden ones either way. All rows come in grid order,
        /// selected rows in the order SelectedRows returns them.
        /// </summary>
        private DataGridViewRow[] ObtenerRenglonesParaCorreo()
        {
            List<DataGridViewRow> renglones = new List<DataGridViewRow>();
            if (radioButtonEnviarSeleccionados != null && radioButtonEnviarSeleccionados.Checked)
            {
                foreach (DataGridViewRow row in dataGridViewResultados.SelectedRows)
                {
                    if (row != null && !row.IsNewRow && row.Visible) renglones.Add(row);
                }
            }
            else
            {
                foreach (DataGridViewRow row in dataGridViewResultados.Rows)
                {
                    if (row != null && !row.IsNewRow && row.Visible) renglones.Add(row);
                }
            }
            return renglones.ToArray();
        }

        /// <summary>
        /// Prefers the current row when it is in scope, then the first visible selected row, then
        /// the first row in scope; callers check beforehand that renglones is not empty.
        /// </summary>
        private DataGridViewRow ObtenerRenglonParaVistaPrevia(DataGridViewRow[] renglones)
        {
            if (dataGridViewResultados.CurrentRow != null && Array.IndexOf(renglones, dataGridViewResultados.CurrentRow) >= 0) return dataGridViewResultados.CurrentRow;
            foreach (DataGridViewRow row in dataGridViewResultados.SelectedRows)
            {
                if (row != null && !row.IsNewRow && row.Visible) return row;
            }
            return renglones[0];
        }

        /// <summary>
        /// Walks the rows in scope once per distinct RPE, taking the name and addresses from that
        /// professor's first row. Outside test mode a professor with no valid address is recorded
        /// as failed at once. Otherwise it builds that professor's HTML from all rows in scope and
        /// tries up to three sends, keeping only the last error.
        /// </summary>
        private ResultadoEnvioCorreos EnviarCorreos(DataGridViewRow[] renglones, FormProgresoCorreos progreso, int totalProfesores)
        {
            ResultadoEnvioCorreos resultado = new ResultadoEnvioCorreos();
            string profesoresProcesados = ",";
            int procesados = 0;
            for (int i = 0; i < renglones.Length; i++)
            {
                string rpe = ValorCelda(renglones[i], "rpe_profesor");
                // Later rows of a professor already handled are skipped; their groups are already
                // in that mail, because ArmarHtmlCorreo scans every row in scope.
                if (rpe == "" || profesoresProcesados.Contains("," + rpe + ",")) continue;
                string correoJalvivio = ValorCelda(renglones[i], "email_jalvivio");
                string correoPersonal = ValorCelda(renglones[i], "email");
                // In test mode the recipients come from the configuration, so missing professor
                // addresses do not stop the send.
                if (!ModoPruebasCorreosActivo() && !CorreoBasicoValido(correoJalvivio) && !CorreoBasicoValido(correoPersonal))
                {
                    procesados++;
                    string nombreProfesorSinCorreo = ValorCelda(renglones[i], "nombre_profesor");
                    progreso.Actualizar(procesados, totalProfesores, nombreProfesorSinCorreo);
                    resultado.Fallidos.Add(nombreProfesorSinCorreo + " (RPE " + rpe + "): no tiene correo institucional ni personal válido.");
                    profesoresProcesados += rpe + ",";
                    continue;
                }
                procesados++;
                string nombreProfesor = ValorCelda(renglones[i], "nombre_profesor");
                progreso.Actualizar(procesados, totalProfesores, nombreProfesor);
                // All rows in scope are passed, and the builder keeps those with this RPE.
                string html = ArmarHtmlCorreo(renglones[i], renglones, false);
                bool enviado = false;
                string ultimoError = "";
                for (int intento = 1; intento <= 3 && !enviado; intento++)
                {
                    try
                    {
                        EnviarCorreoHtml(correoJalvivio, correoPersonal, ObtenerAsuntoCorreo(), html);
                        enviado = true;
                    }
                    catch (Exception ex)
                    {
                        ultimoError = ObtenerDetalleError(ex).Replace("\r", " ").Replace("\n", " ");
                        // The wait grows with each attempt, 1500 ms after the first failure and
                        // 3000 ms after the second, with none after the third.
                        if (intento < 3) System.Threading.Thread.Sleep(1500 * intento);
                    }
                }
                // Marked as handled whether or not the send succeeded, so later rows of the same
                // professor start no second round of attempts.
                profesoresProcesados += rpe + ",";
                if (enviado) resultado.Enviados++; else resultado.Fallidos.Add(nombreProfesor + " (RPE " + rpe + "): " + ultimoError);
            }
            return resultado;
        }

        /// <summary>
        /// Builds and sends one message. The sender mailbox depends on the faculty's dependency id,
        /// and the display name is the faculty name. In test mode every mail goes to the configured
        /// test addresses, and with none valid it throws so the retry loop records why. Otherwise
        /// it goes to the institutional address and to the personal one when that differs. The
        /// logos are linked resources on the HTML view, matched by content ID.
        /// </summary>
        private void EnviarCorreoHtml(string correoJalvivio, string correoPersonal, string asunto, string html)
        {
            using (MailMessage mail = new MailMessage())
            {
                string idDependencia = ObtenerDatoFacultad("id_dependencia");
                // Hyphens in the faculty name become line breaks in the sender display name.
                string nombreFacultad = ObtenerDatoFacultad("nombre").Replace("-", "\r\n");
                mail.From = new MailAddress(ObtenerCorreoRemitente(idDependencia), nombreFacultad + ".");
                if (ModoPruebasCorreosActivo())
                {
                    string[] correosPrueba = ObtenerCorreosPrueba();
                    if (correosPrueba.Length == 0) throw new InvalidOperationException("El modo de pruebas está activo, pero no hay correos válidos en CorreosPrueba. Valor leído: " + ObtenerConfigCorreoPrueba("CorreosPrueba"));
                    for (int i = 0; i < correosPrueba.Length; i++) mail.To.Add(correosPrueba[i]);
                    // The test prefix goes on before the common one, so a test subject reads
                    // correo: [PRUEBA] Calificaciones pendientes.
                    asunto = "[PRUEBA] " + asunto;
                }
                else
                {
                    if (CorreoBasicoValido(correoJalvivio)) mail.To.Add(correoJalvivio);
                    // Both sides go through QuitaAcentos, which also lowers case, so the same
                    // address in another casing is not added twice.
                    if (CorreoBasicoValido(correoPersonal) && QuitaAcentos(correoPersonal) != QuitaAcentos(correoJalvivio)) mail.To.Add(correoPersonal);
                }
                // The fixed blind copy is added only for dependency 015 outside test mode.
                if (!ModoPruebasCorreosActivo() && idDependencia == "015") mail.Bcc.Add("computacion@fh.escuela.example");
                mail.Subject = "correo: " + asunto;
                mail.IsBodyHtml = true;
                // The body is sent as an alternate view rather than through Body, since linked
                // resources attach to a view.
                AlternateView view = AlternateView.CreateAlternateViewFromString(html, Encoding.UTF8, "text/html");
                AgregarLogo(view, ObtenerLogoJalvivioBytes(), CID_LOGO_JALVIVIO);
                AgregarLogo(view, ObtenerLogoFacultadBytes(), CID_LOGO_FACULTAD);
                mail.AlternateViews.Add(view);
                // Sends on the calling thread; a failure reaches the retry loop as an exception.
                using (SmtpClient smtp = new SmtpClient("correo.escuela.example")) smtp.Send(mail);
            }
        }

        /// <summary>
        /// Writes one numbered case per error into a UTF-8 text file on the desktop, named with the
        /// date and time down to the second, and returns its path.
        /// </summary>
        private static string GenerarLogErroresEnvio(List<string> errores)
        {
            string ruta = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
            string nombre = "ErroresEnvioCorreos_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".txt";
            string archivo = Path.Combine(ruta, nombre);
            StringBuilder log = new StringBuilder();
            log.AppendLine("Errores de envío de correos");
            log.AppendLine("Fecha y hora: " + DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss"));
            log.AppendLine(new string('-', 70));
            log.AppendLine();
            for (int i = 0; i < errores.Count; i++)
            {
                log.AppendLine("Caso " + (i + 1));
                log.AppendLine(errores[i]);
                log.AppendLine();
                log.AppendLine(new string('-', 70));
                log.AppendLine();
            }
            File.WriteAllText(archivo, log.ToString(), Encoding.UTF8);
            return archivo;
        }

        /// <summary>
        /// Flattens an exception chain, numbering each level with its type name and message and
        /// adding the status code for SMTP exceptions; an SmtpException wrapping an IOException
        /// yields an Error 1 and an Error 2 block.
        /// </summary>
        private static string ObtenerDetalleError(Exception ex)
        {
            StringBuilder sb = new StringBuilder();
            Exception current = ex;
            int nivel = 1;
            while (current != null)
            {
                sb.Append("Error ").Append(nivel).Append(": ");
                sb.Append(current.GetType().Name).Append("\r\n");
                sb.Append(current.Message).Append("\r\n");
                SmtpException smtpEx = current as SmtpException;
                if (smtpEx != null) sb.Append("SMTP Status: ").Append(smtpEx.StatusCode).Append("\r\n");
                current = current.InnerException;
                nivel++;
                if (current != null) sb.Append("\r\n");
            }
            return sb.ToString();
        }

        /// <summary>
        /// Empty or missing logo bytes are skipped, and the matching cid image then has nothing to
        /// resolve to. The bytes are attached as a Base64 PNG linked resource whose stream must
        /// remain readable until the message is sent.
        /// </summary>
        private void AgregarLogo(AlternateView view, byte[] bytes, string contentId)
        {
            if (bytes == null || bytes.Length == 0) return;
            MemoryStream stream = new MemoryStream(bytes);
            LinkedResource resource = new LinkedResource(stream);
            resource.ContentId = contentId;
            resource.ContentType = new System.Net.Mime.ContentType("image/png");
            resource.TransferEncoding = System.Net.Mime.TransferEncoding.Base64;
            view.LinkedResources.Add(resource);
        }

        /// <summary>
        /// Builds the HTML body for one professor: a header with two logos, the faculty and a title
        /// line, the typed message, and a table of every row in scope with the same RPE. Attendance
        /// rows add a student table; solicited-list rows add schedule details and a student table
        /// with grades; pending rows show exam and pending count. A preview uses file URIs of temp
        /// logo copies, a real send uses cid: references.
        /// </summary>
        private string ArmarHtmlCorreo(DataGridViewRow profesor, DataGridViewRow[] renglones, bool vistaPrevia)
        {
            string rpe = ValorCelda(profesor, "rpe_profesor");
            string nombreProfesor = Html(ValorCelda(profesor, "nombre_profesor"));
            // Escaping comes before line breaks become <br />, so typed markup shows as text while
            // the inserted tags stay tags.
            string mensaje = Html(textBoxMensaje.Text).Replace("\r\n", "<br />").Replace("\n", "<br />");
            string facultad = Html(ObtenerDatoFacultad("nombre").Replace("-", " "));
            string tituloEntrega = Html(ObtenerTituloEntrega());
            string fechaEnvio = Html(DateTime.Now.ToString("dd/MM/yyyy HH:mm"));
            bool listaSolicitados = EsListaSolicitadosPorMesSeleccionada();
            // Loads the per-student grade rows when they are not already present.
            if (listaSolicitados) AsegurarAlumnosExamenesSolicitadosParaCorreo();
            string encabezadoGrupo = _modalidad == ModalidadEnvio.ListasDeAsistencia ? "<th>Clave</th><th>Grupo</th><th>Materia</th><th style=\"text-align:right;\">Inscritos</th>" : (listaSolicitados ? "<th>Clave</th><th>Grupo</th><th>Materia</th><th>Examen</th>" : "<th>Clave</th><th>Grupo</th><th>Materia</th><th>Examen</th><th style=\"text-align:right;\">Pendientes</th>");

            string logoJalvivio = vistaPrevia ? CrearArchivoTemporalLogo(ObtenerLogoJalvivioBytes(), "jalvivio") : "cid:" + CID_LOGO_JALVIVIO;
            string logoFacultad = vistaPrevia ? CrearArchivoTemporalLogo(ObtenerLogoFacultadBytes(), "facultad") : "cid:" + CID_LOGO_FACULTAD;

            StringBuilder rows = new StringBuilder();
            for (int i = 0; i < renglones.Length; i++)
            {
                // Only this professor's groups; both sides are trimmed cell text.
                if (ValorCelda(renglones[i], "rpe_profesor") != rpe) continue;
                if (_modalidad == ModalidadEnvio.ListasDeAsistencia)
                {
                    rows.Append("<tr>");
                    rows.Append("<td>").Append(Html(ValorCelda(renglones[i], "clave_habitat"))).Append("</td>");
                    rows.Append("<td>").Append(Html(ValorCelda(renglones[i], "clave_grupo"))).Append("</td>");
                    rows.Append("<td>").Append(Html(ValorCelda(renglones[i], "nombre_materia"))).Append("</td>");
                    rows.Append("<td style=\"text-align:right;\">").Append(Html(ValorCelda(renglones[i], "pendientes_texto"))).Append("</td>");
                    rows.Append("</tr>");
                    // The student table sits in a row spanning the four header columns.
                    rows.Append("<tr><td colspan=\"4\">").Append(ArmarTablaAlumnosGrupo(renglones[i])).Append("</td></tr>");
                }
                else if (listaSolicitados)
                {
                    rows.Append("<tr class=\"group-start\">");
                    rows.Append("<td>").Append(Html(ValorCelda(renglones[i], "clave_habitat"))).Append("</td>");
                    rows.Append("<td>").Append(Html(ValorCelda(renglones[i], "clave_grupo"))).Append("</td>");
                    rows.Append("<td class=\"subject-cell\"><div class=\"subject-title\">").Append(Html(ValorCelda(renglones[i], "nombre_materia"))).Append("</div>");
                    rows.Append(ArmarBloqueProgramacionExamen(renglones[i]));
                    rows.Append("</td>");
                    rows.Append("<td>").Append(Html(ValorCelda(renglones[i], "desc_tipo_examen"))).Append("</td>");
                    rows.Append("</tr>");
                    rows.Append("<tr class=\"group-students\"><td colspan=\"4\"><div class=\"students-wrap\">");
                    rows.Append(ArmarTablaAlumnosGrupo(renglones[i]));
                    rows.Append("</div></td></tr>");
                }
                else
                {
                    rows.Append("<tr>");
                    rows.Append("<td>").Append(Html(ValorCelda(renglones[i], "clave_habitat"))).Append("</td>");
                    rows.Append("<td>").Append(Html(ValorCelda(renglones[i], "clave_grupo"))).Append("</td>");
                    rows.Append("<td>").Append(Html(ValorCelda(renglones[i], "nombre_materia"))).Append("</td>");
                    rows.Append("<td>").Append(Html(ValorCelda(renglones[i], "desc_tipo_examen"))).Append("</td>");
                    rows.Append("<td style=\"text-align:right;\">").Append(Html(ValorCelda(renglones[i], "pendientes_texto"))).Append("</td>");
                    rows.Append("</tr>");
                }
            }
            StringBuilder html = new StringBuilder();
            html.Append("<!DOCTYPE html><html><head><meta charset=\"utf-8\" />");
            html.Append("<style>");
            html.Append("body{font-family:Arial,sans-serif;margin:0;padding:16px;background-color:#ffffff;color:#333;line-height:1.6;}");
            html.Append(".container{max-width:640px;margin:0 auto;background-color:#f9f9f9;padding:18px;border-radius:10px;box-shadow:0 2px 8px rgba(0,0,0,0.10);}");
            html.Append(".logos{width:100%;border-collapse:collapse;margin:0 0 18px 0;border-bottom:1px solid #e5e7eb;}");
            html.Append(".logos td{border:0;padding:0 0 14px 0;}");
            html.Append(".logo{max-height:58px;max-width:150px;height:auto;}");
            html.Append(".institution{text-align:center;color:#222;font-size:13px;line-height:1.22;text-transform:uppercase;}");
            html.Append(".institution .u{font-weight:700;letter-spacing:.2px;}");
            html.Append(".institution .f{font-weight:600;margin-top:2px;}");
            html.Append(".institution .t{font-weight:700;margin-top:8px;color:#374151;}");
            html.Append(".sent-date{text-align:right;color:#9ca3af;font-size:11px;margin:-8px 0 8px 0;}");
            html.Append("h1{font-size:18px;font-weight:600;margin:0 0 16px 0;color:#222;}");
            html.Append("p{margin:10px 0;font-size:15px;}");
            html.Append(".message{margin-bottom:18px;}");
            html.Append(".pending{width:100%;border-collapse:collapse;margin-top:18px;font-size:13px;background-color:#ffffff;}");
            html.Append(".pending th{border-bottom:1px solid #d1d5db;text-align:left;padding:8px 6px;font-weight:600;color:#374151;background-color:#f3f4f6;}");
            html.Append(".pending td{border-bottom:1px solid #edf0f2;padding:8px 6px;vertical-align:top;}");
            html.Append(".group-start td{border-top:1px solid #d8dee6;background-color:#ffffff;}");
            html.Append(".group-start td:first-child{border-left:1px solid #d8dee6;border-radius:6px 0 0 0;}");
            html.Append(".group-start td:last-child{border-right:1px solid #d8dee6;border-radius:0 6px 0 0;}");
            html.Append(".group-students td{border-left:1px solid #d8dee6;border-right:1px solid #d8dee6;border-bottom:1px solid #d8dee6;background-color:#ffffff;padding:0 10px 12px 30px;border-radius:0 0 6px 6px;}");
            html.Append(".students-wrap{padding-left:8px;margin-top:0;}");
            html.Append(".subject-title{font-weight:600;color:#1f2937;}");
            html.Append(".exam-meta{margin-top:5px;color:#6b7280;font-size:11px;line-height:1.35;}");
            html.Append(".exam-meta span{display:inline-block;margin-right:10px;white-space:nowrap;}");
            html.Append(".exam-meta b{color:#4b5563;font-weight:600;}");
            html.Append(".students{width:100%;border-collapse:collapse;margin:2px 0 0 0;font-size:12px;background-color:transparent;color:#374151;}");
            html.Append(".students th{border-bottom:1px solid #edf0f2;text-align:left;padding:4px 6px;background-color:transparent;color:#6b7280;font-weight:600;}");
            html.Append(".students td{border-bottom:1px solid #f5f6f8;padding:4px 6px;}");
            html.Append(".foot{margin-top:18px;color:#6b7280;font-size:12px;}");
            html.Append("@media only screen and (max-width:480px){body{padding:12px}.container{padding:14px;border-radius:10px}p{font-size:15px}.institution{font-size:11px}.logo{max-width:120px}.pending{font-size:12px}}");
            html.Append("</style></head><body><div class=\"container\">");
            html.Append("<table class=\"logos\"><tr>");
            html.Append("<td style=\"text-align:left;width:22%;\"><img class=\"logo\" src=\"").Append(logoJalvivio).Append("\" alt=\"JALVIVIO\" /></td>");
            html.Append("<td style=\"width:56%;\"><div class=\"institution\">");
            html.Append("<div class=\"u\">INSTITUTO SUPERIOR DEL VALLE CENTRAL</div>");
            html.Append("<div class=\"f\">").Append(facultad).Append("</div>");
            html.Append("<div class=\"t\">").Append(tituloEntrega).Append("</div>");
            html.Append("</div></td>");
            html.Append("<td style=\"text-align:right;width:22%;\"><img class=\"logo\" src=\"").Append(logoFacultad).Append("\" alt=\"Facultad\" /></td>");
            html.Append("</tr></table>");
            html.Append("<div class=\"sent-date\">Fecha y hora de envío: ").Append(fechaEnvio).Append("</div>");
            // The heading follows the mode and, for pending mode, whether the solicited list is
            // shown.
            html.Append("<h1>").Append(_modalidad == ModalidadEnvio.ListasDeAsistencia ? "Actualización de listas de grupo" : (listaSolicitados ? ObtenerTituloExamenesSolicitados() : "Calificaciones pendientes")).Append("</h1>");
            // Attendance mails state the cutoff date and hour the list was generated from.
            if (_modalidad == ModalidadEnvio.ListasDeAsistencia) html.Append("<p><strong>Inscritos a partir de:</strong> ").Append(Html(ObtenerFechaHoraInscripcion().ToString("dd/MM/yyyy HH:mm"))).Append("</p>");
            html.Append("<p>Estimado(a) ").Append(nombreProfesor).Append(":</p>");
            html.Append("<div class=\"message\"><p>").Append(mensaje).Append("</p></div>");
            html.Append("<table class=\"pending\"><thead><tr>").Append(encabezadoGrupo).Append("</tr></thead><tbody>");
            html.Append(rows.ToString());
            html.Append("</tbody></table>");
            html.Append("<p class=\"foot\">No responder a este correo. Este mensaje fue generado automáticamente por el Sistema de Información Académica y Escolar.</p>");
            html.Append("</div></body></html>");
            return html.ToString();
        }

        /// <summary>
        /// Renders the students of one group from _alumnosGrupos, filtered by subject and group
        /// and, where those columns exist, by exam type and professor, sorted by name. With no
        /// student table it returns an empty string.
        /// </summary>
        private string ArmarTablaAlumnosGrupo(DataGridViewRow grupo)
        {
            if (_alumnosGrupos == null) return "";
            string clave = ValorCelda(grupo, "clave_materia").Replace("'", "''");
            string grupoClave = ValorCelda(grupo, "clave_grupo").Replace("'", "''");
            // CONVERT to string lets one quoted comparison match whether the column is numeric or
            // text, and doubled quotes keep the filter expression valid.
            string filtro = "CONVERT(clave_materia, 'System.String') = '" + clave + "' AND clave_grupo = '" + grupoClave + "'";
            if (_alumnosGrupos.Columns.Contains("clave_tipo_examen"))
            {
                string tipoExamen = ValorCelda(grupo, "tipo_examen").Replace("'", "''");
                filtro += " AND CONVERT(clave_tipo_examen, 'System.String') = '" + tipoExamen + "'";
            }
            if (_alumnosGrupos.Columns.Contains("rpe_profesor"))
            {
                string rpe = ValorCelda(grupo, "rpe_profesor").Replace("'", "''");
                filtro += " AND CONVERT(rpe_profesor, 'System.String') = '" + rpe + "'";
            }
            DataRow[] rows = _alumnosGrupos.Select(filtro, "nombre_alumno");
            // A calificacion column shows grades; without it the table shows the two email columns
            // instead.
            bool mostrarCalificacion = _alumnosGrupos.Columns.Contains("calificacion");
            StringBuilder tabla = new StringBuilder();
            tabla.Append("<table class=\"students\"><thead><tr><th>Clave única</th><th>Alumno</th>");
            if (mostrarCalificacion) tabla.Append("<th>Calificación</th>");
            else tabla.Append("<th>Correo JALVIVIO</th><th>Correo personal</th>");
            tabla.Append("</tr></thead><tbody>");
            for (int i = 0; i < rows.Length; i++)
            {
                tabla.Append("<tr>");
                tabla.Append("<td>").Append(Html(rows[i]["clave_unica"].ToString())).Append("</td>");
                tabla.Append("<td>").Append(Html(rows[i]["nombre_alumno"].ToString())).Append("</td>");
                if (mostrarCalificacion) tabla.Append("<td>").Append(Html(rows[i]["calificacion"].ToString())).Append("</td>");
                else
                {
                    tabla.Append("<td>").Append(Html(rows[i]["email_jalvivio"].ToString())).Append("</td>");
                    tabla.Append("<td>").Append(Html(rows[i]["email"].ToString())).Append("</td>");
                }
                tabla.Append("</tr>");
            }
            tabla.Append("</tbody></table>");
            return tabla.ToString();
        }

        /// <summary>
        /// Loads the per-student grade table unless one with grades is already present, running the
        /// query on the calling thread, which while sending is the UI thread.
        /// </summary>
        private void AsegurarAlumnosExamenesSolicitadosParaCorreo()
        {
            if (_alumnosGrupos != null && _alumnosGrupos.Columns.Contains("calificacion")) return;
            CicloItem ciclo = comboBoxCiclo.SelectedItem as CicloItem;
            TipoExamenItem tipo = comboBoxTipoExamen.SelectedItem as TipoExamenItem;
            if (ciclo == null || !EsSolicitadoPorMes(tipo)) return;
            _alumnosGrupos = ObtenerAlumnosExamenesSolicitados(ciclo, tipo);
        }

        /// <summary>
        /// Schedule line under the subject name: each non-empty field among date, time and room
        /// becomes its own span, and with all three empty a fixed no-data note is shown.
        /// </summary>
        private string ArmarBloqueProgramacionExamen(DataGridViewRow grupo)
        {
            string fecha = ValorCelda(grupo, "fecha_examen");
            string hora = ValorCelda(grupo, "hora_examen");
            string salon = ValorCelda(grupo, "salon");
            if (fecha == "" && hora == "" && salon == "") return "<div class=\"exam-meta\"><span><b>Programación:</b> sin datos registrados</span></div>";
            StringBuilder html = new StringBuilder();
            html.Append("<div class=\"exam-meta\">");
            if (fecha != "") html.Append("<span><b>Fecha:</b> ").Append(Html(fecha)).Append("</span>");
            if (hora != "") html.Append("<span><b>Hora:</b> ").Append(Html(hora)).Append("</span>");
            if (salon != "") html.Append("<span><b>Salón:</b> ").Append(Html(salon)).Append("</span>");
            html.Append("</div>");
            return html.ToString();
        }

        /// <summary>
        /// Title line of the mail header, chosen by mode and then by exam type. The parcial flag is
        /// checked before the type numbers because a Parcial 1 entry also carries TipoExamen 1.
        /// </summary>
        private string ObtenerTituloEntrega()
        {
            if (_modalidad == ModalidadEnvio.ListasDeAsistencia) return "ACTUALIZACIÓN DE LISTAS DE GRUPO";
            TipoExamenItem tipo = comboBoxTipoExamen.SelectedItem as TipoExamenItem;
            if (tipo == null) return "ENTREGA DE CALIFICACIONES";
            if (EsSolicitadoPorMes(tipo) && EsListaSolicitadosPorMesSeleccionada()) return ObtenerTituloExamenesSolicitados().ToUpperInvariant();
            if (tipo.EsParcial) return "ENTREGA DE CALIFICACIONES PARCIALES";
            if (tipo.TipoExamen == 1) return "ENTREGA DE CALIFICACIONES ORDINARIAS";
            if (tipo.TipoExamen == 2) return "ENTREGA DE CALIFICACIONES EXTRAORDINARIAS";
            if (tipo.TipoExamen == 3) return "ENTREGA DE CALIFICACIONES A TÍTULO";
            if (tipo.TipoExamen == 4) return "ENTREGA DE CALIFICACIONES DE REGULARIZACIÓN";
            return "ENTREGA DE CALIFICACIONES";
        }

        /// <summary>
        /// Subject text before EnviarCorreoHtml adds its prefixes.
        /// </summary>
        private string ObtenerAsuntoCorreo()
        {
            if (_modalidad == ModalidadEnvio.ListasDeAsistencia) return "Actualización de listas de grupo";
            return EsListaSolicitadosPorMesSeleccionada() ? ObtenerTituloExamenesSolicitados() : "Calificaciones pendientes";
        }

        private string ObtenerTituloExamenesSolicitados()
        {
            TipoExamenItem tipo = comboBoxTipoExamen == null ? null : comboBoxTipoExamen.SelectedItem as TipoExamenItem;
            if (tipo != null && tipo.EsRegularizacionSolicitada) return "Exámenes de regularización solicitados";
            return "Exámenes de título solicitados";
        }

        /// <summary>
        /// Escapes &amp;, &lt;, &gt; and double quotes, with &amp; first so the entities added
        /// afterwards are not escaped again.
        /// </summary>
        private static string Html(string texto)
        {
            if (texto == null) return "";
            return texto.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;");
        }

        /// <summary>
        /// Reads a cell by column name as trimmed text; a null or unbound row, a missing column,
        /// null and DBNull all give an empty string, so callers compare with empty instead of
        /// checking types.
        /// </summary>
        private static string ValorCelda(DataGridViewRow row, string columna)
        {
            if (row == null || row.DataGridView == null || row.DataGridView.Columns[columna] == null) return "";
            object valor = row.Cells[columna].Value;
            return valor == null || valor == DBNull.Value ? "" : valor.ToString().Trim();
        }

        private static bool CorreoBasicoValido(string correo)
        {
            if (string.IsNullOrEmpty(correo)) return false;
            correo = correo.Trim();
            if (correo.Contains(" ") || correo.Contains("\t") || correo.Contains("\r") || correo.Contains("\n")) return false;
            // Differing first and last positions mean two or more @ signs.
            if (correo.IndexOf("@") != correo.LastIndexOf("@")) return false;
            string[] partes = correo.Split('@');
            if (partes.Length != 2) return false;
            string usuario = partes[0];
            string dominio = partes[1];
            if (usuario.Length == 0 || dominio.Length == 0) return false;
            if (usuario.StartsWith(".") || usuario.EndsWith(".") || usuario.Contains("..")) return false;
            if (dominio.StartsWith(".") || dominio.EndsWith(".") || dominio.Contains("..") || !dominio.Contains(".")) return false;
            return Regex.IsMatch(correo, "^[A-Za-z0-9.!#$%&'*+/=?^_`{|}~-]+@[A-Za-z0-9-]+(\\.[A-Za-z0-9-]+)+$");
        }

        /// <summary>
        /// Test mode is on when ModoPruebasCorreos is true or si in any case, or 1; a missing key
        /// reads as empty and means production.
        /// </summary>
        private bool ModoPruebasCorreosActivo()
        {
            string valor = ObtenerConfigCorreoPrueba("ModoPruebasCorreos");
            return valor != null && (valor.Equals("true", StringComparison.OrdinalIgnoreCase) || valor.Equals("si", StringComparison.OrdinalIgnoreCase) || valor == "1");
        }

        private string[] ObtenerCorreosPrueba()
        {
            string correosPrueba = ObtenerConfigCorreoPrueba("CorreosPrueba");
            if (string.IsNullOrEmpty(correosPrueba)) return new string[0];
            string[] crudos = correosPrueba.Split(new char[] { ',', ';', ' ', '\r', '\n', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            List<string> validos = new List<string>();
            for (int i = 0; i < crudos.Length; i++)
            {
                string correo = crudos[i].Trim().Trim(new char[] { ',', ';', '.', '<', '>', '"', '\'' });
                if (CorreoBasicoValido(correo) && !ContieneCorreo(validos, correo)) validos.Add(correo);
            }
            return validos.ToArray();
        }

        private static bool ContieneCorreo(List<string> correos, string correo)
        {
            for (int i = 0; i < correos.Count; i++)
            {
                if (correos[i].Equals(correo, StringComparison.OrdinalIgnoreCase)) return true;
            }
            return false;
        }

        /// <summary>
        /// A missing configuration or key gives an empty string, not null.
        /// </summary>
        private string ObtenerConfigCorreoPrueba(string llave)
        {
            if (_configCorreosPrueba == null || !_configCorreosPrueba.ContainsKey(llave)) return "";
            return _configCorreosPrueba[llave];
        }

        /// <summary>
        /// Parses key=value lines from the embedded resource, skipping blank lines and lines
        /// starting with # or ;. Keys ignore case, the split is at the first =, so values may
        /// contain =, and a repeated key overwrites the earlier value. A missing resource gives an
        /// empty dictionary.
        /// </summary>
        private static Dictionary<string, string> CargarConfiguracionCorreosPrueba()
        {
            Dictionary<string, string> config = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            string texto = LeerRecursoTexto("ConfiguracionCorreosPrueba.txt");
            string[] lineas = texto.Replace("\r\n", "\n").Replace("\r", "\n").Split('\n');
            for (int i = 0; i < lineas.Length; i++)
            {
                string linea = lineas[i].Trim();
                if (linea.Length == 0 || linea.StartsWith("#") || linea.StartsWith(";")) continue;
                int pos = linea.IndexOf('=');
                // A position of 0 means an empty key, so lines starting with = are skipped as
                // well.
                if (pos <= 0) continue;
                string llave = linea.Substring(0, pos).Trim();
                string valor = linea.Substring(pos + 1).Trim();
                config[llave] = valor;
            }
            return config;
        }

        /// <summary>
        /// Takes the first manifest resource whose full name ends with the file name, ignoring
        /// case, since embedded names carry a namespace prefix; when none matches it returns empty
        /// text.
        /// </summary>
        private static string LeerRecursoTexto(string nombre)
        {
            Assembly assembly = Assembly.GetExecutingAssembly();
            string[] recursos = assembly.GetManifestResourceNames();
            string encontrado = "";
            for (int i = 0; i < recursos.Length; i++)
            {
                if (recursos[i].EndsWith(nombre, StringComparison.OrdinalIgnoreCase)) { encontrado = recursos[i]; break; }
            }
            if (encontrado == "") return "";
            using (Stream stream = assembly.GetManifestResourceStream(encontrado))
            {
                if (stream == null) return "";
                using (StreamReader reader = new StreamReader(stream, Encoding.UTF8)) return reader.ReadToEnd();
            }
        }

        /// <summary>
        /// Empty string when the faculty row or column is missing; DBNull also turns into an empty
        /// string through ToString.
        /// </summary>
        private string ObtenerDatoFacultad(string columna)
        {
            if (_facultad == null || _facultad.Rows.Count == 0 || !_facultad.Columns.Contains(columna)) return "";
            return _facultad.Rows[0][columna].ToString();
        }

        /// <summary>
        /// Maps dependency ids to sender mailboxes, with a general mailbox for any other id, empty
        /// included.
        /// </summary>
        private static string ObtenerCorreoRemitente(string idDependencia)
        {
            if (idDependencia == "015") return "siae_habitat@correo.escuela.example";
            if (idDependencia == "011") return "siae_estomatologia@correo.escuela.example";
            if (idDependencia == "019") return "siae_economia@correo.escuela.example";
            if (idDependencia == "020") return "siae_derecho@correo.escuela.example";
            if (idDependencia == "009") return "siae_medicina@correo.escuela.example";
            if (idDependencia == "018") return "siae_contaduria@correo.escuela.example";
            if (idDependencia == "081") return "siae_fci@correo.escuela.example";
            return "siae@correo.escuela.example";
        }

        /// <summary>
        /// Uses the logo stored in the faculty row when present, else the embedded logo, so both
        /// header images can be the same picture.
        /// </summary>
        private byte[] ObtenerLogoFacultadBytes()
        {
            if (_facultad != null && _facultad.Rows.Count > 0 && _facultad.Columns.Contains("Logotipo") && _facultad.Rows[0]["Logotipo"] != DBNull.Value) return (byte[])_facultad.Rows[0]["Logotipo"];
            return ObtenerLogoJalvivioBytes();
        }

        private static byte[] ObtenerLogoJalvivioBytes()
        {
            return LeerRecursoBinario("logoJALVIVIO.png");
        }

        /// <summary>
        /// Reads a whole embedded resource into an array sized from the stream length, or returns
        /// an empty array when not found.
        /// </summary>
        private static byte[] LeerRecursoBinario(string nombre)
        {
            Assembly assembly = Assembly.GetExecutingAssembly();
            string[] recursos = assembly.GetManifestResourceNames();
            string encontrado = "";
            for (int i = 0; i < recursos.Length; i++)
            {
                if (recursos[i].EndsWith(nombre, StringComparison.OrdinalIgnoreCase)) { encontrado = recursos[i]; break; }
            }
            if (encontrado == "") return new byte[0];
            using (Stream stream = assembly.GetManifestResourceStream(encontrado))
            {
                if (stream == null) return new byte[0];
                byte[] bytes = new byte[stream.Length];
                stream.Read(bytes, 0, bytes.Length);
                return bytes;
            }
        }

        /// <summary>
        /// Writes the logo bytes to a uniquely named temp file and returns its file URI for the
        /// preview's img src; empty bytes give an empty src.
        /// </summary>
        private static string CrearArchivoTemporalLogo(byte[] bytes, string nombre)
        {
            if (bytes == null || bytes.Length == 0) return "";
            string ruta = Path.Combine(Path.GetTempPath(), "correo_" + nombre + "_" + Guid.NewGuid().ToString("N") + ".png");
            File.WriteAllBytes(ruta, bytes);
            return new Uri(ruta).AbsoluteUri;
        }

        /// <summary>
        /// Decomposes to FormD, drops combining marks, lowers case and recomposes, so Ñandú becomes
        /// nandu. The search column, the typed search text and the address comparison all pass
        /// through it, so they compare the same way.
        /// </summary>
        private static string QuitaAcentos(string texto)
        {
            if (string.IsNullOrEmpty(texto)) return string.Empty;
            string normalized = texto.Normalize(NormalizationForm.FormD);
            StringBuilder sb = new StringBuilder(normalized.Length);
            foreach (char c in normalized)
            {
                UnicodeCategory uc = CharUnicodeInfo.GetUnicodeCategory(c);
                if (uc != UnicodeCategory.NonSpacingMark) sb.Append(c);
            }
            return sb.ToString().ToLowerInvariant().Normalize(NormalizationForm.FormC).Trim();
        }

        /// <summary>
        /// Word splitter for prefix matching; hyphens and underscores split words too.
        /// </summary>
        private static string[] Palabras(string texto)
        {
            if (string.IsNullOrEmpty(texto)) return new string[0];
            return texto.Split(new char[] { ' ', '\t', '\r', '\n', '-', '_' }, StringSplitOptions.RemoveEmptyEntries);
        }

        /// <summary>
        /// Each keystroke refilters the grid and rebuilds suggestions, unless ConfirmarBusqueda is
        /// writing the text.
        /// </summary>
        private void textBoxBuscar_TextChanged(object sender, EventArgs e)
        {
            if (_actualizandoTextoBusqueda) return;
            AplicarFiltroGrid();
            FiltrarBusqueda();
        }

        /// <summary>
        /// Turns the normalized search text into one LIKE condition per space-separated piece on
        /// busqueda_normalizada, joined by AND, so calculo 101 keeps rows containing both pieces
        /// anywhere. Both summaries are refreshed from the filtered view.
        /// </summary>
        private void AplicarFiltroGrid()
        {
            if (_vistaResultados == null)
            {
                labelResumen.Text = "Sin consulta";
                return;
            }
            string filtro = QuitaAcentos(textBoxBuscar.Text);
            string[] partes = filtro.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (partes.Length == 0)
            {
                _vistaResultados.RowFilter = "";
            }
            else
            {
                List<string> condiciones = new List<string>();
                for (int i = 0; i < partes.Length; i++)
                {
                    // Doubled quotes keep the RowFilter valid; wildcards and brackets go inside
                    // brackets, so LIKE reads them as plain characters.
                    string parte = Regex.Replace(partes[i], @"[\*%\[\]]", "[$0]").Replace("'", "''");
                    condiciones.Add("busqueda_normalizada LIKE '%" + parte + "%'");
                }
                _vistaResultados.RowFilter = string.Join(" AND ", condiciones.ToArray());
            }
            MostrarResumen(_vistaResultados);
            MostrarResumenSeleccion();
        }

        /// <summary>
        /// Suggestion list for at least 3 normalized characters. It scans the filtered rows, adding
        /// one Profesor entry per RPE and one Materia entry per subject key whose own text matches,
        /// up to MAX_BUSQUEDA entries. Matching uses word prefixes, stricter than the grid's
        /// substring filter, so a row can stay in the grid without producing a suggestion.
        /// </summary>
        private void FiltrarBusqueda()
        {
            string filtro = QuitaAcentos(textBoxBuscar.Text);
            if (_vistaResultados == null || filtro.Length < 3)
            {
                listBoxResultados.DataSource = null;
                listBoxResultados.Visible = false;
                return;
            }
            string[] partes = filtro.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            List<BusquedaItem> items = new List<BusquedaItem>();
            Dictionary<string, bool> vistos = new Dictionary<string, bool>();
            for (int i = 0; i < _vistaResultados.Count && items.Count < MAX_BUSQUEDA; i++)
            {
                DataRowView row = _vistaResultados[i];
                string profesor = row["nombre_profesor"].ToString();
                string materia = row["nombre_materia"].ToString();
                string clave = row["clave_habitat"].ToString();
                string rpe = row["rpe_profesor"].ToString();
                string textoBusqueda = QuitaAcentos(profesor + " " + materia + " " + clave + " " + rpe);
                // The row must match on its combined text before either entry is considered.
                if (!CumpleBusqueda(textoBusqueda, partes)) continue;
                string claveProfesor = "P:" + rpe;
                // A professor entry needs the terms to match the name and RPE alone, so a term
                // that only hits the subject yields no professor entry.
                if (!vistos.ContainsKey(claveProfesor) && CumpleBusqueda(QuitaAcentos(profesor + " " + rpe), partes))
                {
                    vistos.Add(claveProfesor, true);
                    items.Add(new BusquedaItem { Tipo = "Profesor", Clave = rpe, Texto = "Profesor: " + profesor });
                }
                string claveMateria = "M:" + row["clave_materia"].ToString();
                // The cap is checked again because the professor entry may have just taken the
                // last slot.
                if (items.Count < MAX_BUSQUEDA && !vistos.ContainsKey(claveMateria) && CumpleBusqueda(QuitaAcentos(materia + " " + clave), partes))
                {
                    vistos.Add(claveMateria, true);
                    items.Add(new BusquedaItem { Tipo = "Materia", Clave = row["clave_materia"].ToString(), Texto = "Materia: " + clave + " - " + materia });
                }
            }
            listBoxResultados.BeginUpdate();
            listBoxResultados.DataSource = null;
            listBoxResultados.DataSource = items;
            listBoxResultados.EndUpdate();
            // An empty result hides the list; a non-empty one is brought above the controls it
            // overlaps.
            listBoxResultados.Visible = items.Count > 0;
            if (listBoxResultados.Visible) listBoxResultados.BringToFront();
        }

        /// <summary>
        /// Every fragment must match: a fragment with a digit may match anywhere in the text, any
        /// other must start some word. For calculo integral 101, int matches as a prefix of
        /// integral and 10 matches inside 101, but gral fails.
        /// </summary>
        private bool CumpleBusqueda(string texto, string[] fragmentos)
        {
            string[] palabras = Palabras(texto);
            for (int j = 0; j < fragmentos.Length; j++)
            {
                string fragmento = fragmentos[j];
                bool cumple = fragmento.Any(char.IsDigit) ? texto.Contains(fragmento) : palabras.Any(p => p.StartsWith(fragmento));
                if (!cumple) return false;
            }
            return true;
        }

        /// <summary>
        /// Escape hides suggestions, Down moves into the list at its first item, Return picks the
        /// first suggestion directly; Handled keeps the key from reaching the text box.
        /// </summary>
        private void textBoxBuscar_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Escape)
            {
                listBoxResultados.Visible = false;
                e.Handled = true;
            }
            else if (e.KeyCode == Keys.Down && listBoxResultados.Items.Count > 0)
            {
                listBoxResultados.Focus();
                listBoxResultados.SelectedIndex = 0;
                e.Handled = true;
            }
            else if (e.KeyCode == Keys.Return && listBoxResultados.Items.Count > 0)
            {
                listBoxResultados.SelectedIndex = 0;
                ConfirmarBusqueda();
                e.Handled = true;
            }
        }

        /// <summary>
        /// Up from the top item returns to the search box, Escape hides the list and returns there,
        /// and Return confirms the highlighted item.
        /// </summary>
        private void listBoxResultados_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Escape)
            {
                listBoxResultados.Visible = false;
                textBoxBuscar.Focus();
                e.Handled = true;
            }
            else if (e.KeyCode == Keys.Return)
            {
                ConfirmarBusqueda();
                e.Handled = true;
            }
            else if (e.KeyCode == Keys.Up && listBoxResultados.SelectedIndex == 0)
            {
                textBoxBuscar.Focus();
                e.Handled = true;
            }
        }

        /// <summary>
        /// Hiding is deferred with BeginInvoke because focus has not yet moved when Leave fires; by
        /// the time the delegate runs, focus shows whether the user only moved between box and
        /// list.
        /// </summary>
        private void busqueda_Leave(object sender, EventArgs e)
        {
            BeginInvoke(new MethodInvoker(delegate
            {
                if (!textBoxBuscar.Focused && !listBoxResultados.Focused) listBoxResultados.Visible = false;
            }));
        }

        /// <summary>
        /// Hooks MouseDown recursively on the form and each child present at the time, so a click
        /// elsewhere hides the suggestions; controls added later are not hooked.
        /// </summary>
        private void RegistrarOcultarBusquedaAlClick(Control control)
        {
            control.MouseDown += control_MouseDownOcultaBusqueda;
            for (int i = 0; i < control.Controls.Count; i++) RegistrarOcultarBusquedaAlClick(control.Controls[i]);
        }

        private void control_MouseDownOcultaBusqueda(object sender, MouseEventArgs e)
        {
            Control control = sender as Control;
            // Clicks in the search box or the list itself keep the suggestions open.
            if (control == textBoxBuscar || control == listBoxResultados) return;
            listBoxResultados.Visible = false;
        }

        /// <summary>
        /// Only a click on an item confirms; a click on empty list space gives -1 and does nothing.
        /// </summary>
        private void listBoxResultados_MouseClick(object sender, MouseEventArgs e)
        {
            int index = listBoxResultados.IndexFromPoint(e.Location);
            if (index >= 0)
            {
                listBoxResultados.SelectedIndex = index;
                ConfirmarBusqueda();
            }
        }

        /// <summary>
        /// Applies the chosen suggestion as an exact filter on the RPE or the subject key, writes
        /// that filter text into the search box without refiltering, then selects and scrolls to
        /// the first remaining row.
        /// </summary>
        private void ConfirmarBusqueda()
        {
            BusquedaItem item = listBoxResultados.SelectedItem as BusquedaItem;
            if (item == null) return;
            if (_vistaResultados != null)
            {
                string filtro = "";
                if (item.Tipo == "Profesor") filtro = "CONVERT(rpe_profesor, 'System.String') = '" + item.Clave.Replace("'", "''") + "'";
                else if (item.Tipo == "Materia") filtro = "CONVERT(clave_materia, 'System.String') = '" + item.Clave.Replace("'", "''") + "'";
                if (filtro != "")
                {
                    _actualizandoTextoBusqueda = true;
                    textBoxBuscar.Text = filtro;
                    textBoxBuscar.SelectionStart = textBoxBuscar.Text.Length;
                    _actualizandoTextoBusqueda = false;
                    // Set after the text, so this exact filter, not the LIKE filter derived from
                    // the text, stays in effect.
                    _vistaResultados.RowFilter = filtro;
                }
                MostrarResumen(_vistaResultados);
                MostrarResumenSeleccion();
                if (dataGridViewResultados.Rows.Count > 0)
                {
                    // Selecting the first row also moves the current cell there, so a preview
                    // right afterwards uses that row.
                    dataGridViewResultados.ClearSelection();
                    dataGridViewResultados.Rows[0].Selected = true;
                    dataGridViewResultados.CurrentCell = dataGridViewResultados.Rows[0].Cells[0];
                    dataGridViewResultados.FirstDisplayedScrollingRowIndex = 0;
                }
            }
            listBoxResultados.Visible = false;
            textBoxBuscar.Focus();
            MostrarResumenSeleccion();
        }

        private void dataGridViewResultados_SelectionChanged(object sender, EventArgs e)
        {
            MostrarResumenSeleccion();
        }

        /// <summary>
        /// Summarizes the selected visible rows: the group count, distinct professors through the
        /// comma set, and the summed numero_de_alumnos, where null and DBNull add nothing. Rows
        /// hidden by the filter are left out, so the counts match what a selected-rows send would
        /// cover.
        /// </summary>
        private void MostrarResumenSeleccion()
        {
            if (labelResumenSeleccion == null || dataGridViewResultados == null || dataGridViewResultados.SelectedRows.Count == 0)
            {
                if (labelResumenSeleccion != null) labelResumenSeleccion.Text = "Selección: sin grupos seleccionados";
                return;
            }
            int alumnos = 0;
            string profesores = ",";
            int grupos = 0;
            int profesoresCuenta = 0;
            foreach (DataGridViewRow row in dataGridViewResultados.SelectedRows)
            {
                if (row == null || row.IsNewRow || !row.Visible) continue;
                grupos++;
                object alumnosValor = row.Cells["numero_de_alumnos"].Value;
                if (alumnosValor != null && alumnosValor != DBNull.Value) alumnos += Convert.ToInt32(alumnosValor);
                object rpeValor = row.Cells["rpe_profesor"].Value;
                string rpe = rpeValor == null ? "" : rpeValor.ToString();
                if (rpe != "" && !profesores.Contains("," + rpe + ","))
                {
                    profesores += rpe + ",";
                    profesoresCuenta++;
                }
            }
            // All selected rows may be hidden or new, in which case the label falls back to the
            // no-selection text.
            if (grupos == 0) labelResumenSeleccion.Text = "Selección: sin grupos seleccionados";
            else labelResumenSeleccion.Text = "Selección: Grupos: " + grupos + "   Profesores: " + profesoresCuenta + (_modalidad == ModalidadEnvio.ListasDeAsistencia ? "   Alumnos: " : "   Pendientes: ") + alumnos;
        }
    }
}
