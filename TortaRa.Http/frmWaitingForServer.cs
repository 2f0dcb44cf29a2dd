using System.Windows.Forms;

namespace TortaRa.Http
{
    /// <summary>
    /// Shown while a request to the server runs. The callers block the UI thread and repaint the
    /// window themselves between their waits.
    /// </summary>
    public partial class frmWaitingForServer : Form
    {
        private readonly int maximumRetries;

        public frmWaitingForServer(int maximumRetries, string message)
        {
            InitializeComponent();
            this.maximumRetries = maximumRetries;
            lblMessage.Text = message;
        }

        /// <summary>
        /// Shows which retry of the maximum is running. The pending paints are handled here,
        /// because the callers sleep on the UI thread between retries.
        /// </summary>
        public void SetRetry(int retry)
        {
            lblRetry.Text = string.Format("Retry {0} of {1}", retry, maximumRetries);
            Application.DoEvents();
        }
    }
}
