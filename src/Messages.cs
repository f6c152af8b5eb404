/*
 * Routes driver messages to the user: errors and debug notes appear in modal message boxes,
 * progress lines go to standard output, and warnings appear in a plain box.
 */
using System;
using System.Windows.Forms;
using System.Diagnostics;

internal class Messages
{
	private Messages() { }

	/// <summary>
	/// Calls to this overload, arguments included, are removed unless DEBUG is defined; it shows
	/// the full exception text with stack trace.
	/// </summary>
	[Conditional("DEBUG")]
	public static void Debug(string message, Exception e)
	{
		MessageBox.Show(message + Environment.NewLine + e.ToString(), "Error occurred while accessing target.", MessageBoxButtons.OK, MessageBoxIcon.Stop);
	}
	[Conditional("DEBUG")]
	public static void Debug(string message)
	{
		MessageBox.Show(message, "PMA Starter Kit Driver", MessageBoxButtons.OK, MessageBoxIcon.Information);
	}
	public static void Error(string message, Exception e)
	{
		// Shows only the exception's message, unlike the debug overload.
		MessageBox.Show(message + Environment.NewLine + e.Message, "Error occurred while accessing target.", MessageBoxButtons.OK, MessageBoxIcon.Stop);
	}
	public static void Error(string message)
	{
		MessageBox.Show(message, "PMA Starter Kit Driver", MessageBoxButtons.OK, MessageBoxIcon.Stop);
	}
	/// <summary>
	/// Progress lines for the host's output window; here they go to standard output.
	/// </summary>
	public static void DisplayMessage(string message)
	{
		Console.WriteLine(message);
	}
	public static void DisplayMessage(string format, object[] args)
	{
		Console.WriteLine(format, args);
	}
	public static void DisplayWarning(string message)
	{
		MessageBox.Show(message);
	}
}
