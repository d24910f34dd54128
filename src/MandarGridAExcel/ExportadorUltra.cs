using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using ClosedXML.Excel;

namespace MandarGridAExcel
{
    /// <summary>
    /// Writes what a DataGridView shows into an .xlsx workbook on the desktop.
    /// </summary>
    public static class ExportadorUltra
    {
        /// <summary>
        /// One sheet: the visible columns in display order with their header texts in the first
        /// row, then one row per visible grid row. Numbers and dates keep their type; the file
        /// name is nombre with the characters a file name cannot hold replaced by "-".
        /// </summary>
        public static void ExportarDatosExcelUltra(DataGridView grid, string nombre)
        {
            List<DataGridViewColumn> columnas = new List<DataGridViewColumn>();
            foreach (DataGridViewColumn columna in grid.Columns)
            {
                if (columna.Visible) columnas.Add(columna);
            }
            columnas.Sort(delegate(DataGridViewColumn a, DataGridViewColumn b) { return a.DisplayIndex.CompareTo(b.DisplayIndex); });
            string archivo = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Desktop), NombreArchivo(nombre) + ".xlsx");
            using (XLWorkbook libro = new XLWorkbook())
            {
                IXLWorksheet hoja = libro.Worksheets.Add("Datos");
                for (int c = 0; c < columnas.Count; c++) hoja.Cell(1, c + 1).SetValue(columnas[c].HeaderText);
                int fila = 2;
                foreach (DataGridViewRow row in grid.Rows)
                {
                    if (row.IsNewRow || !row.Visible) continue;
                    for (int c = 0; c < columnas.Count; c++)
                    {
                        object valor = row.Cells[columnas[c].Index].Value;
                        IXLCell celda = hoja.Cell(fila, c + 1);
                        if (valor == null || valor == DBNull.Value) continue;
                        if (valor is string) celda.SetValue((string)valor);
                        else if (valor is DateTime) celda.SetValue((DateTime)valor);
                        else if (valor is byte[]) continue;
                        else celda.SetValue(Convert.ToDouble(valor));
                    }
                    fila++;
                }
                hoja.Row(1).Style.Font.Bold = true;
                hoja.Columns().AdjustToContents();
                libro.SaveAs(archivo);
            }
            MessageBox.Show("Se exportó el archivo:\r\n" + archivo, "Exportar Excel", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        private static string NombreArchivo(string nombre)
        {
            char[] invalidos = Path.GetInvalidFileNameChars();
            char[] letras = nombre.ToCharArray();
            for (int i = 0; i < letras.Length; i++)
            {
                // ':' and '\' are left out of the list on some platforms, yet Windows refuses them.
                if (Array.IndexOf(invalidos, letras[i]) >= 0 || letras[i] == ':' || letras[i] == '\\') letras[i] = '-';
            }
            return new string(letras);
        }
    }
}
