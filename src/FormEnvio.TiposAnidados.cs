/*
 * Nested helper types for the email form: combo items whose ToString returns their display text,
 * bundles that carry data into and out of background workers, a tally of sent and failed mails, a
 * small progress dialog, and the enum that picks between the two sending modes. The outer form
 * creates, fills and reads all of them; none of them queries data on its own.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Windows.Forms;

namespace EnvioCorreos_ProfFaltanCalifs
{
    public partial class FormEnvio
    {
        /// <summary>
        /// Ciclo and Periodo are the keys sent as query parameters, and Texto is the readable label
        /// built from them, which the combo box shows through ToString.
        /// </summary>
        private class CicloItem
        {
            public string Texto;
            public string Ciclo;
            public string Periodo;

            public override string ToString()
            {
                return Texto;
            }
        }

        /// <summary>
        /// TipoExamen alone does not identify an entry, because Parcial 1 and Ordinario both carry
        /// 1. EsParcial, the two solicited flags and Mes together tell entries apart when the outer
        /// form restores a selection after a rebuild.
        /// </summary>
        private class TipoExamenItem
        {
            public string Texto;
            public int TipoExamen;
            public bool EsParcial;
            public bool EsTituloSolicitado;
            public bool EsRegularizacionSolicitada;
            public string Mes;

            public override string ToString()
            {
                return Texto;
            }
        }

        private class BusquedaItem
        {
            public string Tipo;
            public string Clave;
            public string Texto;

            public override string ToString()
            {
                return Texto;
            }
        }

        /// <summary>
        /// Carries the result of the startup worker from its pool thread to the completion handler
        /// on the UI thread.
        /// </summary>
        private class DatosIniciales
        {
            public DataTable Facultad;
            public DataTable Ciclos;
        }

        /// <summary>
        /// Snapshot of the filter controls, taken on the UI thread, so the worker reads plain
        /// values instead of controls.
        /// </summary>
        private class ConsultaArgs
        {
            public CicloItem Ciclo;
            public TipoExamenItem Tipo;
            public bool MostrarIngles;
            public bool MostrarListaSolicitados;
            public DateTime FechaHoraInscripcion;
        }

        /// <summary>
        /// Fallidos starts as an empty list, so callers can add to it and count it without a null
        /// check.
        /// </summary>
        private class ResultadoEnvioCorreos
        {
            public int Enviados;
            public List<string> Fallidos = new List<string>();
        }

        /// <summary>
        /// Modeless window without a control box, so the user cannot close it while the sending
        /// loop runs on the UI thread.
        /// </summary>
        private class FormProgresoCorreos : Form
        {
            private Label labelEstado;
            private ProgressBar progressBar;

            public FormProgresoCorreos(int total)
            {
                Text = "Enviando correos";
                StartPosition = FormStartPosition.CenterScreen;
                FormBorderStyle = FormBorderStyle.FixedDialog;
                MaximizeBox = false;
                MinimizeBox = false;
                ControlBox = false;
                TopMost = true;
                Size = new Size(380, 140);
                BackColor = Color.FromArgb(214, 221, 231);
                Font = new Font("Arial", 9F, FontStyle.Regular, GraphicsUnit.Point, 0);

                labelEstado = new Label();
                labelEstado.Location = new Point(18, 18);
                labelEstado.Size = new Size(340, 32);
                labelEstado.TextAlign = ContentAlignment.MiddleCenter;
                labelEstado.Text = "Preparando envío...";

                progressBar = new ProgressBar();
                progressBar.Location = new Point(18, 62);
                progressBar.Size = new Size(340, 22);
                progressBar.Minimum = 0;
                // A ProgressBar needs Maximum above Minimum, so a zero or negative total becomes
                // 1.
                progressBar.Maximum = total <= 0 ? 1 : total;
                progressBar.Value = 0;

                Controls.Add(labelEstado);
                Controls.Add(progressBar);
            }

            public void Actualizar(int actual, int total, string profesor)
            {
                // Clamping keeps Value inside 0..Maximum, where ProgressBar would otherwise throw;
                // with Maximum 5, a call with actual 7 shows 5 on both the bar and the label.
                if (actual < 0) actual = 0;
                if (actual > progressBar.Maximum) actual = progressBar.Maximum;
                progressBar.Value = actual;
                labelEstado.Text = "Enviando " + actual + " de " + total + "\r\n" + profesor;
                // The sending loop blocks the UI thread, so DoEvents lets this window repaint
                // between mails.
                Application.DoEvents();
            }
        }

        /// <summary>
        /// Chosen once in the form constructor; from then on it steers layout, queries, grid
        /// headers and mail wording.
        /// </summary>
        private enum ModalidadEnvio
        {
            FaltanCalificaciones = 0,
            ListasDeAsistencia = 1
        }
    }
}
