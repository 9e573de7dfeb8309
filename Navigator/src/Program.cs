/*
 * Allows one instance per session through a named mutex, then runs a WPF application that only
 * ends on explicit shutdown, disposing the Controller afterwards.
 */
using System;
using System.Threading;
using System.Windows;

namespace Navigator;

static class Program {
	[STAThread]
	static void Main() {
		using var guard = new Mutex(true, @"Local\PermafrostNavigator1", out bool first);
		if (!first) {
			MessageBox.Show("Navigator läuft bereits. Öffne das Symbol im Infobereich.\nNavigator is running in the system tray.");
			return;
		}
		var app = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
		using var controller = new Controller();
		app.Run();
	}
}
