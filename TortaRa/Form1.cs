/*
 * Dialog that shows an HTML error page, takes its caption from the loaded page's title, and closes
 * through one button that serves as both Accept and Cancel.
 */
using System.Windows.Forms;

namespace TortaRa
{
    public partial class Form1 : Form
    {
        public Form1()
        {
            InitializeComponent();
            lblInfoText.Text = string.Format("Please make note of any error information display on this {0} page and if necessary, pass this to EvviRio.", Http.ServerDetails.VendorName);
        }

        private void OnDocumentComplete(object sender, WebBrowserDocumentCompletedEventArgs e)
        {
            this.Text = wbResponse.DocumentTitle;
        }
    }
}
