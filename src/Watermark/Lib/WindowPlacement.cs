/*
 * Converts a WPF window's position, size and state to a delimited string and back. Save writes the
 * fields, and GeometryFromString splits on '|' and reads them by index, so both must keep the same
 * field order. A screen-layout field lets a saved normal-state placement be skipped when the
 * monitors differ.
 */
using System;
using System.Windows;
using System.Windows.Forms;

internal static class WindowPlacement
{
	public static void GeometryFromString(string windowState, Window control)
	{
		if (string.IsNullOrEmpty(windowState))
		{
			return;
		}
		// A null or empty string returns early; a string with fewer than eight fields throws when
		// indexed.
		string[] parts = windowState.Split('|');
		string state = parts[4];
		if (state == Module1.ar<string>(1738882384u))
		{
			// Any change in the number of screens or their working areas makes the strings differ,
			// and the window keeps its default placement.
			if (GetScreenLayout() != parts[7])
			{
				return;
			}
			control.Left = double.Parse(parts[0]);
			control.Top = double.Parse(parts[1]);
			control.Width = double.Parse(parts[2]);
			control.Height = double.Parse(parts[3]);
			control.WindowStartupLocation = WindowStartupLocation.Manual;
			control.WindowState = WindowState.Normal;
		}
		else if (state == Module1.ar<string>(3252060513u))
		{
			// Fields 5 and 6 hold the saved centre point, so Left and Top are set to that centre;
			// for example, Left 100 and Width 800 stored 500.
			control.Left = double.Parse(parts[5]);
			control.Top = double.Parse(parts[6]);
			control.WindowStartupLocation = WindowStartupLocation.Manual;
			control.WindowState = WindowState.Maximized;
		}
	}

	public static string Save(Window window)
	{
		return string.Concat(window.Left, Module1.ap<string>(769385081u), window.Top, Module1.ar<string>(3679988325u), window.Width, Module1.ap<string>(769385081u), window.Height, Module1.ap<string>(769385081u), window.WindowState, Module1.ap<string>(769385081u), window.Left + window.Width / 2.0, Module1.aq<string>(3364194851u), window.Top + window.Height / 2.0, Module1.ao<string>(3612088424u), GetScreenLayout());
	}

	private static string GetScreenLayout()
	{
		// Appends each screen's working-area rectangle text in order; with no screens the result
		// is an empty string.
		string result = "";
		Screen[] allScreens = Screen.AllScreens;
		for (int i = 0; i < allScreens.Length; i++)
		{
			Screen screen = allScreens[i];
			result = result + screen.WorkingArea;
		}
		return result;
	}
}
