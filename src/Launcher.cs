/*
 * Starts the game, after optionally bringing it up to date. Run removes its own --mw2-* flags from
 * the argument list and uses them to pick a side mode: applying a staged update, elevated recovery
 * or language picking. Without such a mode it runs Updater.Recover and then Updater.Run, and
 * launches Bin\MythwarII.exe with the remaining arguments re-quoted. The language choice is stored
 * as "lang" in a JSON settings file under Updater.UserDir, and each SavedLanguage call reads that
 * file fresh. The language dialogs are built by LanguageBoxFor and shown through the assignable
 * ShowBox, and the checked radio button's index maps back into Languages.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System.Windows.Forms;

// Launcher.exe - keeps the game up to date, then starts it.
public static class Launcher
{
	public const string GameName = "Mythwar II Aphasia";
	public const string GameExe = "MythwarII.exe";

	/// <summary>
	/// Each entry is a code, then a display name; the order sets the radio button order, and entry
	/// 0 is the fallback whenever nothing valid is saved or ticked.
	/// </summary>
	public static readonly string[][] Languages = new[] {
		new[] { "en", "English" },
		new[] { "es", "Español" },
		new[] { "zh", "简体中文" },
	};

	/// <summary>
	/// Assignable, so the way dialogs are shown can be replaced; PickLanguage ignores the result,
	/// while ChangeLanguage needs OK.
	/// </summary>
	public static Func<Form, DialogResult> ShowBox = f => f.ShowDialog();

	public static string SelfPath()
	{
		return Process.GetCurrentProcess().MainModule.FileName;
	}

	[STAThread]
	static int Main(string[] argv)
	{
		return Run(AppDomain.CurrentDomain.BaseDirectory, argv);
	}

	public static int Run(string root, string[] argv)
	{
		var args = new List<string>(argv);
		root = Path.GetFullPath(root).TrimEnd('\\', '/');
		// Each flag is removed from args as it is read, so none of them reach the game's command
		// line.
		Updater.Quiet = Take(args, "--mw2-quiet");
		var logPath = TakeValue(args, "--mw2-log");
		if (logPath != null) Updater.SetLog(logPath);

		// The argument after --mw2-apply is the staging path; if the flag is the last argument,
		// TakeValue returns null and this mode is skipped.
		var staging = TakeValue(args, "--mw2-apply");
		if (staging != null) return (int)Updater.Apply(root, staging, null);

		if (Take(args, "--mw2-recover"))
		{
			// Elevated side: undo whatever the earlier unelevated runs left behind.
			try { Updater.Recover(root); }
			catch (Exception e) { Updater.Log("elevated recover failed: " + e.Message); return 1; }
			return 0;
		}

		if (Take(args, "--mw2-language-change")) return ChangeLanguage();

		if (Take(args, "--mw2-language"))
		{
			SaveLanguage(PickLanguage());
			return 0;
		}

		var reportOnly = Take(args, "--mw2-update-only");
		var noUpdate = Take(args, "--mw2-no-update");
		var result = UpdateResult.UpToDate;
		if (!noUpdate)
		{
			// If recovery is refused for lack of rights, it is retried in an elevated copy of this
			// program; other failures are only logged, and the update still runs.
			try { Updater.Recover(root); }
			catch (UnauthorizedAccessException) { RunElevatedRecover(root); }
			catch (Exception e) { Updater.Log("recover failed: " + e.Message); }
			try { result = Updater.Run(root); }
			catch (Exception e) { Updater.Log("update failed: " + e); result = UpdateResult.ApplyFailed; }
		}

		// The numeric UpdateResult becomes the exit code, and nothing is launched.
		if (reportOnly) return (int)result;

		var bin = Path.Combine(root, "Bin");
		var game = Path.Combine(bin, GameExe);
		if (!File.Exists(game))
		{
			MessageBox.Show("Mythwar II Aphasia's files are missing (Bin\\" + GameExe + ").\n\n" +
			                "Reinstall the game from downloads.example.",
			                GameName, MessageBoxButtons.OK, MessageBoxIcon.Error);
			return 1;
		}

		// First run only: every later launch skips straight to the game.
		if (!Updater.Quiet) EnsureLanguage();

		// For example, a"b is passed as "a\"b", x\"y as "x\\\"y", and c:\dir\ as "c:\dir\\".
		var psi = new ProcessStartInfo(game)
		{
			WorkingDirectory = bin,
			UseShellExecute = false,
			// Backslashes before a quote, or at the end, are doubled so the quote stays a quote.
			Arguments = string.Join(" ", args.Select(a => "\"" +
				Regex.Replace(Regex.Replace(a, @"(\\*)""", "$1$1\\\""), @"(\\+)\z", "$1$1") + "\"")),
		};
		// Returns 0 as soon as the game process starts, without waiting for it.
		Process.Start(psi);
		return 0;
	}

	// Client-side settings live with the other per-user data (see Updater.UserDir).
	public static string SettingsPath()
	{
		return Path.Combine(Updater.UserDir(), "client_settings.json");
	}

	static Dictionary<string, object> LoadSettings()
	{
		try
		{
			// JSON whose top level is not an object fails the cast to null, so an empty dictionary
			// is returned.
			var d = new JavaScriptSerializer().DeserializeObject(File.ReadAllText(SettingsPath())) as Dictionary<string, object>;
			if (d != null) return d;
		}
		catch (Exception) { } // missing or damaged file: start empty, rewrite it as needed
		return new Dictionary<string, object>();
	}

	/// <summary>The saved language if it is still supported, else null.</summary>
	public static string SavedLanguage()
	{
		object v;
		var code = LoadSettings().TryGetValue("lang", out v) ? v as string : null;
		// An unknown or non-string value counts as unsaved, so EnsureLanguage asks again.
		return Languages.Any(l => l[0] == code) ? code : null;
	}

	public static void SaveLanguage(string code)
	{
		try
		{
			var s = LoadSettings();
			// Other keys already in the file are kept; only "lang" is replaced.
			s["lang"] = code;
			var path = SettingsPath();
			Directory.CreateDirectory(Path.GetDirectoryName(path));
			var tmp = path + ".tmp";
			File.WriteAllText(tmp, new JavaScriptSerializer().Serialize(s));
			// File.Move does not overwrite, so the old file is removed first; any failure along
			// the way is only logged.
			if (File.Exists(path)) File.Delete(path);
			File.Move(tmp, path); // a half-written file must never become the user's settings
		}
		catch (Exception e)
		{
			Updater.Log("could not save the language: " + e.Message);
		}
	}

	/// <summary>A first run asks; later runs are silent and keep the saved choice. Returns
	/// true when it asked.</summary>
	public static bool EnsureLanguage()
	{
		if (SavedLanguage() != null) return false;
		SaveLanguage(PickLanguage());
		return true;
	}

	public static string PickLanguage()
	{
		List<RadioButton> picks;
		var box = LanguageBoxFor(SavedLanguage(), false, out picks);
		// The dialog result is ignored, so closing the box still yields whichever language is
		// ticked.
		ShowBox(box);
		return Picked(picks);
	}

	static string Picked(List<RadioButton> picks)
	{
		var i = picks.FindIndex(r => r.Checked);
		// With no button checked, the first language is returned.
		return Languages[i < 0 ? 0 : i][0];
	}

	/// <summary>--mw2-language-change: the box again, with the saved language ticked and
	/// Cancel. Returns 0 only when the saved language changed; a cancel or an unchanged
	/// pick returns 1.</summary>
	public static int ChangeLanguage()
	{
		var saved = SavedLanguage() ?? Languages[0][0];
		List<RadioButton> picks;
		var box = LanguageBoxFor(saved, true, out picks);
		if (ShowBox(box) != DialogResult.OK) return 1;
		var code = Picked(picks);
		if (code == saved) return 1;
		SaveLanguage(code);
		// Rereads the file, so a save that failed, which SaveLanguage only logs, returns 1.
		if (SavedLanguage() != code) return 1;
		return 0;
	}

	public static Form LanguageBox(out List<RadioButton> picks)
	{
		return LanguageBoxFor(null, false, out picks);
	}

	public static Form LanguageBoxFor(string ticked, bool cancel, out List<RadioButton> picks)
	{
		// A null or unknown code gives -1, clamped to 0 so the first button is ticked.
		var at = Math.Max(0, Array.FindIndex(Languages, l => l[0] == ticked));
		var f = new Form
		{
			Text = GameName,
			FormBorderStyle = FormBorderStyle.FixedDialog,
			MaximizeBox = false,
			MinimizeBox = false,
			StartPosition = FormStartPosition.CenterScreen,
			ClientSize = new Size(280, 72 + 28 * Languages.Length),
			Font = new Font("Microsoft YaHei UI", 9f),
		};
		// If the icon cannot be extracted, the form keeps its default icon.
		try { f.Icon = Icon.ExtractAssociatedIcon(SelfPath()); } catch (Exception) { }
		f.Controls.Add(new Label { Left = 16, Top = 12, Width = 248, Height = 20,
			Text = "Language / Idioma / 语言" });
		picks = new List<RadioButton>();
		for (var i = 0; i < Languages.Length; i++)
		{
			var r = new RadioButton { Left = 28, Top = 38 + 28 * i, Width = 220, Height = 24,
				Text = Languages[i][1], Checked = i == at };
			picks.Add(r);
			f.Controls.Add(r);
		}
		// Placed below the last radio button: with three languages, Top is 40 + 84 = 124.
		var ok = new Button { Text = "OK", Left = 184, Top = 40 + 28 * Languages.Length, Width = 80, DialogResult = DialogResult.OK };
		f.Controls.Add(ok);
		f.AcceptButton = ok;
		if (cancel)
		{
			// With Cancel, OK moves left and Cancel takes OK's former slot at 184.
			ok.Left = 96;
			var c = new Button { Text = "Cancel", Left = 184, Top = ok.Top, Width = 80,
				DialogResult = DialogResult.Cancel };
			f.Controls.Add(c);
			f.CancelButton = c;
		}
		return f;
	}

	static void RunElevatedRecover(string root)
	{
		try
		{
			var psi = new ProcessStartInfo(SelfPath())
			{
				UseShellExecute = true,
				Verb = "runas", // UAC consent prompt
				WorkingDirectory = root,
				Arguments = "--mw2-recover",
			};
			// Blocks until the elevated copy exits, so Updater.Run starts only after its recovery;
			// a declined consent prompt throws and is logged below.
			using (var p = Process.Start(psi)) p.WaitForExit();
		}
		catch (Exception e)
		{
			Updater.Log("elevated recover declined: " + e.Message);
		}
	}

	static bool Take(List<string> args, string flag)
	{
		// Removes every copy of the flag and reports whether any was present.
		return args.RemoveAll(a => a == flag) > 0;
	}

	static string TakeValue(List<string> args, string flag)
	{
		var i = args.IndexOf(flag);
		if (i < 0 || i + 1 >= args.Count) return null;
		var v = args[i + 1];
		// Only the first occurrence and its value are removed.
		args.RemoveRange(i, 2);
		return v;
	}
}
