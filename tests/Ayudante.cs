using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using EnvioCorreos_ProfFaltanCalifs;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace EnvioCorreos_ProfFaltanCalifs.Tests
{
    /// <summary>
    /// Drives the form as a user would, on a thread of its own with a WinForms message loop, against
    /// the stand-ins that stubs/servicios.sh starts.
    /// </summary>
    internal static class Ayudante
    {
        public const string CADENA_CONEXION = "Data Source=127.0.0.1,1433;Initial Catalog=SIAE;User ID=siae;Password=siae;Encrypt=false";

        private static readonly BlockingCollection<Action> _pendientes = new BlockingCollection<Action>();
        private static Thread _hiloUI;

        /// <summary>
        /// Runs the test body on the one STA thread that every test shares (Mono's WinForms works
        /// on the first thread that used it), where the form installs its synchronization context
        /// and the background queries come back to it. The forms left open are closed afterwards.
        /// </summary>
        public static void EnHiloUI(Action prueba)
        {
            lock (_pendientes)
            {
                if (_hiloUI == null)
                {
                    _hiloUI = new Thread(delegate() { foreach (Action accion in _pendientes.GetConsumingEnumerable()) accion(); });
                    _hiloUI.IsBackground = true;
                    _hiloUI.SetApartmentState(ApartmentState.STA);
                    _hiloUI.Start();
                }
            }
            Exception error = null;
            ManualResetEvent terminado = new ManualResetEvent(false);
            _pendientes.Add(delegate
            {
                try
                {
                    prueba();
                }
                catch (Exception ex)
                {
                    error = ex;
                }
                finally
                {
                    List<Form> abiertas = new List<Form>();
                    foreach (Form abierta in Application.OpenForms) abiertas.Add(abierta);
                    foreach (Form abierta in abiertas) abierta.Dispose();
                    terminado.Set();
                }
            });
            terminado.WaitOne();
            if (error != null) throw new Exception(error.Message, error);
        }

        /// <summary>
        /// Opens the form as Program does and waits for the initial load to end.
        /// </summary>
        public static FormEnvio Abrir(string modalidad)
        {
            FormEnvio forma = new FormEnvio(CADENA_CONEXION, modalidad);
            forma.Show();
            Esperar(delegate { return Campo<ComboBox>(forma, "comboBoxCiclo").Items.Count > 0 && !Campo<Panel>(forma, "panelCarga").Visible; });
            return forma;
        }

        public static void Esperar(Func<bool> condicion)
        {
            DateTime limite = DateTime.Now.AddSeconds(20);
            while (!condicion())
            {
                if (DateTime.Now > limite) throw new TimeoutException("The form did not reach the expected state.");
                Application.DoEvents();
                Thread.Sleep(10);
            }
        }

        /// <summary>
        /// Clicks Consultar (or Generar listado) and waits until the grid is bound.
        /// </summary>
        public static DataGridView Consultar(FormEnvio forma)
        {
            Campo<Button>(forma, "buttonConsultar").PerformClick();
            Esperar(delegate { return !Campo<Panel>(forma, "panelCarga").Visible; });
            return Campo<DataGridView>(forma, "dataGridViewResultados");
        }

        public static void Seleccionar(ComboBox combo, string texto)
        {
            for (int i = 0; i < combo.Items.Count; i++)
            {
                if (combo.Items[i].ToString() != texto) continue;
                combo.SelectedIndex = i;
                return;
            }
            throw new ArgumentException("No item " + texto);
        }

        public static List<string> Columna(DataGridView grid, string columna)
        {
            List<string> valores = new List<string>();
            foreach (DataGridViewRow row in grid.Rows) valores.Add(Convert.ToString(row.Cells[columna].Value));
            return valores;
        }

        public static List<string> Textos(ComboBox combo)
        {
            List<string> textos = new List<string>();
            foreach (object item in combo.Items) textos.Add(item.ToString());
            return textos;
        }

        public static T Campo<T>(object objeto, string nombre)
        {
            return (T)objeto.GetType().GetField(nombre, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(objeto);
        }

        public static object Llamar(object objeto, string metodo, params object[] argumentos)
        {
            MethodInfo info = typeof(FormEnvio).GetMethod(metodo, BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static);
            try
            {
                return info.Invoke(objeto, argumentos);
            }
            catch (TargetInvocationException ex)
            {
                throw ex.InnerException;
            }
        }
    }

    /// <summary>
    /// Answers every message box that the form shows while it lives, and keeps their texts.
    /// </summary>
    internal sealed class Mensajes : IDisposable
    {
        public readonly List<string> Textos = new List<string>();
        private readonly System.Windows.Forms.Timer _reloj = new System.Windows.Forms.Timer();

        public Mensajes(DialogResult respuesta)
        {
            _reloj.Interval = 50;
            _reloj.Tick += delegate
            {
                foreach (Form forma in Application.OpenForms)
                {
                    FieldInfo texto = forma.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
                    if (texto == null || !forma.Visible || forma.DialogResult != DialogResult.None) continue;
                    Textos.Add((string)texto.GetValue(forma));
                    forma.DialogResult = respuesta;
                    return;
                }
            };
            _reloj.Start();
        }

        public void Dispose()
        {
            _reloj.Stop();
            _reloj.Dispose();
        }
    }
}
