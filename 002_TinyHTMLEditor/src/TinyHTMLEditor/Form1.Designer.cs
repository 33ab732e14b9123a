namespace TinyHTMLEditor
{
    partial class Form1
    {
        private System.ComponentModel.IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(Form1));
            webView21 = new Microsoft.Web.WebView2.WinForms.WebView2();
            labelError = new Label();
            ((System.ComponentModel.ISupportInitialize)webView21).BeginInit();
            SuspendLayout();
            // 
            // webView21
            // 
            webView21.AllowExternalDrop = true;
            webView21.CreationProperties = null;
            webView21.DefaultBackgroundColor = Color.White;
            webView21.Dock = DockStyle.Fill;
            webView21.Location = new Point(0, 0);
            webView21.Name = "webView21";
            webView21.Size = new Size(832, 453);
            webView21.TabIndex = 0;
            webView21.ZoomFactor = 1D;
            // 
            // labelError
            // 
            labelError.BackColor = Color.FromArgb(255, 192, 192);
            labelError.BorderStyle = BorderStyle.FixedSingle;
            labelError.Font = new Font("Segoe UI", 12F, FontStyle.Bold);
            labelError.ForeColor = Color.FromArgb(64, 64, 64);
            labelError.Location = new Point(31, 48);
            labelError.Name = "labelError";
            labelError.Size = new Size(457, 132);
            labelError.TabIndex = 3;
            labelError.Text = "Inicjalizacja ...";
            labelError.TextAlign = ContentAlignment.MiddleCenter;
            labelError.Visible = false;
            // 
            // Form1
            // 
            AutoScaleMode = AutoScaleMode.None;
            BackColor = Color.FromArgb(238, 238, 238);
            ClientSize = new Size(832, 453);
            Controls.Add(labelError);
            Controls.Add(webView21);
            ForeColor = Color.Black;
            Icon = (Icon)resources.GetObject("$this.Icon");
            MinimumSize = new Size(850, 350);
            Name = "Form1";
            Text = "Tiny Html Editor";
            FormClosing += Form1_FormClosing;
            Load += Form1_Load;
            ((System.ComponentModel.ISupportInitialize)webView21).EndInit();
            ResumeLayout(false);
        }

        private Microsoft.Web.WebView2.WinForms.WebView2 webView21;
        private Label labelError;
    }
}
