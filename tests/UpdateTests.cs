/*
 * Checks the update path of Launcher.Run by its exit code. The release is served only inside
 * Serve, so tests that call Run directly find nothing at the update address.
 */
using System.IO;
using Xunit;

// The release in stubs/UpdateServer/release is not signed with the owner's key, so every run that
// reaches its signature stops there.
public class UpdateTests : InstallTest
{
	static readonly string[] UpdateOnly = { "--mw2-update-only", "--mw2-quiet" };

	int Serve(string[] args)
	{
		// Disposing the listener after Run stops it, which ends the server thread's loop.
		using (var server = UpdateServer.Start(Port, Release))
			return Launcher.Run(Root, args);
	}

	[Fact]
	public void NothingAnsweringIsOffline()
	{
		Assert.Equal(2, Launcher.Run(Root, UpdateOnly));
	}

	[Fact]
	public void InstalledManifestEqualToTheServedRootIsUpToDate()
	{
		File.Copy(Path.Combine(Release, "guard_manifest.json"), Path.Combine(Bin, "guard_manifest.json"));
		Assert.Equal(0, Serve(UpdateOnly));
	}

	[Fact]
	public void AReleaseNotSignedByTheOwnerIsRefusedAndNothingIsStaged()
	{
		InstallGame();
		// This manifest differs from the served one, so the run reaches the signature and is
		// refused with 4 before any install file changes or an update folder appears under the
		// user folder.
		File.WriteAllText(Path.Combine(Bin, "guard_manifest.json"), "{\"version\": \"1.0.0\", \"files\": {}}");
		var before = Files(Root);
		Assert.Equal(4, Serve(UpdateOnly));
		Assert.Equal(before, Files(Root));
		Assert.Empty(Directory.GetDirectories(User, "update", SearchOption.AllDirectories));
	}

	[Fact]
	public void ApplyChecksTheStagedSignatureAgain()
	{
		InstallGame();
		var before = Files(Root);
		// Handing the unsigned release straight to --mw2-apply also gives 4, while a staging
		// folder that does not exist gives 7.
		Assert.Equal(4, Launcher.Run(Root, new[] { "--mw2-apply", Release }));
		Assert.Equal(before, Files(Root));
		Assert.Equal(7, Launcher.Run(Root, new[] { "--mw2-apply", Path.Combine(Root, "no-staging") }));
	}
}
