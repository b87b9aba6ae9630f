using System.IO;
using System.Windows.Forms;
using Xunit;

public class PlayTests : InstallTest
{
	[Fact]
	public void PlayStartsTheGameInBinWithTheArgumentsThatAreNotLauncherFlags()
	{
		InstallGame();
		// --mw2-no-update and --mw2-quiet are dropped. The other three arguments reach the game
		// unchanged, each as one argument even with a space or embedded quotes, and the game's
		// working folder, its first line, must be Bin.
		Assert.Equal(0, Launcher.Run(Root, new[] { "-window", "--mw2-no-update", "two words", "--mw2-quiet", "say \"hi\"" }));
		Assert.Equal(new[] { Bin, "-window", "two words", "say \"hi\"" }, GameLines());
	}

	[Fact]
	public void FirstRunAsksTheLanguageOnceAndSavesIt()
	{
		InstallGame();
		Answer("es");
		Assert.Equal(0, Launcher.Run(Root, new[] { "--mw2-no-update" }));
		Assert.Equal(1, Boxes);
		Assert.Equal("es", Launcher.SavedLanguage());
		Assert.Equal(0, Launcher.Run(Root, new[] { "--mw2-no-update" }));
		// Boxes is still 1, so the second run took the saved es and showed no box.
		Assert.Equal(1, Boxes);
	}

	/// <summary>
	/// A truncated file and a well-formed one naming an unlisted code both bring the box back, and
	/// Answer's default check that en is ticked shows that neither was taken as the current
	/// language.
	/// </summary>
	[Theory]
	[InlineData("{\"lang\": \"e")]
	[InlineData("{\"lang\": \"xx\"}")]
	public void ADamagedOrUnknownSavedLanguageAsksAgain(string saved)
	{
		InstallGame();
		Directory.CreateDirectory(Path.GetDirectoryName(Launcher.SettingsPath()));
		File.WriteAllText(Launcher.SettingsPath(), saved);
		Answer("zh");
		Assert.Equal(0, Launcher.Run(Root, new[] { "--mw2-no-update" }));
		Assert.Equal(1, Boxes);
		Assert.Equal("zh", Launcher.SavedLanguage());
	}
}

public class LanguageTests : InstallTest
{
	[Fact]
	public void LanguageFlagSavesThePick()
	{
		Answer("zh");
		Assert.Equal(0, Launcher.Run(Root, new[] { "--mw2-language" }));
		Assert.Equal("zh", Launcher.SavedLanguage());
	}

	[Fact]
	public void LanguageChangeReturnsZeroOnlyWhenTheSavedLanguageChanged()
	{
		Launcher.SaveLanguage("es");
		// Ticking the language already saved returns 1. Cancel also returns 1 and leaves es saved,
		// and only a real change to zh returns 0.
		Answer("es", ticked: "es");
		Assert.Equal(1, Launcher.Run(Root, new[] { "--mw2-language-change" }));
		Answer("zh", DialogResult.Cancel, "es");
		Assert.Equal(1, Launcher.Run(Root, new[] { "--mw2-language-change" }));
		Assert.Equal("es", Launcher.SavedLanguage());
		Answer("zh", ticked: "es");
		Assert.Equal(0, Launcher.Run(Root, new[] { "--mw2-language-change" }));
		Assert.Equal("zh", Launcher.SavedLanguage());
	}
}

public class RecoverTests : InstallTest
{
	[Fact]
	public void RecoverFinishesTheJournalAndSweeps()
	{
		File.WriteAllText(Path.Combine(Bin, "a.dat"), "old");
		File.WriteAllText(Path.Combine(Bin, "a.dat.mw2new"), "new");
		File.WriteAllText(Path.Combine(Bin, "b.dat.mw2new"), "added");
		File.WriteAllText(Path.Combine(Bin, "gone.dat"), "retired");
		File.WriteAllText(Path.Combine(Bin, "c.dat.mw2old"), "left over");
		// R puts the .mw2new copy in place of the named file, or creates the file if there is none
		// (b.dat), and D deletes it. Afterwards the journal, its .tmp, the leftover .mw2old and
		// gone.dat must all be gone.
		File.WriteAllText(Path.Combine(Root, "update.journal"), "R\tBin/a.dat\nR\tBin/b.dat\nD\tBin/gone.dat\n");
		File.WriteAllText(Path.Combine(Root, "update.journal.tmp"), "R\tBin/a.dat\n");
		Assert.Equal(0, Launcher.Run(Root, new[] { "--mw2-recover" }));
		Assert.Equal(new[] { Path.Combine(Bin, "a.dat"), Path.Combine(Bin, "b.dat") }, Files(Root));
		Assert.Equal("new", File.ReadAllText(Path.Combine(Bin, "a.dat")));
		Assert.Equal("added", File.ReadAllText(Path.Combine(Bin, "b.dat")));
	}

	[Fact]
	public void RecoverWithoutJournalOnlySweeps()
	{
		File.WriteAllText(Path.Combine(Bin, "a.dat"), "live");
		File.WriteAllText(Path.Combine(Bin, "a.dat.mw2new"), "half staged");
		// With no journal, the staged .mw2new is thrown away rather than applied, and a .mw2old
		// with an extra suffix is swept as well.
		File.WriteAllText(Path.Combine(Bin, "a.dat.mw2old.1234"), "left over");
		Assert.Equal(0, Launcher.Run(Root, new[] { "--mw2-recover" }));
		Assert.Equal(new[] { Path.Combine(Bin, "a.dat") }, Files(Root));
		Assert.Equal("live", File.ReadAllText(Path.Combine(Bin, "a.dat")));
	}
}
