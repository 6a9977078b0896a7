/*
 * Exercises the pack install, rollback, profile, signature and path rules of Updates directly in
 * this process. Each test gets a fresh temp folder, with Updates.Root and an instance folder under
 * it. Pack writes a zip of the given files, records it in served under a made-up URL and returns a
 * Release describing it; Install hands Updates.InstallPack a download delegate that copies
 * served[url] to the requested file, so no network is used. Because Updates.Root is static and
 * ProgramTests sets it too, the assembly-wide serial run keeps the two classes apart.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using SollaVan;
using Xunit;

// The rules behind Updates.Verify: tests build their own Release and call Updates as the launcher's
// InstallCurrentPack does, with a download delegate that copies the test's own files.
public class UpdatesTests {
 /// <summary>
 /// xUnit builds a new instance for each test, so dir and served start fresh every time.
 /// </summary>
 readonly string dir = ProgramTests.Temp("updates"), instance;
 /// <summary>
 /// Maps a pack's URL to the local zip that the download delegate copies.
 /// </summary>
 readonly Dictionary<string, string> served = new Dictionary<string, string>();
 public UpdatesTests() { Updates.Root = Path.Combine(dir, "root"); instance = Path.Combine(dir, "instance"); }

 /// <summary>
 /// Lowercase hex SHA-256, 64 characters, in the form written into every sha256 field these tests
 /// build.
 /// </summary>
 static string Sha(byte[] data) { using (SHA256 sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(data)).Replace("-", "").ToLowerInvariant(); }
 /// <summary>
 /// Pack paths are relative to the instance's minecraft folder.
 /// </summary>
 string Game(string path) { return Path.Combine(instance, "minecraft", path); }

 /// <summary>A release whose overrides archive holds each file's text; mode is "managed" unless given.</summary>
 Release Pack(string version, params string[] files) {
  // A random zip name keeps packs built in the same test from overwriting each other.
  string zip = Path.Combine(dir, Guid.NewGuid().ToString("N") + ".zip"); var list = new List<PackFile>();
  using (ZipArchive archive = ZipFile.Open(zip, ZipArchiveMode.Create))
   foreach (string f in files) {
    // Each spec is path=text[=mode]; for example "config/x.txt=x1=default" gives path
    // config/x.txt, text x1 and mode default. A text can't contain '='.
    string[] part = f.Split('='); byte[] text = Encoding.UTF8.GetBytes(part[1]);
    using (Stream s = archive.CreateEntry(part[0]).Open()) s.Write(text, 0, text.Length);
    // bytes counts UTF-8 bytes of the text, and the hash is taken over those same bytes.
    list.Add(new PackFile { path = part[0], entry = part[0], mode = part.Length > 2 ? part[2] : "managed", sha256 = Sha(text), bytes = text.Length });
   }
  // The URL depends only on the version, so a later Pack with the same version replaces the
  // earlier zip; each test installs a pack before building the next.
  string url = "https://updates.example/generated-apps/launcher/overrides-" + version + ".zip"; served[url] = zip;
  // The zip hash is taken after the archive is closed, so it covers the finished file.
  return new Release { schema = 1, sequence = 1, pack = new PackRelease { version = version, minecraft = "26.3", fabric = "0.20.1", overridesUrl = url, overridesSha256 = Sha(File.ReadAllBytes(zip)), files = list.ToArray() } };
 }
 Task Install(Release release, Action<string> fault = null) {
  // Uses the "fast" profile, stages under dir, ignores progress, and passes fault through so a
  // test can throw at a named point.
  return Updates.InstallPack(instance, Updates.SelectProfile(release, "fast"), dir, (url, file, sha, label) => { Directory.CreateDirectory(Path.GetDirectoryName(file)); File.Copy(served[url], file, true); return Task.FromResult(0); }, s => { }, fault);
 }

 [Fact]
 public async Task InstallThenUpdateKeepsThePlayersFiles() {
  // First install: a.jar and old.jar managed, x.txt in default mode, y.txt managed.
  await Install(Pack("1.1.0", "mods/a.jar=a1", "mods/old.jar=old", "config/x.txt=x1=default", "config/y.txt=y1"));
  Assert.Equal("a1", File.ReadAllText(Game("mods/a.jar")));
  string pack = File.ReadAllText(Path.Combine(instance, "mmc-pack.json"));
  Assert.Contains("\"uid\":\"net.minecraft\",\"version\":\"26.3\"", pack); Assert.Contains("\"uid\":\"net.fabricmc.fabric-loader\",\"version\":\"0.20.1\"", pack);
  Assert.True(File.Exists(Path.Combine(instance, ".hive-managed.json")));
  // The player adds own.jar and edits the default-mode x.txt.
  File.WriteAllText(Game("mods/own.jar"), "mine"); File.WriteAllText(Game("config/x.txt"), "edited");
  // The update drops old.jar, changes a.jar, keeps x.txt as default and turns y.txt into default.
  await Install(Pack("1.2.0", "mods/a.jar=a2", "config/x.txt=x2=default", "config/y.txt=y2=default"));
  Assert.Equal("a2", File.ReadAllText(Game("mods/a.jar")));
  // old.jar was managed and left the pack, so it is removed; own.jar was never managed, so it
  // stays.
  Assert.False(File.Exists(Game("mods/old.jar")));
  Assert.Equal("mine", File.ReadAllText(Game("mods/own.jar")));
  // The edited default file keeps the player's text, while the unedited y.txt still takes the new
  // y2.
  Assert.Equal("edited", File.ReadAllText(Game("config/x.txt")));
  Assert.Equal("y2", File.ReadAllText(Game("config/y.txt")));
 }

 [Fact]
 public async Task InstallStopsOnAnOwnModOrABadArchiveEntry() {
  // A player's mods/b.jar already exists before any install, so a pack using that name must stop
  // and touch nothing.
  Directory.CreateDirectory(Game("mods")); File.WriteAllText(Game("mods/b.jar"), "mine");
  var e = await Assert.ThrowsAsync<Exception>(() => Install(Pack("1.1.0", "mods/b.jar=b")));
  Assert.StartsWith("Een eigen mod gebruikt dezelfde bestandsnaam", e.Message);
  Assert.Equal("mine", File.ReadAllText(Game("mods/b.jar")));
  // mmc-pack.json is absent, showing the failure happened before the instance was written.
  Assert.False(File.Exists(Path.Combine(instance, "mmc-pack.json")));
  // A size one byte larger than the entry must be reported as a missing file.
  Release size = Pack("1.1.0", "mods/c.jar=c"); size.pack.files[0].bytes++;
  Assert.Equal("Er ontbreekt een HIVE-bestand.", (await Assert.ThrowsAsync<Exception>(() => Install(size))).Message);
  // A hash of other text must be reported as a damaged file, and neither failure may leave c.jar
  // behind.
  Release hash = Pack("1.1.0", "mods/c.jar=c"); hash.pack.files[0].sha256 = Sha(Encoding.UTF8.GetBytes("d"));
  Assert.StartsWith("Een modbestand is beschadigd", (await Assert.ThrowsAsync<Exception>(() => Install(hash))).Message);
  Assert.False(File.Exists(Game("mods/c.jar")));
 }

 [Fact]
 public async Task FaultAfterTheFirstFileRollsBack() {
  await Install(Pack("1.1.0", "mods/a.jar=a1", "mods/old.jar=old"));
  string state = File.ReadAllText(Path.Combine(instance, ".hive-managed.json"));
  // The fault callback throws at the "first-file" point; the install must rethrow that same
  // exception type.
  await Assert.ThrowsAsync<InvalidOperationException>(() => Install(Pack("1.2.0", "mods/a.jar=a2", "mods/new.jar=new"), at => { if (at == "first-file") throw new InvalidOperationException(at); }));
  // After the rollback, changed and deleted files are back, the new file is gone, the managed
  // state is identical and no journal remains.
  Assert.Equal("a1", File.ReadAllText(Game("mods/a.jar"))); Assert.Equal("old", File.ReadAllText(Game("mods/old.jar")));
  Assert.False(File.Exists(Game("mods/new.jar")));
  Assert.Equal(state, File.ReadAllText(Path.Combine(instance, ".hive-managed.json")));
  Assert.False(File.Exists(Path.Combine(instance, ".hive-update-journal.json")));
 }

 [Fact]
 public void RecoverUndoesAnApplyingJournal() {
  // The backup folder name is the .hive-rollback- prefix plus 32 hex digits.
  string backup = ".hive-rollback-" + Guid.NewGuid().ToString("N");
  Directory.CreateDirectory(Path.Combine(instance, backup, "minecraft", "mods")); Directory.CreateDirectory(Game("mods"));
  File.WriteAllText(Path.Combine(instance, backup, "minecraft", "mods", "a.jar"), "before");
  File.WriteAllText(Game("mods/a.jar"), "after"); File.WriteAllText(Game("mods/new.jar"), "created");
  // Both paths were affected but only a.jar existed, so Recover restores a.jar from the backup,
  // deletes new.jar and then removes the journal.
  File.WriteAllText(Path.Combine(instance, ".hive-update-journal.json"), Updates.Json.Serialize(new UpdateJournal { phase = "applying", backup = backup, affected = new[] { "minecraft/mods/a.jar", "minecraft/mods/new.jar" }, existed = new[] { "minecraft/mods/a.jar" } }));
  Updates.Recover(instance);
  Assert.Equal("before", File.ReadAllText(Game("mods/a.jar")));
  Assert.False(File.Exists(Game("mods/new.jar")));
  Assert.False(File.Exists(Path.Combine(instance, ".hive-update-journal.json")));
 }

 [Fact]
 public void SelectProfileMergesAndLeavesTheSourceAlone() {
  Release release = Pack("1.1.0", "mods/a.jar=a", "config/iris.properties=off");
  // The pretty profile replaces iris.properties with its own entry in preset mode and adds a
  // shader pack.
  release.pack.profiles = new[] { new PackProfile { id = "pretty", files = new[] { new PackFile { path = "config/iris.properties", entry = "profiles/pretty/config/iris.properties", mode = "preset" }, new PackFile { path = "shaderpacks/s.zip", mode = "managed" } } } };
  Release pretty = Updates.SelectProfile(release, "pretty");
  Assert.Equal("pretty", pretty.pack.profile);
  // The merge keeps the base order, swaps a matching path in place and appends new paths.
  Assert.Equal(new[] { "mods/a.jar", "config/iris.properties", "shaderpacks/s.zip" }, pretty.pack.files.Select(f => f.path));
  Assert.Equal("profiles/pretty/config/iris.properties", pretty.pack.files[1].entry);
  // An id missing from an existing profile list is refused.
  Assert.Equal("Deze beeldkeuze is nog niet beschikbaar.", Assert.Throws<Exception>(() => Updates.SelectProfile(release, "effects")).Message);
  // The source release keeps its two files and no profile, so SelectProfile works on a copy.
  Assert.Equal(2, release.pack.files.Length); Assert.Null(release.pack.profile);
  release.pack.profiles = null;
  // With no profile list any request falls back to "fast".
  Assert.Equal("fast", Updates.SelectProfile(release, "pretty").pack.profile);
 }

 [Fact]
 public void VerifyRefusesAnEnvelopeNotSignedWithThePublishersKey() {
  byte[] payload = Encoding.UTF8.GetBytes(Updates.Json.Serialize(Pack("1.1.0", "mods/a.jar=a")));
  string signature;
  // A freshly made 3072-bit key is not the publisher's, so the signature must be refused.
  using (var other = new RSACryptoServiceProvider(3072)) signature = Convert.ToBase64String(other.SignData(payload, CryptoConfig.MapNameToOID("SHA256")));
  string envelope = Updates.Json.Serialize(new SignedRelease { payload = Convert.ToBase64String(payload), signature = signature });
  Assert.Equal("De digitale handtekening van de update klopt niet.", Assert.Throws<Exception>(() => Updates.Verify(envelope, 0, true)).Message);
  // Padding to 700001 characters gives the size message instead of the signature one, so the size
  // is checked first.
  Assert.Equal("Releasebericht is te groot.", Assert.Throws<Exception>(() => Updates.Verify(envelope + new string(' ', 700001 - envelope.Length), 0, true)).Message);
 }

 [Fact]
 public void PathRulesRefuseWhatLeavesTheFolder() {
  // Parent segments, backslashes, absolute paths and a trailing dot must all be refused by both
  // SafePath and Under.
  foreach (string bad in new[] { "mods/../x.jar", "mods\\x.jar", "/etc/x", "mods/x.", "../x.jar" }) {
   Assert.Throws<Exception>(() => Updates.SafePath(bad));
   Assert.Throws<Exception>(() => Updates.Under(dir, bad));
  }
  // A valid relative path is joined under dir with the system's separators.
  Assert.Equal(Path.Combine(dir, "mods", "x.jar"), Updates.Under(dir, "mods/x.jar"));
 }

 [Fact]
 public void TrustedUrlTakesOnlyThePublishersHostsOverHttps() {
  // The second argument being true also admits the modrinth CDN host.
  Assert.NotNull(Updates.TrustedUrl("https://updates.example/generated-apps/launcher/setup.exe", false));
  Assert.NotNull(Updates.TrustedUrl("https://cdn.modrinth.com/data/x.jar", true));
  // With false the same CDN address is refused, as are plain HTTP, a non-default port, another
  // path prefix and another host.
  foreach (string bad in new[] { "https://cdn.modrinth.com/data/x.jar", "http://updates.example/generated-apps/launcher/a", "https://updates.example:8443/generated-apps/launcher/a", "https://updates.example/other/a", "https://evil.example/generated-apps/launcher/a" })
   Assert.Throws<Exception>(() => Updates.TrustedUrl(bad, false));
 }

 [Fact]
 public void DeleteOwnedDeletesOnlyPrefixPlus32Hex() {
  // Only a name that is the prefix followed by 32 hex digits is removed; the prefix followed by
  // "player" is left alone.
  string owned = Path.Combine(dir, ".hive-stage-" + Guid.NewGuid().ToString("N")), other = Path.Combine(dir, ".hive-stage-player");
  Directory.CreateDirectory(owned); Directory.CreateDirectory(other);
  Updates.DeleteOwned(owned, ".hive-stage-"); Updates.DeleteOwned(other, ".hive-stage-");
  Assert.False(Directory.Exists(owned)); Assert.True(Directory.Exists(other));
 }
}
