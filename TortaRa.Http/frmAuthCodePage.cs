using System;
using System.Web;
using System.Windows.Forms;

namespace TortaRa.Http
{
    /// <summary>
    /// Shows the authorization page. When the page sends the browser to the redirect URL, the
    /// code in its query is kept and the window closes with OK.
    /// </summary>
    public partial class frmAuthCodePage : Form
    {
        public string AuthorizationCode { get; private set; }

        public frmAuthCodePage(Uri authorizationRequest)
        {
            InitializeComponent();
            wbAuthorization.Navigate(authorizationRequest);
        }

        private void OnNavigating(object sender, WebBrowserNavigatingEventArgs e)
        {
            if (string.Compare(e.Url.GetLeftPart(UriPartial.Path), ServerDetails.AuthorizationCodeRedirectURL.GetLeftPart(UriPartial.Path), true) != 0)
                return;

            e.Cancel = true;
            AuthorizationCode = HttpUtility.ParseQueryString(e.Url.Query)["code"];
            DialogResult = DialogResult.OK;
        }
    }
}
