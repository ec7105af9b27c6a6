/*
 * Shows the tables of a local SQL Server database in an editable grid and writes edits back to the
 * database. On load it connects to master, tries to create the database file beside the
 * executable, then reconnects to that database, makes sure a sample table exists and lists the
 * base tables in the combo box. OK saves the shown table's edits, then loads the chosen table into
 * the grid. The conn, adapter and dtMain fields carry this state between handlers, and closing the
 * form saves once more.
 */
using System;
using System.Windows.Forms;
using System.Data.SqlClient;
using System.Data;

namespace SQLServer2008R2inCCLI {
	public partial class Form1 : System.Windows.Forms.Form {
		private System.Windows.Forms.DataGridView dataGridView1;

		private System.Windows.Forms.Label label1;

		private System.Windows.Forms.ComboBox comboBoxTables;

		private System.Windows.Forms.Button buttonOK;

		private System.Windows.Forms.ToolTip toolTip1;

		private System.ComponentModel.IContainer components;

		private System.String ServerName;

		private System.String DBName;

		private System.Data.SqlClient.SqlConnection conn;

		private System.Data.SqlClient.SqlDataAdapter adapter;

		private System.Data.DataTable dtMain;

		public Form1() {
			// If InitializeComponent throws, the flag stays false and the finally block disposes
			// the half-built form before the exception continues.
			bool initialized = false;
			try {
				this.InitializeComponent();
				initialized = true;
			}
			finally {
				if (!initialized) {
					base.Dispose(true);
				}
			}
		}

		private void DisposeComponents() {
			if (this.components != null) {
				this.components.Dispose();
			}
		}

		private void InitializeComponent() {
			this.components = new System.ComponentModel.Container();
			this.dataGridView1 = new System.Windows.Forms.DataGridView();
			this.label1 = new System.Windows.Forms.Label();
			this.comboBoxTables = new System.Windows.Forms.ComboBox();
			this.buttonOK = new System.Windows.Forms.Button();
			this.toolTip1 = new System.Windows.Forms.ToolTip(components);
			( (System.ComponentModel.ISupportInitialize) ( this.dataGridView1 ) ).BeginInit();
			this.SuspendLayout();
			this.dataGridView1.Anchor = ( ( ( ( System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom )
							| System.Windows.Forms.AnchorStyles.Left )
							| System.Windows.Forms.AnchorStyles.Right ) );
			this.dataGridView1.ColumnHeadersHeightSizeMode = System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.AutoSize;
			System.Drawing.Point point0 = new System.Drawing.Point(12, 44);
			this.dataGridView1.Location = point0;
			this.dataGridView1.Name = "dataGridView1";
			this.dataGridView1.ShowCellToolTips = false;
			System.Drawing.Size size2 = new System.Drawing.Size(493, 266);
			this.dataGridView1.Size = size2;
			this.dataGridView1.TabIndex = 0;
			this.dataGridView1.MouseDown += new System.Windows.Forms.MouseEventHandler(this.dataGridView1_MouseDown);
			this.dataGridView1.DataError += new System.Windows.Forms.DataGridViewDataErrorEventHandler(this.dataGridView1_DataError);
			System.Drawing.Point point1 = new System.Drawing.Point(12, 9);
			this.label1.Location = point1;
			this.label1.Name = "label1";
			System.Drawing.Size size3 = new System.Drawing.Size(65, 32);
			this.label1.Size = size3;
			this.label1.TabIndex = 1;
			this.label1.Text = "Select table to show:";
			this.comboBoxTables.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.comboBoxTables.FormattingEnabled = true;
			System.Drawing.Point point2 = new System.Drawing.Point(83, 12);
			this.comboBoxTables.Location = point2;
			this.comboBoxTables.Name = "comboBoxTables";
			System.Drawing.Size size4 = new System.Drawing.Size(165, 21);
			this.comboBoxTables.Size = size4;
			this.comboBoxTables.TabIndex = 2;
			System.Drawing.Point point3 = new System.Drawing.Point(254, 12);
			this.buttonOK.Location = point3;
			this.buttonOK.Name = "buttonOK";
			System.Drawing.Size size5 = new System.Drawing.Size(56, 21);
			this.buttonOK.Size = size5;
			this.buttonOK.TabIndex = 3;
			this.buttonOK.Text = "OK";
			this.buttonOK.UseVisualStyleBackColor = true;
			this.buttonOK.Click += new System.EventHandler(this.buttonOK_Click);
			this.toolTip1.AutoPopDelay = 5000;
			this.toolTip1.InitialDelay = 0;
			this.toolTip1.IsBalloon = true;
			this.toolTip1.ReshowDelay = 0;
			this.toolTip1.ToolTipIcon = System.Windows.Forms.ToolTipIcon.Warning;
			this.toolTip1.UseAnimation = false;
			this.toolTip1.UseFading = false;
			System.Drawing.SizeF sizef1 = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleDimensions = sizef1;
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			System.Drawing.Size size6 = new System.Drawing.Size(517, 322);
			this.ClientSize = size6;
			this.Controls.Add(this.buttonOK);
			this.Controls.Add(this.comboBoxTables);
			this.Controls.Add(this.label1);
			this.Controls.Add(this.dataGridView1);
			this.Name = "Form1";
			this.Text = "Form1";
			this.Load += new System.EventHandler(this.Form1_Load);
			this.FormClosed += new System.Windows.Forms.FormClosedEventHandler(this.Form1_FormClosed);
			( (System.ComponentModel.ISupportInitialize) ( this.dataGridView1 ) ).EndInit();
			this.ResumeLayout(false);
		}

