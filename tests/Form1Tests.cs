/*
 * Shows Form1 so its Load handler fills a private list box, then checks the eight labelled lines
 * it wrote, and compares the static GetCPUArchitecture result with the runtime's reported process
 * architecture.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using kfuncs;
using Xunit;

public class Form1Tests
{
	[Fact]
	public void LoadListsTheCurrentProcessAndThread()
	{
		var form = new Form1();
		form.Show(); // fires Load, as Application.Run does
		// The list box is private, so reflection reads it by name; renaming the field makes the
		// lookup fail.
		var list = (ListBox)typeof(Form1).GetField("listBox1", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
		var lines = list.Items.Cast<string>().ToArray();
		// Single makes a missing or repeated label fail the test; "Curr. ProcID: 1A2C" yields
		// "1A2C".
		Func<string, string> value = name => lines.Single(l => l.StartsWith(name + ": ")).Substring(name.Length + 2);

		Assert.Equal(8, lines.Length);
		Assert.Equal("42", value("Curr. Proc"));
		Assert.Equal("41", value("Curr. Thread"));
		Assert.Equal(Process.GetCurrentProcess().Id.ToString("X"), value("Curr. ProcID"));
		Assert.NotEqual(0, Convert.ToInt32(value("Curr. ThreadID"), 16));
		var created = DateTime.Parse(value("Created"));
		Assert.InRange(created, DateTime.Now.AddDays(-1), DateTime.Now);
		Assert.True(double.Parse(value("User time (sec)")) >= 0);
		Assert.True(double.Parse(value("Kernel time (sec)")) >= 0);
		form.Close();
	}

	/// <summary>
	/// The array index follows Architecture's order X86, X64, Arm, Arm64 (0–3); any other
	/// architecture throws IndexOutOfRangeException.
	/// </summary>
	[Fact]
	public void GetCPUArchitectureIsThisMachines()
	{
		// Windows' codes for Architecture.X86, X64, Arm and Arm64
		int expected = new[] { 0, 9, 5, 12 }[(int)RuntimeInformation.ProcessArchitecture];
		Assert.Equal(expected, (int)Form1.GetCPUArchitecture());
	}
}
