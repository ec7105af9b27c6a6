/*
 * Starts the Windows Forms message loop with Form1 as main window.
 */
namespace SQLServer2008R2inCCLI {
	static class Program {
		[System.STAThread]
		static void Main() {
			System.Windows.Forms.Application.Run(new Form1());
		}
	}
}