		private void Form1_Load(object sender, System.EventArgs e) {
			System.Data.DataTable tables = null;
			System.Data.SqlClient.SqlCommand createTableCommand = null;
			System.Data.SqlClient.SqlCommand createDatabaseCommand = null;
			this.ServerName = "localhost\\sqlexpress";
			this.DBName = "test";
			var connectionBuilder = new SqlConnectionStringBuilder() {
				DataSource = this.ServerName,
				InitialCatalog = "master",
				IntegratedSecurity = true,
			};
			this.conn = new SqlConnection(connectionBuilder.ConnectionString);
			this.conn.Open();
			try {
				// {1} is the startup path with single quotes doubled so it stays inside the SQL
				// string literal; a path C:\app gives FILENAME 'C:\app\test.mdf'.
				createDatabaseCommand = new System.Data.SqlClient.SqlCommand(string.Format("CREATE DATABASE [{0}] ON (" +
						"    NAME = {0}, " +
						"    FILENAME = '{1}\\{0}.mdf'" +
						");", this.DBName, System.Windows.Forms.Application.StartupPath.Replace("'", "''")), this.conn);
				createDatabaseCommand.ExecuteNonQuery();
				createDatabaseCommand.Dispose();
			}
			catch (System.Exception) {
			}
			// Any error from CREATE DATABASE is ignored, for example when the database already
			// exists, so loading goes on.
			connectionBuilder.DataSource = this.ServerName;
			connectionBuilder.InitialCatalog = this.DBName;
			this.conn = new SqlConnection(connectionBuilder.ConnectionString);
			this.conn.Open();
			createTableCommand = new System.Data.SqlClient.SqlCommand(string.Format("IF NOT EXISTS (" +
					"    SELECT [name] " +
					"    FROM sys.tables " +
					"    WHERE [name] = '{0}') " +
					"CREATE TABLE [{0}] (" +
					"    id [INT] IDENTITY(1,1) PRIMARY KEY CLUSTERED, " +
					"    [text column] [TEXT] NULL, " +
					"    [int column] [INT] NULL " +
					")", "Table 1"), this.conn);
			createTableCommand.ExecuteNonQuery();
			createTableCommand.Dispose();
			tables = this.conn.GetSchema("Tables");
			int rowIndex = 0;
			while (rowIndex < tables.Rows.Count) {
				// GetSchema("Tables") also returns views, so only rows whose type is BASE TABLE
				// are listed.
				if (tables.Rows[rowIndex]["TABLE_TYPE"].ToString() == "BASE TABLE") {
					this.comboBoxTables.Items.Add(tables.Rows[rowIndex]["TABLE_NAME"].ToString());
				}
				rowIndex = rowIndex + 1;
			}
			tables.Dispose();
		}

		private void buttonOK_Click(object sender, System.EventArgs e) {
			if (comboBoxTables.SelectedItem == null) {
				return;
			}
			// Before the grid switches tables, the old adapter writes the pending edits of the
			// table it filled.
			if (this.adapter != null) {
				this.adapter.Update(this.dtMain);
			}
			// Doubling ] keeps a table name that contains ] inside the bracketed identifier.
			this.adapter = new System.Data.SqlClient.SqlDataAdapter("SELECT * FROM [" + this.comboBoxTables.SelectedItem.ToString().Replace("]", "]]") + "]", this.conn);
			// The builder gives the adapter the insert, update and delete commands that Update
			// relies on.
			System.Data.SqlClient.SqlCommandBuilder commandBuilder = new System.Data.SqlClient.SqlCommandBuilder(this.adapter);
			this.dtMain = new System.Data.DataTable();
			this.adapter.Fill(this.dtMain);
			if (this.dtMain.Columns.Contains("id")) {
				// The id column is an identity column, so the grid must not let users edit it.
				this.dtMain.Columns["id"].ReadOnly = true;
			}
			this.dataGridView1.DataSource = this.dtMain;
		}

		private void Form1_FormClosed(object sender, System.Windows.Forms.FormClosedEventArgs e) {
			if (this.adapter == null) {
				return;
			}
			this.adapter.Update(this.dtMain);
		}

		private void dataGridView1_MouseDown(object sender, System.Windows.Forms.MouseEventArgs e) {
			this.toolTip1.Hide(this.dataGridView1);
		}

		private void dataGridView1_DataError(object sender, System.Windows.Forms.DataGridViewDataErrorEventArgs e) {
			// The error tooltip is placed at the bottom-left corner of the failing cell, and the
			// next mouse press on the grid hides it.
			System.Drawing.Rectangle cellRectangle = this.dataGridView1.GetCellDisplayRectangle(e.ColumnIndex, e.RowIndex, false);
			this.toolTip1.Show(e.Exception.Message, this.dataGridView1, cellRectangle.Left, cellRectangle.Bottom);
		}

		protected override void Dispose(bool disposing) {
			if (disposing) {
				try {
					DisposeComponents();
				}
				finally {
					base.Dispose(true);
				}
			}
			else {
				base.Dispose(false);
			}
		}
	}
}
