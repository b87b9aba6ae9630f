/*
 * Brings an install up to a signed release: it checks a remote index, verifies the downloaded
 * manifest against the built-in public key, then fetches only the gzip blobs whose content hash
 * the local files lack. Run drives the checks and waits for the game to close, then hands the
 * download and install to ProgressUi, which runs that work on a background thread. Apply stages
 * every replacement beside its live file, writes a journal of the intended end state, and only
 * then swaps names in Commit. Recover finishes or discards an interrupted swap depending on
 * whether that journal exists, so it must run before any new apply.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Cache;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows.Forms;

// The updater. Proves the owner built the release (a signature the local
// public key verifies) and that every byte it writes hashes to what that
// signature covers.

static class Updater
{
	public const string ManifestRel = "Bin/guard_manifest.json";
	public const string SignatureRel = "Bin/guard_manifest.sig";
	/// <summary>
	/// Its presence in the root means staged files must be committed, not discarded; Apply, Recover
	/// and Commit all key off it.
	/// </summary>
	const string JournalName = "update.journal";
	/// <summary>
	/// Staged copies sit beside their live file under this suffix until Commit renames them;
	/// retired files get OldSuffix and Sweep deletes both.
	/// </summary>
	const string NewSuffix = ".mw2new";
	const string OldSuffix = ".mw2old";
	const int CheckTimeoutMs = 5000;
	/// <summary>
	/// Download tries each blob up to this many times, waiting 500, 1000 and 1500 ms after the
	/// first three network failures.
	/// </summary>
	const int Attempts = 4;

	/// <summary>
	/// When set, no dialog or window appears: a running game ends Run at once, and ProgressUi runs
	/// the work on the calling thread.
	/// </summary>
	public static bool Quiet;
	/// <summary>
	/// Resolved lazily by Log; SetLog can point it elsewhere before the first write.
	/// </summary>
	static string logPath;

	public static string UserDir()
	{
		string local = Environment.GetEnvironmentVariable("LOCALAPPDATA");
		if (string.IsNullOrEmpty(local))
			local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
		return Path.Combine(local, "Zalrivia II Aphasia");
	}

	public static string StagingDir()
	{
		return Path.Combine(UserDir(), "update");
	}

	/// <summary>
	/// Lazily creates the log in UserDir, deleting it first if it has grown past 256 KiB, and
	/// swallows every error so logging can never stop an update.
	/// </summary>
	public static void Log(string line)
	{
		try
		{
			if (logPath == null)
			{
				Directory.CreateDirectory(UserDir());
				logPath = Path.Combine(UserDir(), "update.log");
				var info = new FileInfo(logPath);
				if (info.Exists && info.Length > 256 * 1024)
					info.Delete();
			}
			File.AppendAllText(logPath, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + line + "\r\n");
		}
		catch (Exception)
		{
		}
	}

	public static void SetLog(string path) { logPath = path; }

	/// <summary>
	/// A missing, locked or unreadable file yields "", which never equals a 64-character hex
	/// digest, so Plan marks such a file for replacement.
	/// </summary>
	public static string Sha256File(string path)
	{
		try
		{
			using (var sha = SHA256.Create())
			using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read,
				1024 * 1024))
				return Hex(sha.ComputeHash(stream));
		}
		catch (Exception)
		{
			return "";
		}
	}

	static string Sha256(byte[] data)
	{
		using (var sha = SHA256.Create())
			return Hex(sha.ComputeHash(data));
	}

	static string Hex(byte[] bytes)
	{
		var s = new StringBuilder(bytes.Length * 2);
		foreach (byte b in bytes)
			s.Append(b.ToString("x2"));
		return s.ToString();
	}

	/// <summary>
	/// An odd-length input gets a leading zero, so "abc" becomes "0abc" and decodes to the bytes
	/// 0x0a, 0xbc.
	/// </summary>
	static byte[] Unhex(string text)
	{
		if (text.Length % 2 == 1) text = "0" + text;
		var data = new byte[text.Length / 2];
		for (int i = 0; i < data.Length; i++)
			data[i] = Convert.ToByte(text.Substring(i * 2, 2), 16);
		return data;
	}

	/// <summary>
	/// Verifies an RSA PKCS#1 v1.5 SHA-256 signature over the exact manifest bytes; any exception,
	/// including bad key material, counts as a failed check and is logged.
	/// </summary>
	static bool SignatureOk(byte[] data, byte[] sig)
	{
		try
		{
			using (var rsa = new RSACryptoServiceProvider())
			{
				rsa.ImportParameters(new RSAParameters
				{
					Modulus = Unhex(UpdateConfig.ModulusHex),
					Exponent = Unhex(UpdateConfig.ExponentHex)
				});
				return rsa.VerifyData(data, sig, HashAlgorithmName.SHA256,
					RSASignaturePadding.Pkcs1);
			}
		}
		catch (Exception e)
		{
			Log("signature check failed: " + e.Message);
			return false;
		}
	}

	/// <summary>
	/// Returns null unless the JSON is an object with a "files" object. Root is the SHA-256 of the
	/// raw bytes, the value Run compares with the installed manifest's hash and with the index's
	/// "root".
	/// </summary>
	static Manifest ParseManifest(byte[] raw)
	{
		var serializer = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
		var doc = serializer.DeserializeObject(Encoding.UTF8.GetString(raw))
			as Dictionary<string, object>;
		if (doc == null || !doc.ContainsKey("files") ||
			!(doc["files"] is Dictionary<string, object>))
			return null;
		var manifest = new Manifest
		{
			Version = Convert.ToString(doc.ContainsKey("version") ? doc["version"] : ""),
			Root = Sha256(raw)
		};
		// Keys get forward slashes and digests lower case, so they match Hex output and the blob
		// names in staging.
		foreach (var entry in (Dictionary<string, object>)doc["files"])
			manifest.Files[entry.Key.Replace('\\', '/')] =
				Convert.ToString(entry.Value).ToLowerInvariant();
		return manifest;
	}

	sealed class Manifest
	{
		public string Version = "";
		public string Root = "";
		public Dictionary<string, string> Files = new Dictionary<string, string>();
	}

	/// <summary>
	/// Any non-numeric part makes the whole version parse as {0}.
	/// </summary>
	static int[] ParseVersion(string text)
	{
		try { return text.Trim().Split('.').Select(int.Parse).ToArray(); }
		catch (Exception) { return new int[] { 0 }; }
	}

	/// <summary>
	/// Missing components count as zero: "1.2" equals "1.2.0", and "1.10" beats "1.9" because 10
	/// &gt; 9.
	/// </summary>
	static int CompareVersions(string a, string b)
	{
		var x = ParseVersion(a);
		var y = ParseVersion(b);
		for (int i = 0; i < Math.Max(x.Length, y.Length); i++)
		{
			int xi = i < x.Length ? x[i] : 0;
			int yi = i < y.Length ? y[i] : 0;
			if (xi != yi) return xi.CompareTo(yi);
		}
		return 0;
	}

	static string Full(string root, string rel)
	{
		return Path.Combine(root, rel.Replace('/', Path.DirectorySeparatorChar));
	}

	// ---- network ----

	static byte[] Fetch(string url, int timeoutMs)
	{
		var request = (HttpWebRequest)WebRequest.Create(url);
		request.Timeout = timeoutMs;
		request.ReadWriteTimeout = timeoutMs;
		request.UserAgent = "Zalrivia II Aphasia launcher";
		// Bypasses the local HTTP cache so the index and manifest reflect the server's current
		// release.
		request.CachePolicy = new RequestCachePolicy(RequestCacheLevel.NoCacheNoStore);
		using (var response = (HttpWebResponse)request.GetResponse())
		using (var stream = response.GetResponseStream())
		using (var memory = new MemoryStream())
		{
			stream.CopyTo(memory);
			return memory.ToArray();
		}
	}

	static Dictionary<string, object> FetchJson(string url, int timeoutMs)
	{
		var serializer = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
		return serializer.DeserializeObject(Encoding.UTF8.GetString(
			Fetch(url, timeoutMs))) as Dictionary<string, object>;
	}

	/// <summary>
	/// A null dictionary or absent key gives "", so a malformed index turns into a bad URL rather
	/// than an exception here.
	/// </summary>
	static string Str(Dictionary<string, object> d, string key)
	{
		return d != null && d.ContainsKey(key) ? Convert.ToString(d[key]) : "";
	}

	// ---- entry point ----

	public static UpdateResult Run(string root)
	{
		// Adds TLS 1.2 to the enabled protocols without removing any already set.
		ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;

		string baseUrl = Environment.GetEnvironmentVariable("MW2_UPDATE_URL") ?? UpdateConfig.Url;
		Dictionary<string, object> latest;
		try
		{
			latest = FetchJson(baseUrl + "latest.json", CheckTimeoutMs);
		}
		catch (Exception e)
		{
			Log("no update check: " + e.Message);
			return UpdateResult.Offline;
		}

		byte[] currentBytes = null;
		try
		{
			currentBytes = File.ReadAllBytes(Full(root, ManifestRel));
		}
		catch (Exception)
		{
		}
		string current = currentBytes == null ? "" : Sha256(currentBytes);

		// A fast path that trusts the index's hash; the signed manifest's own hash is checked
		// again below.
		if (Str(latest, "root") == current && current != "")
			return UpdateResult.UpToDate;

		// The release, verifiably.
		byte[] manifestRaw;
		byte[] signature;
		try
		{
			manifestRaw = Fetch(baseUrl + Str(latest, "manifest"), 30000);
			signature = Fetch(baseUrl + Str(latest, "signature"), 30000);
		}
		catch (Exception e)
		{
			Log("manifest download failed: " + e.Message);
			return UpdateResult.Offline;
		}
		if (!SignatureOk(manifestRaw, signature))
		{
			Log("REFUSED: the release's manifest is not signed by the owner's key");
			return UpdateResult.BadSignature;
		}
		// The signature is checked before parsing, so no unverified JSON ever reaches
		// ParseManifest.
		Manifest next = ParseManifest(manifestRaw);
		if (next == null)
		{
			Log("REFUSED: unreadable manifest");
			return UpdateResult.BadSignature;
		}
		if (next.Root == current)
			return UpdateResult.UpToDate;

		Manifest installed = currentBytes == null ? null : ParseManifest(currentBytes);
		// A version that parses lower than the installed one is refused; equal versions with
		// different content still proceed.
		if (installed != null && CompareVersions(next.Version, installed.Version) < 0)
		{
			Log("REFUSED: release " + next.Version + " is older than the installed " +
				installed.Version);
			return UpdateResult.Older;
		}

		Log("update " + (installed == null ? "?" : installed.Version) + " -> " +
			next.Version + " (" + next.Root + ")");

		// Sizes for the progress bar; a missing list leaves the bar at zero,
		// it is not an error.
		var sizes = new Dictionary<string, long>();
		try
		{
			var downloads = FetchJson(baseUrl + Str(latest, "blobs"), 30000);
			if (downloads != null)
				foreach (var kv in downloads)
					sizes[kv.Key.ToLowerInvariant()] = Convert.ToInt64(kv.Value);
		}
		catch (Exception)
		{
		}

		// Put the signed manifest into staging now, so a later elevated
		// process can check it again itself.
		string staging = StagingDir();
		// Blobs are stored here under their content hash and survive a cancelled or failed run, so
		// the next run skips those already present.
		string stagedFiles = Path.Combine(staging, "files");
		Directory.CreateDirectory(stagedFiles);
		File.WriteAllBytes(Path.Combine(staging, "guard_manifest.json"), manifestRaw);
		File.WriteAllBytes(Path.Combine(staging, "guard_manifest.sig"), signature);

		// The player closes the running game first.
		while (GameRunning(root))
		{
			if (Quiet)
				return UpdateResult.GameRunning;
			// Retry re-checks the processes; any other answer leaves the install untouched.
			var retry = MessageBox.Show(
				"An update to Zalrivia II Aphasia " + next.Version + " is ready.\n\n" +
				"Close every Zalrivia II Aphasia window, then press Retry to install it.\n" +
				"Cancel plays the version you have.",
				"Zalrivia II Aphasia", MessageBoxButtons.RetryCancel, MessageBoxIcon.Information);
			if (retry != DialogResult.Retry)
				return UpdateResult.GameRunning;
		}

		var ui = new ProgressUi(next.Version);
		var result = UpdateResult.DownloadFailed;
		ui.Work = delegate
		{
			ui.Status("Checking your files...");
			UpdatePlan plan = Plan(root, next, installed);
			// Manifest and signature come from staging, not from blobs. Distinct fetches a hash
			// once even when several files share content, and blobs already staged are skipped.
			var missing = plan.Replace
				.Where(r => r != ManifestRel && r != SignatureRel)
				.Select(r => next.Files[r])
				.Distinct()
				.Where(h => !File.Exists(Path.Combine(stagedFiles, h)))
				.ToList();
			// Blobs missing from the sizes list add zero, so the bar can stall or finish early but
			// the download still proceeds.
			long total = missing.Sum(h => sizes.ContainsKey(h) ? sizes[h] : 0);
			long done = 0;
			Log(plan.Replace.Count + " to replace, " + plan.Delete.Count +
				" to remove, " + missing.Count + " to download (" + total + " bytes)");
			foreach (string hash in missing)
			{
				if (ui.Cancelled)
				{
					result = UpdateResult.Cancelled;
					return;
				}
				// Each blob's progress is reported relative to the total before it; afterwards
				// done is reset to the listed size, discarding whatever the callback last
				// reported.
				long before = done;
				if (!Download(baseUrl + Str(latest, "files") + hash + ".gz", stagedFiles,
					hash, ui, n => { done = before + n; ui.Progress(done, total); }))
				{
					result = ui.Cancelled ? UpdateResult.Cancelled : UpdateResult.DownloadFailed;
					return;
				}
				done = before + (sizes.ContainsKey(hash) ? sizes[hash] : 0);
			}
			ui.Status("Installing " + next.Version + "...");
			// Runs on the worker thread; the result variable is read by Run only after RunModal
			// has joined that thread.
			result = ApplyAsNeeded(root, staging, plan);
		};
		ui.RunModal();
		if (result == UpdateResult.Updated)
		{
			// Staging is removed only on success, which keeps downloaded blobs for a retry after
			// any other outcome.
			try { Directory.Delete(staging, true); }
			catch (Exception) { }
			Log("updated to " + next.Version);
		}
		return result;
	}

	public class UpdatePlan
	{
		public List<string> Replace = new List<string>();
		public List<string> Delete = new List<string>();
	}

	/// <summary>
	/// Every file whose on-disk hash differs from the new manifest is replaced, in ordinal path
	/// order. Files listed only in the old manifest and still present are deleted; names are
	/// matched case-insensitively, so a file whose name changes only in case is kept.
	/// </summary>
	static UpdatePlan Plan(string root, Manifest next, Manifest installed)
	{
		var plan = new UpdatePlan();
		foreach (var file in next.Files.OrderBy(k => k.Key, StringComparer.Ordinal))
			if (Sha256File(Full(root, file.Key)) != file.Value)
				plan.Replace.Add(file.Key);
		if (installed != null)
		{
			var kept = new HashSet<string>(next.Files.Keys, StringComparer.OrdinalIgnoreCase);
			foreach (var rel in installed.Files.Keys.OrderBy(k => k, StringComparer.Ordinal))
				if (!kept.Contains(rel) && File.Exists(Full(root, rel)))
					plan.Delete.Add(rel);
		}
		// Manifest and signature always go last in the list, so Commit swaps them after every
		// other file in the journal.
		plan.Replace.Add(ManifestRel);
		plan.Replace.Add(SignatureRel);
		return plan;
	}

	/// <summary>
	/// Fetches url as gzip into hash.gz.part, gunzips it to hash.tmp and moves it to the bare hash
	/// only if its SHA-256 equals the hash, returning false on cancellation or after Attempts
	/// failures.
	/// </summary>
	static bool Download(string url, string dir, string hash, ProgressUi ui, Action<long> progress)
	{
		string part = Path.Combine(dir, hash + ".gz.part");
		string tmp = Path.Combine(dir, hash + ".tmp");
		string blob = Path.Combine(dir, hash);
		for (int attempt = 1; attempt <= Attempts; attempt++)
		{
			if (ui.Cancelled) return false;
			try
			{
				// A partial file left by an earlier attempt or run is resumed with a Range request
				// from its current length.
				long resume = File.Exists(part) ? new FileInfo(part).Length : 0;
				var request = (HttpWebRequest)WebRequest.Create(url);
				request.Timeout = 30000;
				request.ReadWriteTimeout = 30000;
				request.UserAgent = "Zalrivia II Aphasia launcher";
				if (resume > 0)
					request.AddRange(resume);
				HttpWebResponse response;
				try
				{
					response = (HttpWebResponse)request.GetResponse();
				}
				catch (WebException e)
				{
					var http = e.Response as HttpWebResponse;
					if (http != null && http.StatusCode == HttpStatusCode.RequestedRangeNotSatisfiable)
					{
						// The .part already holds all of it.
						http.Close();
						response = null;
					}
					else
					{
						// Any other error answer is closed too, so its connection goes back to the pool.
						if (http != null) http.Close();
						throw;
					}
				}
				if (response != null)
				{
					using (response)
					{
						bool resumed = response.StatusCode == HttpStatusCode.PartialContent;
						// A plain 200 answer means the server ignored the range, so the .part is
						// rewritten from the start rather than appended to.
						if (!resumed) resume = 0;
						// With a resume offset of 3000 and a Content-Length of 7000, the expected
						// total is 10000 bytes.
						long total = response.ContentLength >= 0
							? resume + response.ContentLength : -1;
						long soFar = resume;
						using (var stream = response.GetResponseStream())
						using (var file = new FileStream(part,
							resumed ? FileMode.Append : FileMode.Create))
						{
							var buffer = new byte[64 * 1024];
							int n;
							while ((n = stream.Read(buffer, 0, buffer.Length)) > 0)
							{
								if (ui.Cancelled) return false;
								file.Write(buffer, 0, n);
								soFar += n;
								progress(soFar);
							}
						}
						// Throwing leaves the .part in place, so the next attempt resumes after
						// the short read.
						if (total >= 0 && soFar < total)
							throw new IOException("closed at " + soFar + " of " + total + " bytes");
					}
				}
				using (var gzip = new GZipStream(File.OpenRead(part), CompressionMode.Decompress))
				using (var outFile = new FileStream(tmp, FileMode.Create))
					gzip.CopyTo(outFile);
				// A digest mismatch discards both files and retries without the back-off delay.
				if (Sha256File(tmp) != hash)
				{
					Log("REFUSED: " + hash + " did not hash to itself (attempt " + attempt + ")");
					File.Delete(tmp);
					File.Delete(part);
					continue;
				}
				if (File.Exists(blob)) File.Delete(blob);
				File.Move(tmp, blob);
				File.Delete(part);
				return true;
			}
			catch (InvalidDataException e)
			{
				// A truncated .part gunzips to nothing legal; drop it and
				// start this blob over.
				Log("bad gzip for " + hash + ": " + e.Message);
				try { File.Delete(part); } catch (Exception) { }
			}
			catch (Exception e)
			{
				// Connection, timeout and I/O errors keep the .part for resuming and wait longer
				// after each attempt.
				Log("download of " + hash + " dropped (attempt " + attempt + "): " + e.Message);
				System.Threading.Thread.Sleep(500 * attempt);
			}
		}
		return false;
	}

	// ---- apply ----

	static UpdateResult ApplyAsNeeded(string root, string staging, UpdatePlan plan)
	{
		// Without write access the launcher relaunches itself elevated with the staging path and
		// log path. The child reports its UpdateResult as the exit code, which is cast back here.
		if (Writable(root))
			return Apply(root, staging, plan);
		Log("the install is not writable: asking for elevation");
		var psi = new ProcessStartInfo(Launcher.SelfPath())
		{
			UseShellExecute = true,
			Verb = "runas",
			Arguments = "--mw2-apply \"" + staging + "\" --mw2-log \"" +
				Path.Combine(UserDir(), "update.log") + "\"",
			WorkingDirectory = root
		};
		try
		{
			using (var process = Process.Start(psi))
			{
				process.WaitForExit();
				return (UpdateResult)process.ExitCode;
			}
		}
		catch (System.ComponentModel.Win32Exception e)
		{
			// Raised when the elevation prompt is declined, reported as a cancellation.
			Log("elevation declined: " + e.Message);
			return UpdateResult.Cancelled;
		}
	}

	/// <summary>
	/// Creating a probe file that deletes itself on close tests real write access to the root
	/// without leaving anything behind.
	/// </summary>
	static bool Writable(string root)
	{
		try
		{
			using (new FileStream(Path.Combine(root, "update.probe"), FileMode.Create,
				FileAccess.Write, FileShare.None, 1, FileOptions.DeleteOnClose))
				return true;
		}
		catch (Exception)
		{
			return false;
		}
	}

	/// <summary>
	/// Works without Run's state: it reads the manifest and signature from staging and verifies
	/// them itself. It applies the same version rule and builds a plan when none is given.
	/// </summary>
	public static UpdateResult Apply(string root, string staging, UpdatePlan plan)
	{
		try
		{
			// Any journal left by an interrupted update is committed first, so two updates never
			// mix their staged files.
			Recover(root);
			byte[] manifestBytes = File.ReadAllBytes(Path.Combine(staging, "guard_manifest.json"));
			byte[] sigBytes = File.ReadAllBytes(Path.Combine(staging, "guard_manifest.sig"));
			if (!SignatureOk(manifestBytes, sigBytes))
				return UpdateResult.BadSignature;
			Manifest next = ParseManifest(manifestBytes);
			if (next == null)
				return UpdateResult.BadSignature;
			Manifest installed = null;
			try { installed = ParseManifest(File.ReadAllBytes(Full(root, ManifestRel))); }
			catch (Exception) { }
			if (installed != null && CompareVersions(next.Version, installed.Version) < 0)
				return UpdateResult.Older;
			if (plan == null)
				plan = Plan(root, next, installed);

			// 1. Hashed, in place, beside what is there.
			foreach (string rel in plan.Replace)
			{
				// Each replacement is copied to its .mw2new name and rehashed there; a single
				// mismatch removes all staged copies before any live file has changed.
				string from = rel == ManifestRel
					? Path.Combine(staging, "guard_manifest.json")
					: rel == SignatureRel
					? Path.Combine(staging, "guard_manifest.sig")
					: Path.Combine(staging, "files", next.Files[rel]);
				string target = Full(root, rel) + NewSuffix;
				Directory.CreateDirectory(Path.GetDirectoryName(target));
				File.Copy(from, target, true);
				string hash = rel == ManifestRel ? Sha256(manifestBytes)
					: rel == SignatureRel ? Sha256(sigBytes) : next.Files[rel];
				if (Sha256File(target) != hash)
				{
					Log("REFUSED: " + rel + " did not hash right in place");
					Sweep(root);
					return UpdateResult.ApplyFailed;
				}
			}

			// 2. The journal names the whole intended end state before any
			//    live name moves. Written under a temporary name and moved over.
			var lines = plan.Replace.Select(r => "R\t" + r)
				.Concat(plan.Delete.Select(r => "D\t" + r));
			// Writing to a temporary name and then moving it means Recover sees either no journal
			// or a complete one.
			string journal = Path.Combine(root, JournalName);
			File.WriteAllLines(journal + ".tmp", lines.ToArray(), new UTF8Encoding(false));
			if (File.Exists(journal))
				File.Delete(journal);
			File.Move(journal + ".tmp", journal);

			// 3. Retire old, commit new, sweep.
			Commit(root);
			return UpdateResult.Updated;
		}
		catch (Exception e)
		{
			Log("apply failed: " + e);
			try
			{
				// Once the journal exists the swap is finished on the next Recover, so staged
				// files are kept; without it they are swept.
				if (!File.Exists(Path.Combine(root, JournalName)))
					Sweep(root);
			}
			catch (Exception)
			{
			}
			return UpdateResult.ApplyFailed;
		}
	}

	/// <summary>
	/// With a journal present the interrupted swap is completed; otherwise leftover staged and
	/// retired files are just removed.
	/// </summary>
	public static void Recover(string root)
	{
		if (File.Exists(Path.Combine(root, JournalName)))
		{
			Log("finishing an interrupted update");
			Commit(root);
		}
		else
			Sweep(root);
	}

	/// <summary>
	/// Each line moves a staged file over its live name or retires a deleted one. Lines whose work
	/// is already done are skipped, so running Commit again after a crash completes the rest.
	/// </summary>
	static void Commit(string root)
	{
		string journal = Path.Combine(root, JournalName);
		foreach (string line in File.ReadAllLines(journal))
		{
			int tab = line.IndexOf('\t');
			if (tab < 0) continue;
			string kind = line.Substring(0, tab);
			string rel = line.Substring(tab + 1);
			string target = Full(root, rel);
			if (kind == "R" && File.Exists(target + NewSuffix))
			{
				if (File.Exists(target))
					StepAside(target);
				File.Move(target + NewSuffix, target);
			}
			else if (kind == "D" && File.Exists(target))
				StepAside(target);
		}
		File.Delete(journal);
		Sweep(root);
	}

	// Move the live file aside rather than deleting it; Sweep removes the
	// .mw2old later.
	static void StepAside(string path)
	{
		string old = path + OldSuffix;
		// A retired copy that cannot be deleted, such as a locked file, is bypassed with a
		// tick-stamped name, which Sweep still matches because it searches for OldSuffix anywhere
		// in the name.
		if (File.Exists(old))
		{
			try { File.Delete(old); }
			catch (Exception) { old = path + OldSuffix + "." + DateTime.Now.Ticks; }
		}
		File.Move(path, old);
	}

	/// <summary>
	/// Walks the whole install tree and removes staged copies, retired copies and temporary
	/// journals; failed deletes stay for a later sweep.
	/// </summary>
	static void Sweep(string root)
	{
		foreach (var path in Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories))
		{
			string name = Path.GetFileName(path);
			if (name.EndsWith(NewSuffix, StringComparison.OrdinalIgnoreCase) ||
				name.IndexOf(OldSuffix, StringComparison.OrdinalIgnoreCase) >= 0 ||
				name.Equals(JournalName + ".tmp", StringComparison.OrdinalIgnoreCase))
			{
				try { File.Delete(path); }
				catch (Exception) { }
			}
		}
	}

	static bool GameRunning(string root)
	{
		// Only processes whose executable is this install's Bin copy count, so the game running
		// from another folder does not block this update.
		string exe = Path.GetFullPath(Full(root, "Bin/" + Launcher.GameExe));
		foreach (var p in Process.GetProcessesByName(
			Path.GetFileNameWithoutExtension(Launcher.GameExe)))
		{
			using (p)
			{
				try
				{
					if (string.Equals(Path.GetFullPath(p.MainModule.FileName), exe,
						StringComparison.OrdinalIgnoreCase))
						return true;
				}
				catch (Exception)
				{
					// A process whose path cannot be read is treated as running, so the caller
					// keeps waiting rather than replacing files it may hold.
					return true;
				}
			}
		}
		return false;
	}
}

/// <summary>
/// Shows a progress dialog while Work runs on a background thread. Status and Progress post to the
/// form with BeginInvoke and do nothing when no form exists.
/// </summary>
class ProgressUi
{
	public Action Work;
	/// <summary>
	/// Set from the UI thread by the Cancel button or closing the form, and polled by the worker
	/// between steps and reads.
	/// </summary>
	public volatile bool Cancelled;
	Form form;
	Label label;
	ProgressBar bar;
	string version;

	public ProgressUi(string version) { this.version = version; }

	public void Status(string text)
	{
		if (form == null) return;
		try { form.BeginInvoke((Action)(() => label.Text = text)); }
		catch (Exception) { }
	}

	public void Progress(long done, long total)
	{
		if (form == null) return;
		// For 5 MiB done of 20 MiB the bar shows 25; an unknown total of zero shows 0, and
		// overshoot is capped at 100.
		int pct = total > 0 ? (int)Math.Min(100, done * 100 / total) : 0;
		string text = string.Format("Downloading {0}: {1:0.0} / {2:0.0} MB",
			version, done / 1048576.0, total / 1048576.0);
		try { form.BeginInvoke((Action)(() => { bar.Value = pct; label.Text = text; })); }
		catch (Exception) { }
	}

	public void RunModal()
	{
		if (Updater.Quiet)
		{
			Work();
			return;
		}
		form = new Form
		{
			Text = "Zalrivia II Aphasia -- updating",
			FormBorderStyle = FormBorderStyle.FixedDialog,
			MaximizeBox = false,
			MinimizeBox = true,
			StartPosition = FormStartPosition.CenterScreen,
			ClientSize = new Size(420, 110),
			Icon = Icon.ExtractAssociatedIcon(Launcher.SelfPath())
		};
		label = new Label { Left = 16, Top = 14, Width = 388, Height = 20,
			Text = "Preparing " + version + "..." };
		bar = new ProgressBar { Left = 16, Top = 40, Width = 388, Height = 20, Maximum = 100 };
		var cancel = new Button { Text = "Cancel", Left = 324, Top = 72, Width = 80 };
		cancel.Click += delegate
		{
			Cancelled = true;
			cancel.Enabled = false;
			label.Text = "Stopping...";
		};
		form.Controls.AddRange(new Control[] { label, bar, cancel });
		form.FormClosing += delegate { Cancelled = true; };
		System.Threading.Thread worker = null;
		// The worker starts only once the form is shown, so the BeginInvoke calls have a window
		// handle to post to.
		form.Shown += delegate
		{
			worker = new System.Threading.Thread(delegate()
			{
				try { Work(); }
				catch (Exception e) { Updater.Log("update failed: " + e); }
				// Closing through BeginInvoke ends Application.Run on the UI thread when the work
				// finishes or throws.
				try { form.BeginInvoke((Action)(() => form.Close())); }
				catch (Exception) { }
			});
			worker.IsBackground = true;
			worker.Start();
		};
		Application.Run(form);
		// Never leave the install half-replaced by walking away.
		if (worker != null)
			worker.Join();
	}
}
