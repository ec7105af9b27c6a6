/*
 * Drives Form1 only through its named controls: each test opens and shows a form, optionally
 * selects "Table 1" and clicks OK so the grid is bound to that table, then types into cells, adds
 * rows to the bound DataTable or deletes rows, and closes. Closing and reopening the form is how
 * the tests check what was stored.
 */
using System.Linq;
using System.Windows.Forms;
using SQLServer2008R2inCCLI;
using Xunit;

public class Form1Tests {
	static Form1 Open(bool showTable) {
		Form1 form = new Form1();
		form.Show();
		if (showTable) {
			((ComboBox) form.Controls["comboBoxTables"]).SelectedItem = "Table 1";
			((Button) form.Controls["buttonOK"]).PerformClick();
		}
		return form;
	}

	static DataGridView Grid(Form form) {
		return (DataGridView) form.Controls["dataGridView1"];
	}

	static DataGridViewRow[] Rows(Form form, int from, int to) {
		// The range is inclusive, and rows whose "int column" value is not an int, such as the
		// new-row placeholder, are skipped.
		return Grid(form).Rows.Cast<DataGridViewRow>().Where(row => row.Cells["int column"].Value is int value && value >= from && value <= to).ToArray();
	}

	/// <summary>
	/// Typing into the cell's editor and calling EndEdit commits the value through the grid, so its
	/// parsing and validation run.
	/// </summary>
	static void Type(DataGridView grid, int row, string column, object text) {
		grid.CurrentCell = grid.Rows[row].Cells[column];
		grid.BeginEdit(true);
		grid.EditingControl.Text = text.ToString();
		grid.EndEdit();
	}

	[Fact]
	public void StartListsTableOneAgainWhenDatabaseAndTableExist() {
		// Opening the form twice checks that "Table 1" is listed on a later start too, not only on
		// the first.
		for (int start = 0; start < 2; start++) {
			Form1 form = Open(false);
			Assert.True(((ComboBox) form.Controls["comboBoxTables"]).Items.Contains("Table 1"));
			form.Close();
		}
	}

	[Fact]
	public void OkShowsChosenTableWithReadOnlyIdAndNothingWhenNoneChosen() {
		Form1 form = Open(false);
		((Button) form.Controls["buttonOK"]).PerformClick();
		Assert.Null(Grid(form).DataSource);
		form.Close();
		form = Open(true);
		Assert.Equal(new[] { "id", "text column", "int column" }, Grid(form).Columns.Cast<DataGridViewColumn>().Select(column => column.Name));
		Assert.True(Grid(form).Columns["id"].ReadOnly);
		form.Close();
	}

	[Fact]
	public void TextInIntColumnShowsBalloonOverGridAndKeepsOldValue() {
		Form1 form = Open(true);
		DataGridView grid = Grid(form);
		// Read before the row is added, NewRowIndex is the index that the added row then takes.
		int row = grid.NewRowIndex;
		((System.Data.DataTable) grid.DataSource).Rows.Add(null, "bad value", 7);
		// The tooltip is a private field, so it is reached by reflection to record which control
		// its balloon pops up over.
		ToolTip toolTip = (ToolTip) typeof(Form1).GetField("toolTip1", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(form);
		Control shownOver = null;
		toolTip.Popup += (sender, e) => shownOver = e.AssociatedControl;
		Type(grid, row, "int column", "abc");
		Assert.Same(grid, shownOver);
		// Cancelling the edit drops the rejected "abc", so the cell shows the stored 7 again.
		grid.CancelEdit();
		Assert.Equal(7, grid.Rows[row].Cells["int column"].Value);
		form.Close();
	}

	[Fact]
	public void ClosingSavesAddedChangedAndDeletedRows() {
		// A random key from 1000 to 999999 keeps this run's rows apart from rows left by earlier
		// runs.
		int key = new System.Random().Next(1000, 1000000);
		Form1 form = Open(true);
		DataGridView grid = Grid(form);
		((System.Data.DataTable) grid.DataSource).Rows.Add(null, "kept", key);
		((System.Data.DataTable) grid.DataSource).Rows.Add(null, "deleted", key + 1);
		((Button) form.Controls["buttonOK"]).PerformClick();
		form.Close();
		form = Open(true);
		grid = Grid(form);
		DataGridViewRow[] rows = Rows(form, key, key + 1);
		Assert.Equal(2, rows.Length);
		Type(grid, rows[0].Index, "text column", "changed");
		Type(grid, rows[0].Index, "int column", key + 2);
		grid.CurrentCell = rows[1].Cells["id"];
		rows[1].Selected = true;
		// ProcessDeleteKey is non-public; invoking it with Keys.Delete removes the selected row as
		// the Delete key would.
		typeof(DataGridView).GetMethod("ProcessDeleteKey", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).Invoke(grid, new object[] { Keys.Delete });
		form.Close();
		// The range key..key+2 also takes in the edited value, so exactly one row, holding
		// "changed" and key+2, should be found.
		rows = Rows(Open(true), key, key + 2);
		Assert.Equal(new object[] { "changed", key + 2 }, rows.Select(saved => saved.Cells["text column"].Value).Concat(rows.Select(saved => saved.Cells["int column"].Value)));
	}
}
