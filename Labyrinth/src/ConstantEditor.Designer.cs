namespace Labyrinth
{
    partial class ConstantEditor
    {
        private System.ComponentModel.IContainer components = null;

        protected override void Dispose (bool disposing) {
            if (disposing && (components != null)) {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent () {
            this.dgConstants = new System.Windows.Forms.DataGridView();
            this.Value = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.tsOptions = new System.Windows.Forms.ToolStrip();
            this.tbSave = new System.Windows.Forms.ToolStripButton();
            this.tbRevert = new System.Windows.Forms.ToolStripButton();
            ((System.ComponentModel.ISupportInitialize)(this.dgConstants)).BeginInit();
            this.tsOptions.SuspendLayout();
            this.SuspendLayout();
            // 
            // dgConstants
            // 
            this.dgConstants.AllowUserToAddRows = false;
            this.dgConstants.AllowUserToDeleteRows = false;
            this.dgConstants.AllowUserToResizeColumns = false;
            this.dgConstants.AllowUserToResizeRows = false;
            this.dgConstants.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
                | System.Windows.Forms.AnchorStyles.Left)
                | System.Windows.Forms.AnchorStyles.Right)));
            this.dgConstants.AutoSizeColumnsMode = System.Windows.Forms.DataGridViewAutoSizeColumnsMode.Fill;
            this.dgConstants.BorderStyle = System.Windows.Forms.BorderStyle.None;
            this.dgConstants.ColumnHeadersBorderStyle = System.Windows.Forms.DataGridViewHeaderBorderStyle.None;
            this.dgConstants.ColumnHeadersHeightSizeMode = System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            this.dgConstants.ColumnHeadersVisible = false;
            this.dgConstants.Columns.AddRange(new System.Windows.Forms.DataGridViewColumn[] {
            this.Value});
            this.dgConstants.EnableHeadersVisualStyles = false;
            this.dgConstants.Location = new System.Drawing.Point(0, 21);
            this.dgConstants.MultiSelect = false;
            this.dgConstants.Name = "dgConstants";
            this.dgConstants.RowHeadersWidthSizeMode = System.Windows.Forms.DataGridViewRowHeadersWidthSizeMode.AutoSizeToAllHeaders;
            this.dgConstants.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
            this.dgConstants.SelectionMode = System.Windows.Forms.DataGridViewSelectionMode.FullRowSelect;
            this.dgConstants.ShowCellErrors = false;
            this.dgConstants.ShowEditingIcon = false;
            this.dgConstants.ShowRowErrors = false;
            this.dgConstants.Size = new System.Drawing.Size(442, 201);
            this.dgConstants.TabIndex = 0;
            this.dgConstants.CellValueChanged += new System.Windows.Forms.DataGridViewCellEventHandler(this.dgConstants_CellValueChanged);
            this.dgConstants.DataError += new System.Windows.Forms.DataGridViewDataErrorEventHandler(this.dgConstants_DataError);
            this.dgConstants.CellEnter += new System.Windows.Forms.DataGridViewCellEventHandler(this.dgConstants_CellEnter);
            // 
            // Value
            // 
            this.Value.AutoSizeMode = System.Windows.Forms.DataGridViewAutoSizeColumnMode.Fill;
            this.Value.HeaderText = "Value";
            this.Value.Name = "Value";
            // 
            // tsOptions
            // 
            this.tsOptions.AutoSize = false;
            this.tsOptions.GripStyle = System.Windows.Forms.ToolStripGripStyle.Hidden;
            this.tsOptions.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.tbSave,
            this.tbRevert});
            this.tsOptions.Location = new System.Drawing.Point(0, 0);
            this.tsOptions.Name = "tsOptions";
            this.tsOptions.Size = new System.Drawing.Size(442, 21);
            this.tsOptions.TabIndex = 1;
            this.tsOptions.Text = "toolStrip1";
            // 
            // tbSave
            // 
            this.tbSave.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Text;
            this.tbSave.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.tbSave.Name = "tbSave";
            this.tbSave.Size = new System.Drawing.Size(35, 18);
            this.tbSave.Text = "&Save";
            this.tbSave.Click += new System.EventHandler(this.tbSave_Click);
            // 
            // tbRevert
            // 
            this.tbRevert.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Text;
            this.tbRevert.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.tbRevert.Name = "tbRevert";
            this.tbRevert.Size = new System.Drawing.Size(44, 18);
            this.tbRevert.Text = "Re&vert";
            this.tbRevert.Click += new System.EventHandler(this.tbRevert_Click);
            // 
            // ConstantEditor
            // 
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.None;
            this.ClientSize = new System.Drawing.Size(442, 222);
            this.Controls.Add(this.tsOptions);
            this.Controls.Add(this.dgConstants);
            this.Font = new System.Drawing.Font("Calibri", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.SizableToolWindow;
            this.MaximizeBox = false;
            this.Name = "ConstantEditor";
            this.Opacity = 0.9;
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.Manual;
            this.Text = "Constants";
            this.Load += new System.EventHandler(this.ConstantEditor_Load);
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.ConstantEditor_FormClosing);
            ((System.ComponentModel.ISupportInitialize)(this.dgConstants)).EndInit();
            this.tsOptions.ResumeLayout(false);
            this.tsOptions.PerformLayout();
            this.ResumeLayout(false);
        }

        private System.Windows.Forms.DataGridView dgConstants;
        private System.Windows.Forms.DataGridViewTextBoxColumn Value;
        private System.Windows.Forms.ToolStrip tsOptions;
        private System.Windows.Forms.ToolStripButton tbSave;
        private System.Windows.Forms.ToolStripButton tbRevert;
    }
}
