using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using Xunit;

// Launcher and Updater keep their state in statics and the environment, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

// An install folder with Bin/, and a user folder of its own through LOCALAPPDATA. The update
// address points at a free port of this machine, where nothing answers unless a test serves it.
public abstract class InstallTest : IDisposable
{
	protected static readonly string Here = AppDomain.CurrentDomain.BaseDirectory;
	protected static readonly string Release = Path.Combine(Here, "release");
	readonly string temp = Path.Combine(Path.GetTempPath(), "launcher-test-" + Guid.NewGuid().ToString("N"));
	protected readonly string Root, Bin, User;
	protected readonly int Port;
	protected int Boxes;

	protected InstallTest()
	{
		Root = Path.Combine(temp, "install");
		Bin = Path.Combine(Root, "Bin");
		User = Path.Combine(temp, "user");
		Directory.CreateDirectory(Bin);
		Directory.CreateDirectory(User);
		Environment.SetEnvironmentVariable("LOCALAPPDATA", User);
		var probe = new TcpListener(IPAddress.Loopback, 0);
		probe.Start();
		Port = ((IPEndPoint)probe.LocalEndpoint).Port;
		probe.Stop();
		Environment.SetEnvironmentVariable("MW2_UPDATE_URL", "http://127.0.0.1:" + Port + "/");
		Launcher.ShowBox = f => { throw new InvalidOperationException("the language box was not expected"); };
	}

	public void Dispose()
	{
		try { Directory.Delete(temp, true); }
		catch (Exception) { }
	}

	protected void InstallGame()
	{
		File.Copy(Path.Combine(Here, Launcher.GameExe), Path.Combine(Bin, Launcher.GameExe));
	}

	// Answers the language box: checks that `ticked` is the language it shows ticked, ticks `pick`,
	// and presses `button`.
	protected void Answer(string pick, DialogResult button = DialogResult.OK, string ticked = "en")
	{
		Launcher.ShowBox = f =>
		{
			Boxes++;
			var radios = f.Controls.OfType<RadioButton>().ToList();
			Assert.Equal(Index(ticked), radios.FindIndex(r => r.Checked));
			radios[Index(pick)].Checked = true;
			return button;
		};
	}

	static int Index(string code)
	{
		return Array.FindIndex(Launcher.Languages, l => l[0] == code);
	}

	// The stand-in game writes its working folder and arguments to game_started.txt.
	protected string[] GameLines()
	{
		var file = Path.Combine(Bin, "game_started.txt");
		for (var i = 0; i < 300 && !File.Exists(file); i++)
			Thread.Sleep(100);
		Thread.Sleep(200);
		return File.ReadAllLines(file);
	}

	protected string[] Files(string dir)
	{
		return Directory.GetFiles(dir, "*", SearchOption.AllDirectories).OrderBy(f => f).ToArray();
	}
}
