// Stand-in for the WinForms control of the Microsoft Edge WebView2 runtime, used where the build is
// not on Windows: it paints the shown document's text, scaled by ZoomFactor.
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        private double _zoomFactor = 1.0;
        // Held so the environment, and the debugging port it opened, live as long as the view.
        private CoreWebView2Environment _environment;

        public WebView2()
        {
            BackColor = Color.White;
        }

        public CoreWebView2 CoreWebView2 { get; private set; }

        public double ZoomFactor
        {
            get { return _zoomFactor; }
            set { _zoomFactor = value; Invalidate(); }
        }

        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment)
        {
            _environment = environment;
            if (CoreWebView2 == null) CoreWebView2 = new CoreWebView2(this);
            return Task.FromResult(0);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            using (Font font = new Font(Font.FontFamily, (float)(Font.Size * _zoomFactor)))
            {
                e.Graphics.DrawString(Text, font, Brushes.Black, ClientRectangle);
            }
        }
    }
}
