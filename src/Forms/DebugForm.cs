namespace AllaTor.Forms
{
	/// <summary>
	/// The debug window MainForm keeps at hand; nothing in the launcher shows it.
	/// </summary>
	public class DebugForm : System.Windows.Forms.Form
	{
	}
}
