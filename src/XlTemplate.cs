using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace XlReport.Report
{
    /// <summary>
    /// Blank form with only the designer defaults, an 800 by 450 client area scaled by font. It
    /// holds no fields or logic of its own.
    /// </summary>
    public class XlTemplate : System.Windows.Forms.Form
    {
        private System.ComponentModel.IContainer components = null;

        public XlTemplate()
        {
            InitializeComponent();
        }
        
        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.SuspendLayout();
            // 
            // XlTemplate
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(800, 450);
            this.Name = "XlTemplate";
            this.Text = "XlTemplate";
            this.ResumeLayout(false);
        }

        #endregion
    }
}
