/*
 * Shows a ReoGrid editor window that loads an XLSX stream into its grid and can save the grid back
 * as XLSX. LoadXlsx clears the current sheet, rewinds the stream and loads it, then records the
 * outcome in Loaded. If loading fails, it resets the grid and clears Loaded. SaveXlsx saves only
 * after a successful load: it first ends any open cell edit, then passes the grid's output through
 * NPOI before writing it to the caller's stream.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using log4net;
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;
using unvell.ReoGrid.IO;


namespace XlReport.Report
{
    public class XlRender : unvell.ReoGrid.Editor.ReoGridEditor
    {
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Set only by LoadXlsx, and true after a successful load; while it is false, SaveXlsx
        /// returns false without writing anything.
        /// </summary>
        private bool Loaded
        {
            get;
            set;
        }

        public XlRender()
        {
            InitializeComponent();
        }

        public ILog Log
        {
            get;
            set;
        }

        public void LoadXlsx(Stream stream)
        {
            try
            {
                if (this.grid.CurrentWorksheet != null)
                {
                    this.grid.CurrentWorksheet.Reset();
                }
                // The stream is rewound first, so a stream that was just written is read from its
                // start; this means the stream must be seekable.
                stream.Position = 0;
                this.grid.Load(stream, FileFormat.Excel2007);
                Loaded = true;
            }
            catch (Exception e)
            {
                if (this.grid.CurrentWorksheet != null)
                {
                    this.grid.CurrentWorksheet.Reset();
                }

                this.grid.Reset();
                Loaded = false;
                Log.Error(e.Message);
            }
 
        }

        public Boolean SaveXlsx(Stream stream)
        {
            try
            {
                if (Loaded)
                {
                    // An unfinished cell edit is ended first, so the value still being typed is
                    // included in the saved workbook.
                    if(this.grid.CurrentWorksheet!=null && this.grid.CurrentWorksheet.IsEditing)
                        this.grid.CurrentWorksheet.EndEdit(unvell.ReoGrid.EndEditReason.NormalFinish);
                    MemoryStream middleStream = new MemoryStream();
                    this.grid.Save(middleStream, FileFormat.Excel2007);
                    middleStream.Position = 0;
                    IWorkbook workbook = new XSSFWorkbook(middleStream);
                    workbook.Write(stream, true);

                    return true;
                }
                else
                {
                    return false;
                }
            }
            catch (Exception e)
            {
                // Failures are logged by message only and reported to the caller as false.
                Log.Error(e.Message);
            }
            return false;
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
            // XlRender
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(800, 450);
            this.Name = "XlRender";
            this.Text = "XlRender";
            this.ResumeLayout(false);
        }

        #endregion
    }
}
