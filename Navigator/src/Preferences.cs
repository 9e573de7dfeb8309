/*
 * Builds a settings dialog entirely in code as a scrolling stack of headings, captioned rows and
 * checkboxes, seeded from the Settings passed in and labelled in German or English according to
 * that old setting. Clicking Save copies every control into the fresh Settings held in Result,
 * refuses narration without a voice key, saves, and closes with a true dialog result. Escape or
 * Ctrl+F8 closes without saving. Provider keys are gathered per Vendor value and team names per
 * compass color other than quest.
 */
using Navigator.Core;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace Navigator;

sealed class Preferences : Window {
	public Settings Result { get; } = new();

	public Preferences(Settings old) {
		// Chooses labels by the previous language, so changing the language combo only relabels
		// the dialog the next time it opens.
		string L(string de, string en) => old.English ? en : de;
		// Activating and focusing on load brings the window forward so the key handler below gets
		// keystrokes at once.
		Loaded += (_, _) => { Activate(); Focus(); };
		// Because && binds tighter than ||, Escape closes with any modifiers held, while F8 needs
		// Ctrl alone; closing this way leaves DialogResult unset and nothing saved.
		PreviewKeyDown += (_, e) => { if (e.Key == Key.Escape || e.Key == Key.F8 && Keyboard.Modifiers == ModifierKeys.Control) { e.Handled = true; Close(); } };
		Title = "Permafrost Navigator   /   " + L("Einstellungen", "Settings");
		Background = new SolidColorBrush(Color.FromRgb(10, 33, 43));
		Foreground = Brushes.White;
		Width = 530;
		// Height is capped at 940 but shrinks to the work area minus 30 pixels; the ScrollViewer
		// below takes any overflow.
		Height = Math.Min(940, SystemParameters.WorkArea.Height - 30);
		WindowStartupLocation = WindowStartupLocation.CenterScreen;
		FontSize = 14;
		FontFamily = new FontFamily("Segoe UI");
		var stack = new StackPanel { Margin = new(25, 16, 25, 22) };
		Content = new ScrollViewer { Content = stack, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
		// Appends a wrapping text block; accent gives a larger aquamarine heading with extra space
		// above.
		void Text(string t, bool accent = false) => stack.Children.Add(new TextBlock {
			Text = t, TextWrapping = TextWrapping.Wrap, FontSize = accent ? 16 : 13,
			FontWeight = accent ? FontWeights.SemiBold : FontWeights.Normal,
			Foreground = accent ? Brushes.Aquamarine : Brushes.LightGray,
			Margin = new(0, accent ? 15 : 6, 0, 5)
		});
		// Adds a grid row with a fixed 140-pixel caption column and the input filling the rest.
		void Row(string caption, Control input) {
			var row = new Grid { Margin = new(0, 3, 0, 3) };
			row.ColumnDefinitions.Add(new ColumnDefinition { Width = new(140) });
			row.ColumnDefinitions.Add(new ColumnDefinition());
			row.Children.Add(new TextBlock { Text = caption, VerticalAlignment = VerticalAlignment.Center });
			input.MinHeight = 27;
			input.Padding = new(6, 3, 6, 3);
			Grid.SetColumn(input, 1);
			row.Children.Add(input);
			stack.Children.Add(row);
		}
		Text("❄   PERMAFROST   /   NAVIGATOR", true);
		Text(L("F7  Lagerfeuer   ·   Strg+F7  Teamspuren löschen\nF8  Ein-/ausblenden   ·   Strg+F8 oder Strg+Alt+O  Optionen\nF9  Spielbild analysieren   ·   Strg+F9  Automatik ein/aus\nF10  Journalbild anheften   ·   Strg+F10  Ansicht wechseln\nUmschalt+F10  Karte vergrößern oder verkleinern",
			"F7  Campfire   ·   Ctrl+F7  Clear tracks\nF8  Hide/show   ·   Ctrl+F8 or Ctrl+Alt+O  Settings\nF9  Analyze game   ·   Ctrl+F9  Toggle auto mode\nF10  Pin journal image   ·   Ctrl+F10  Switch views\nShift+F10  Resize pinned map"), false);
		var lang = new ComboBox { ItemsSource = new[] { "Deutsch", "English" }, SelectedIndex = old.English ? 1 : 0 };
		Row(L("Sprache", "Language"), lang);
		var right = Check(L("Overlay rechts anzeigen", "Show overlay on the right"), old.Right);
		// Opacity is stored as a fraction but edited as a percentage between 40 and 100, so a
		// stored 0.85 shows as 85 and saving divides back by 100.
		var opacity = new Slider { Minimum = 40, Maximum = 100, Value = old.PanelOpacity * 100, TickFrequency = 2, IsSnapToTickEnabled = true, AutoToolTipPlacement = System.Windows.Controls.Primitives.AutoToolTipPlacement.TopLeft };
		Row(L("Deckkraft (%)", "Opacity (%)"), opacity);
		Text(L("Bildanalyse und Sprachausgabe", "Vision and narration"), true);
		Text(L("F9 sendet das Spielfenster einschließlich sichtbarer Namen und Chats an den gewählten Dienst. Automatik sendet bis zu 10 Bilder im Abstand von 45 Sekunden. Bei Fokusverlust endet sie. API-Kosten können anfallen.",
			"F9 sends the game window including visible names and chats to the chosen provider. Auto sends up to 10 frames, 45 seconds apart. Losing focus stops it. API charges may apply."));
		var provider = new ComboBox { ItemsSource = Enum.GetValues<Vendor>(), SelectedItem = old.Provider };
		Row(L("Dienst", "Provider"), provider);
		var fields = new Dictionary<Vendor, PasswordBox>();
		// One password box per Vendor value, prefilled with the stored key or empty.
		foreach (var vendor in Enum.GetValues<Vendor>()) { fields[vendor] = new PasswordBox { Password = old.Keys.GetValueOrDefault(vendor, "") }; Row(vendor.ToString(), fields[vendor]); }
		var voice = new PasswordBox { Password = old.VoiceKey };
		Row("ElevenLabs", voice);
		var speech = Check(L("Tipps an ElevenLabs senden und vorlesen", "Send tips to ElevenLabs and read aloud"), old.Speech);
		Text(L("Schlüssel sind im Windows-Profil verschlüsselt. Feld leeren und speichern, um einen Schlüssel zu entfernen.",
			"Keys are encrypted in your Windows profile. Clear a field and save to remove a key."));
		Text(L("Teamfarben im Kompass", "Team colors on the compass"), true);
		Text(L("Windows erkennt sichtbare Namen lokal. Manuelle Einträge haben Vorrang. Ein leeres Feld aktiviert die Erkennung für diese Farbe. Gleiche Farben sind mehrdeutig.",
			"Windows reads visible names locally. Manual entries take priority. Leave a field empty for automatic recognition. Identical colors are ambiguous."));
		// Labels pair with the non-quest colors of Hud.Colors by position, so labels[i++] needs
		// those colors in this order and at most six of them.
		string[] labels = old.English ? ["Red", "White", "Blue", "Green", "Violet", "Orange"] : ["Rot", "Weiß", "Blau", "Grün", "Violett", "Orange"];
		var names = new Dictionary<string, TextBox>();
		int i = 0;
		// The quest entry gets no field; names are capped at 32 characters.
		foreach (var color in Hud.Colors.Keys.Where(x => x != "quest")) { names[color] = new TextBox { Text = old.Names.GetValueOrDefault(color, ""), MaxLength = 32 }; Row(labels[i++], names[color]); }
		var save = new Button { Content = L("Speichern", "Save"), FontWeight = FontWeights.Bold, Padding = new(14, 9, 14, 9), Margin = new(0, 20, 0, 0), Background = Brushes.Aquamarine, BorderThickness = new(0), IsDefault = true };
		stack.Children.Add(save);
		save.Click += (_, _) => {
			Result.Provider = (Vendor)provider.SelectedItem;
			Result.English = lang.SelectedIndex == 1;
			// Values are trimmed but empty ones stay in the dictionaries, so a cleared field is
			// stored as an empty key or name.
			Result.Keys = fields.ToDictionary(x => x.Key, x => x.Value.Password.Trim());
			Result.VoiceKey = voice.Password.Trim();
			Result.Speech = speech.IsChecked == true;
			Result.Right = right.IsChecked == true;
			Result.PanelOpacity = opacity.Value / 100;
			Result.Names = names.ToDictionary(x => x.Key, x => x.Value.Text.Trim());
			// Returning here keeps the dialog open with all edits intact.
			if (Result.Speech && Result.VoiceKey.Length == 0) {
				MessageBox.Show(L("ElevenLabs-Schlüssel fehlt.", "Missing ElevenLabs key."));
				return;
			}
			try {
				Result.Save();
				// Setting DialogResult closes the dialog; when saving throws, the dialog stays
				// open for another try.
				DialogResult = true;
			} catch {
				MessageBox.Show(L("Speichern fehlgeschlagen.", "Could not save."));
			}
		};

		// Adds the checkbox straight to the stack, so its position follows the order of the calls
		// above.
		CheckBox Check(string text, bool value) {
			var c = new CheckBox { Content = text, Foreground = Brushes.White, IsChecked = value, Margin = new(0, 8, 0, 0) };
			stack.Children.Add(c);
			return c;
		}
	}
}
