using System.Drawing;
using System.Windows.Forms;

namespace EnvioCorreos_ProfFaltanCalifs
{
    /// <summary>
    /// Shows the HTML of one mail in a browser control, as it will reach the teacher.
    /// </summary>
    public class FormVistaPrevia : Form
    {
        private WebBrowser webBrowserCorreo;

        public FormVistaPrevia(string html)
        {
            Text = "Vista previa del correo";
            StartPosition = FormStartPosition.CenterParent;
            Size = new Size(760, 680);
            BackColor = Color.FromArgb(214, 221, 231);
            Font = new Font("Arial", 9F, FontStyle.Regular, GraphicsUnit.Point, 0);

            webBrowserCorreo = new WebBrowser();
            webBrowserCorreo.Dock = DockStyle.Fill;
            webBrowserCorreo.DocumentText = html;
            Controls.Add(webBrowserCorreo);
        }
    }
}
