/*
 * Downloads, verifies and applies signed releases of a launcher client and a mod pack to a game
 * instance folder. Verify checks an RSA signature over a base64 payload and then checks the
 * release's fields, paths, URLs and hashes. FetchEnvelope and CachedEnvelope pass it network or
 * cached text along with the stored minimum sequence, and that minimum is only raised after a
 * successful verification. InstallPack puts checked copies of pack files in a stage folder, backs
 * up affected files, writes a journal in phase "applying", moves the staged files in and then
 * deletes the journal. Recover uses that journal to undo an interrupted install.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace SollaVan {
public static class Updates {
    /// <summary>
    /// Verify caps envelope text at 700000 characters, below this 1 MiB limit. The same serializer
    /// also does SelectProfile's deep copy.
    /// </summary>
    public static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = 1048576 };
    public const string Version = "1.3.0";
    public const string ChannelUrl = "https://updates.example/generated-apps/launcher/channel-stable.json";
    /// <summary>
    /// Verify loads this key for every envelope, so a payload signed with any other key is
    /// rejected.
    /// </summary>
    public const string PublicKey = "<RSAKeyValue><Modulus>iAo6yMvfcYv/XJvBLN2Wj+W3i8TlasOqes7CL16cBvJsoel3Y+3joJjdeud77+BF6NwZntrxX8NJ+PVv1Xafq48KETNkXGbBpVgskIIYTCid7gZZVsFu5Ahsqxq2RuJOF0GlK/oRVPmjGXpjXlb5RX3fPA6yAoj1r+gqgy25TIvA/8jIxSzTVk0hjh7g2GrWJzzxczNnET+h4tf52rQWVpdxZiYgEkliMeCG76AhGxs3tmsiAlufKpqlEcBml/JI4LRB0CQrnGi913cNAg4ZQ3JPzTWShd8DbjUgh4xqUTKtVUFZbQTQd+z+4GdfvZIY6rHnUmMWPMVBXzkLORXn4UHiNAsjzrfxBN8EYa1ZnVHYH+2ex+DJVX+GWZ9lj8Tc2mGpJQmLUGmLC337hRs2HQBAHaOgCYbfdY1NSVYvob9GaaBxcF0U2YiF+YMIs5q1/aiLMzSPUrJ0pa5wC77ycjrOi1YB8FbQFvIcUS1NqBxqIHlPWC44DiU6I3T1ssGX</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
    /// <summary>
    /// Holds Updates (the cached channel file and sequence.txt) and Cache (override archives named
    /// by hash). The field is not readonly.
    /// </summary>
    public static string Root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SollaVan");

    /// <summary>
    /// Used by FetchEnvelope. It sets 15 s connect and read/write timeouts, and disables redirects
    /// so a 3xx reply fails instead of being fetched from another URL.
    /// </summary>
    private sealed class LimitedClient : WebClient {
        protected override WebRequest GetWebRequest(Uri address) {
            WebRequest request = base.GetWebRequest(address);
            request.Timeout = 15000;
            HttpWebRequest web = request as HttpWebRequest;
            if (web != null) { web.AllowAutoRedirect = false; web.ReadWriteTimeout = 15000; }
            return request;
        }
    }

    /// <summary>
    /// Produces 64 lowercase hex characters with no dashes, the same form Hex accepts, so hashes
    /// are compared with plain string equality.
    /// </summary>
    public static string Sha(string file) { using (FileStream input = File.OpenRead(file)) using (SHA256 sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(input)).Replace("-", "").ToLowerInvariant(); }
    /// <summary>
    /// Only lowercase is accepted, so a release listing an uppercase hash fails validation.
    /// </summary>
    static bool Hex(string x) { return x != null && Regex.IsMatch(x, "^[a-f0-9]{64}$"); }
    /// <summary>
    /// Version.TryParse needs at least two parts: "1.3.0" passes, "1" fails. The length cap rejects
    /// oversized input first.
    /// </summary>
    static bool Ver(string x) { System.Version v; return x != null && x.Length < 40 && System.Version.TryParse(x, out v); }
    /// <summary>
    /// Requires https on the default port, with no user info and no fragment. The host must be
    /// updates.example under the launcher path, or, only when cdn is true, the CDN host with any
    /// path. For example, a CDN link checked with cdn false throws. Query strings are allowed.
    /// </summary>
    public static Uri TrustedUrl(string value, bool cdn) {
        Uri u; if (!Uri.TryCreate(value, UriKind.Absolute, out u) || u.Scheme != "https" || !u.IsDefaultPort || u.UserInfo != "" || u.Fragment != "" || (!(u.Host == "updates.example" && u.AbsolutePath.StartsWith("/generated-apps/launcher/", StringComparison.Ordinal)) && (!cdn || u.Host != "cdn.modrinth.com"))) throw new Exception("De downloadlocatie is niet van een vertrouwde HIVE-uitgever.");
        return u;
    }
    /// <summary>
    /// Accepts only relative forward-slash paths. It rejects empty input, more than 220 characters,
    /// backslashes, colons, a leading slash, empty, "." or ".." segments, segments ending in a
    /// space or dot, control characters and the listed reserved characters. For example,
    /// "mods/a.jar" passes, while "mods//a.jar" and "config/x." throw. It returns the input
    /// unchanged so calls can be chained.
    /// </summary>
    public static string SafePath(string value) { bool ok = !string.IsNullOrEmpty(value) && value.Length <= 220 && !value.Contains("\\") && !value.Contains(":") && !value.StartsWith("/"); if (ok) { string[] parts = value.Split('/'); ok = !parts.Any(p => p == "" || p == "." || p == ".." || p.EndsWith(" ") || p.EndsWith(".")); } ok = ok && !value.Any(c => c < 32); ok = ok && value.IndexOfAny(new char[] { '"', '<', '>', '|', '?', '*' }) < 0; if (!ok) throw new Exception("Ongeldig pad in de HIVE-release."); return value; }
    /// <summary>
    /// After SafePath, the full target must start with the root plus a separator, so a sibling
    /// folder whose name starts with the root's name does not count as inside. Each existing parent
    /// from the target up to the root itself, and the target if it exists, must not be a reparse
    /// point. Folders that do not exist yet are allowed.
    /// </summary>
    public static string Under(string directory, string relative) { SafePath(relative); string root = Path.GetFullPath(directory).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar; string target = Path.GetFullPath(Path.Combine(root, relative.Replace('/', Path.DirectorySeparatorChar))); if (!target.StartsWith(root, StringComparison.OrdinalIgnoreCase)) throw new Exception("Updatepad valt buiten de HIVE-map."); for (string p = Path.GetDirectoryName(target); p != null && p.Length >= root.Length - 1; p = Path.GetDirectoryName(p)) if (Directory.Exists(p) && (File.GetAttributes(p) & FileAttributes.ReparsePoint) != 0) throw new Exception("Update naar een gekoppelde map is niet toegestaan."); if (File.Exists(target) && (File.GetAttributes(target) & FileAttributes.ReparsePoint) != 0) throw new Exception("Updatebestand is een koppeling."); return target; }

    /// <summary>
    /// The signature is checked before the payload JSON is parsed. minimum blocks rollback: a
    /// sequence below the stored value throws. With checkDate false, the dates are still parsed, so
    /// malformed dates still throw.
    /// </summary>
    public static Release Verify(string text, int minimum, bool checkDate) {
        if (text == null || text.Length > 700000) throw new Exception("Releasebericht is te groot.");
        SignedRelease env = Json.Deserialize<SignedRelease>(text);
        byte[] payload = Convert.FromBase64String(env.payload);
        byte[] signature = Convert.FromBase64String(env.signature);
        if (payload.Length > 400000) throw new Exception("Release is te groot.");
        // RSACryptoServiceProvider.VerifyData with the SHA-256 OID checks a PKCS#1 v1.5 signature
        // over the raw payload bytes.
        using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider()) { rsa.FromXmlString(PublicKey); if (!rsa.VerifyData(payload, CryptoConfig.MapNameToOID("SHA256"), signature)) throw new Exception("De digitale handtekening van de update klopt niet."); }
        // The strict UTF8Encoding throws on invalid byte sequences instead of substituting
        // characters.
        Release r = Json.Deserialize<Release>(new UTF8Encoding(false, true).GetString(payload));
        // The client size must be between 1000 and 100000000 bytes. Both version strings and both
        // client hashes must have the expected form.
        if (r.schema != 1 || r.channel != "stable" || r.sequence < minimum || r.sequence < 1 || r.client == null || r.pack == null || !Ver(r.client.version) || !Ver(r.pack.version) || !Hex(r.client.sha256) || !Hex(r.client.executableSha256) || r.client.bytes < 1000 || r.client.bytes > 100000000) throw new Exception("Ongeldige HIVE-releasegegevens.");
        TrustedUrl(r.client.url, false);
        DateTime issued = DateTime.Parse(r.issuedAt, null, System.Globalization.DateTimeStyles.RoundtripKind).ToUniversalTime(); DateTime expires = DateTime.Parse(r.expiresAt, null, System.Globalization.DateTimeStyles.RoundtripKind).ToUniversalTime();
        // issuedAt may be up to 15 minutes in the future to allow for clock skew. An expired
        // message, or one whose expiry is not after its issue time, is rejected.
        if (checkDate && (issued > DateTime.UtcNow.AddMinutes(15) || expires < DateTime.UtcNow || expires <= issued)) throw new Exception("Het updatebericht is verlopen of heeft een onjuiste datum.");
        // The game version needs two to four numeric parts, such as "1.20.1". The pack must list
        // between 1 and 300 files.
        if (!Regex.IsMatch(r.pack.minecraft ?? "", @"^[0-9]+(?:\.[0-9]+){1,3}$") || !Ver(r.pack.fabric) || !Hex(r.pack.overridesSha256) || r.pack.files == null || r.pack.files.Length > 300 || r.pack.files.Length < 1) throw new Exception("Ongeldig modpakket.");
        TrustedUrl(r.pack.overridesUrl, false); CheckFiles(r.pack.files, null);
        // There can be at most 8 profiles, with unique ids of 3 to 16 lowercase letters and up to
        // 30 files each. A profile file may reuse a base file's path only for
        // config/iris.properties.
        if (r.pack.profiles != null) { if (r.pack.profiles.Length > 8) throw new Exception("Te veel beeldkeuzes."); HashSet<string> ids = new HashSet<string>(); foreach (PackProfile p in r.pack.profiles) { if (!Regex.IsMatch(p.id ?? "", "^[a-z]{3,16}$") || !ids.Add(p.id) || p.files == null || p.files.Length > 30 || string.IsNullOrEmpty(p.title) || p.title.Length > 60 || p.description == null || p.description.Length > 300) throw new Exception("Ongeldige beeldkeuze."); CheckFiles(p.files, p.id); foreach (PackFile f in p.files) if (r.pack.files.Any(b => b.path.Equals(f.path, StringComparison.OrdinalIgnoreCase)) && f.path != "config/iris.properties") throw new Exception("Een beeldkeuze vervangt een basismod."); } }
        return r;
    }
    /// <summary>
    /// Paths must be unique ignoring case. Allowed kinds are a jar directly in mods/, a zip
    /// directly in shaderpacks/, or a preset file (options.txt, the readme, anything under
    /// config/). Mods must be "managed", and "preset" mode is allowed only for preset paths inside
    /// a profile. A file with a url must be a mod or shader with no entry, and may use the CDN
    /// host. Otherwise entry must equal the path, or "profiles/&lt;id&gt;/&lt;path&gt;" for a
    /// profile file.
    /// </summary>
    static void CheckFiles(PackFile[] files, string profile) { HashSet<string> paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase); foreach (PackFile f in files) { SafePath(f.path); bool mod = f.path.StartsWith("mods/", StringComparison.Ordinal) && f.path.EndsWith(".jar", StringComparison.Ordinal) && f.path.Split('/').Length == 2; bool shader = f.path.StartsWith("shaderpacks/", StringComparison.Ordinal) && f.path.EndsWith(".zip", StringComparison.Ordinal) && f.path.Split('/').Length == 2; bool preset = f.path == "options.txt" || f.path == "HIVE-ADVENTURE-README.txt" || f.path.StartsWith("config/", StringComparison.Ordinal); if (!paths.Add(f.path) || !(mod || preset || shader) || !Hex(f.sha256) || f.bytes < 0 || f.bytes > 100000000 || !(f.mode == "managed" || f.mode == "default" || (profile != null && preset && f.mode == "preset")) || (mod && f.mode != "managed")) throw new Exception("Ongeldig bestand in de HIVE-release."); if (!string.IsNullOrEmpty(f.url)) { if (!mod && !shader || !string.IsNullOrEmpty(f.entry)) throw new Exception("Ongeldig modbestand."); TrustedUrl(f.url, true); } else { if (f.entry != f.path && (profile == null || f.entry != "profiles/" + profile + "/" + f.path)) throw new Exception("Archiefpad klopt niet."); SafePath(f.entry); } } }
    /// <summary>
    /// The serialize round trip gives a deep copy, so source is not modified. Without profiles the
    /// id is ignored and the profile becomes "fast". Otherwise, base files whose path matches a
    /// profile file are dropped and the profile's files are appended. An unknown id throws.
    /// </summary>
    public static Release SelectProfile(Release source, string id) { Release r = Json.Deserialize<Release>(Json.Serialize(source)); if (r.pack.profiles == null) { r.pack.profile = "fast"; return r; } PackProfile p = r.pack.profiles.SingleOrDefault(x => x.id == id); if (p == null) throw new Exception("Deze beeldkeuze is nog niet beschikbaar."); r.pack.files = r.pack.files.Where(f => !p.files.Any(x => x.path.Equals(f.path, StringComparison.OrdinalIgnoreCase))).Concat(p.files).ToArray(); r.pack.profile = p.id; return r; }
    /// <summary>
    /// Returns the first folder if it exists, otherwise the second, without checking that the
    /// second exists.
    /// </summary>
    public static string PlayerData(string root) { string p = Path.Combine(root, "PrismPlayerData"); return Directory.Exists(p) ? p : Path.Combine(root, "PrismData"); }

    /// <summary>
    /// The temporary file sits in the same directory, so Replace swaps it in and readers see either
    /// the old or the new content. The text is written as UTF-8 without a BOM.
    /// </summary>
    public static void AtomicText(string file, string text) { Directory.CreateDirectory(Path.GetDirectoryName(file)); string temporary = file + "." + Guid.NewGuid().ToString("N") + ".next"; File.WriteAllText(temporary, text, new UTF8Encoding(false)); Replace(temporary, file); }
    /// <summary>
    /// File.Replace needs an existing target, so a new target is moved into place instead.
    /// </summary>
    public static void Replace(string source, string target) { Directory.CreateDirectory(Path.GetDirectoryName(target)); if (File.Exists(target)) File.Replace(source, target, null); else File.Move(source, target); }
    /// <summary>
    /// A missing, unreadable or non-numeric file gives 0, which lets any sequence of at least 1
    /// through.
    /// </summary>
    public static int MinimumSequence() { try { return int.Parse(File.ReadAllText(Path.Combine(Root, "Updates", "sequence.txt"))); } catch { return 0; } }
    /// <summary>
    /// This sets TLS 1.2 for the whole process. The text is verified against the stored minimum
    /// before anything is cached. The channel copy is written before sequence.txt, so later runs
    /// reject older envelopes.
    /// </summary>
    public static async Task<string> FetchEnvelope() { ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12; using (LimitedClient client = new LimitedClient()) { client.Headers[HttpRequestHeader.UserAgent] = "SollaVan/" + Version; byte[] data = await client.DownloadDataTaskAsync(ChannelUrl + "?v=" + Version); if (data.Length > 700000) throw new Exception("Releasebericht is te groot."); string text = Encoding.UTF8.GetString(data); Release r = Verify(text, MinimumSequence(), true); AtomicText(Path.Combine(Root, "Updates", "channel-stable.json"), text); AtomicText(Path.Combine(Root, "Updates", "sequence.txt"), r.sequence.ToString()); return text; } }
    /// <summary>
    /// The cached copy is verified again, dates included, so an expired cache throws rather than
    /// returning null.
    /// </summary>
    public static string CachedEnvelope() { string p = Path.Combine(Root, "Updates", "channel-stable.json"); if (!File.Exists(p)) return null; string text = File.ReadAllText(p); Verify(text, MinimumSequence(), true); return text; }

    /// <summary>
    /// Uses WMI to find java or javaw processes whose command line contains the instance path,
    /// compared in lowercase with backslashes. The InvalidOperationException is rethrown as is. If
    /// the query fails for any other reason, any running javaw process blocks the update, whatever
    /// instance it belongs to.
    /// </summary>
    public static void EnsureStopped(string instance) {
        string root = Path.GetFullPath(instance).TrimEnd('\\', '/').ToLowerInvariant();
        try { using (System.Management.ManagementObjectSearcher searcher = new System.Management.ManagementObjectSearcher("SELECT ProcessId,CommandLine FROM Win32_Process WHERE Name='java.exe' OR Name='javaw.exe'"))
            foreach (System.Management.ManagementObject o in searcher.Get()) { string cmd = Convert.ToString(o["CommandLine"]).Replace('/', '\\').ToLowerInvariant(); if (cmd.Contains(root.Replace('/', '\\'))) throw new InvalidOperationException("Sluit dit Minecraft-spel eerst af. Je spel wordt tijdens het spelen niet bijgewerkt."); }
        } catch (InvalidOperationException) { throw; } catch { if (Process.GetProcessesByName("javaw").Length > 0) throw new Exception("Kan niet controleren of Minecraft nog draait. Sluit het spel en probeer opnieuw."); }
    }
    /// <summary>
    /// Allows only the two top-level metadata files or "minecraft/" followed by a SafePath path.
    /// Substring(10) strips that prefix.
    /// </summary>
    static string MetadataPath(string value) { if (value == "mmc-pack.json" || value == ".hive-managed.json") return value; if (value.StartsWith("minecraft/", StringComparison.Ordinal)) { SafePath(value.Substring(10)); return value; } throw new Exception("Onbekend beheerd updatepad."); }
    static void Copy(string from, string to) { Directory.CreateDirectory(Path.GetDirectoryName(to)); File.Copy(from, to, true); }
    /// <summary>
    /// Returns at once if there is no journal. The backup name must match the rollback pattern,
    /// which keeps it inside the instance. In phase "applying", each affected path that existed is
    /// restored from the backup, and each path that did not exist is deleted. Any other phase just
    /// removes the journal. If a backup is missing, the method throws before the journal is
    /// deleted, so recovery can run again.
    /// </summary>
    public static void Recover(string instance) { string journal = Path.Combine(instance, ".hive-update-journal.json"); if (!File.Exists(journal)) return; EnsureStopped(instance); UpdateJournal j = Json.Deserialize<UpdateJournal>(File.ReadAllText(journal)); if (j.schema != 1 || !Regex.IsMatch(j.backup ?? "", @"^\.hive-rollback-[a-f0-9]{32}$")) throw new Exception("Het updateherstel moet worden gecontroleerd."); if (j.phase == "applying") { if (j.affected == null || j.existed == null || j.affected.Length > 400) throw new Exception("Herstelgegevens ontbreken."); HashSet<string> existed = new HashSet<string>(j.existed, StringComparer.OrdinalIgnoreCase); foreach (string x in j.affected) { MetadataPath(x); string t = Under(instance, x); if (existed.Contains(x)) { string b = Under(Path.Combine(instance, j.backup), x); if (!File.Exists(b)) throw new Exception("Een reservekopie ontbreekt. Er is niets verwijderd."); Copy(b, t); } else if (File.Exists(t)) File.Delete(t); } } File.Delete(journal); }

    /// <summary>
    /// download receives a URL, a destination, the expected SHA-256 and a display label. When fault
    /// is not null, it is called with named checkpoints. status receives progress messages.
    /// </summary>
    public static async Task InstallPack(string instance, Release release, string baselineDir, Func<string,string,string,string,Task> download, Action<string> status, Action<string> fault) {
        // Recover runs first, so an earlier interrupted install is undone before a new one starts.
        // owned collects the files a previous install placed, which this install may replace or
        // delete. They come from .hive-managed.json, or, for a 1.0.0 marker, from the hash-checked
        // baseline archive's mod jars plus the mods in pack-lock.json. One Guid names both the
        // stage folder and the rollback folder.
        EnsureStopped(instance); Recover(instance); PackRelease p = release.pack; Directory.CreateDirectory(instance); string id=Guid.NewGuid().ToString("N"), stage=Path.Combine(instance,".hive-stage-"+id), rollback=".hive-rollback-"+id, backup=Path.Combine(instance,rollback), journalPath=Path.Combine(instance, ".hive-update-journal.json"), statePath=Path.Combine(instance, ".hive-managed.json"); string oldProfile = null; HashSet<string>owned=new HashSet<string>(StringComparer.OrdinalIgnoreCase); if (File.Exists(statePath)) { ManagedState old = Json.Deserialize<ManagedState>(File.ReadAllText(statePath)); oldProfile = old.profile; if (old.schema!=1 || old.files==null || old.files.Length>400) throw new Exception("Onbekende vorige modinstallatie."); foreach(string x in old.files){ MetadataPath(x); owned.Add(x);} } else if (File.Exists(Path.Combine(instance,"minecraft",".hive-pack-1.0.0"))) { string originalOverrides=Path.Combine(baselineDir,"HIVE-Adventure-Overrides-1.0.0.zip"); if (Sha(originalOverrides)!="b6826a0577d56982023d90475ceb33dcc0abb9eb4288128ea9ce51bc5ca65352") throw new Exception("De basis voor je bestaande modinstallatie klopt niet."); using(ZipArchive oldArchive=ZipFile.OpenRead(originalOverrides)) foreach(ZipArchiveEntry e in oldArchive.Entries)if(e.FullName.StartsWith("mods/") && e.FullName.EndsWith(".jar")) owned.Add("minecraft/"+SafePath(e.FullName)); var package=(Dictionary<string,object>)Json.DeserializeObject(File.ReadAllText(Path.Combine(baselineDir,"pack-lock.json"))); foreach (object o in (object[])package["mods"]) { string file=(string)((Dictionary<string,object>)o)["file"]; SafePath(file); if(file.Contains("/")||!file.EndsWith(".jar")) throw new Exception("Onbekende oude mod."); owned.Add("minecraft/mods/"+file); } }
        // The archive is cached under its hash, so the same overrides can be reused across
        // installs.
        string archive = Path.Combine(Root, "Cache", "overrides-" + p.overridesSha256 + ".zip");
        // Managed and preset paths go into the new state's file list, and the next install treats
        // them as owned. Default files are not recorded.
        HashSet<string> targeted = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        List<string> staged = new List<string>();
        // true only from when the journal is written until it is committed. The catch uses it to
        // decide whether to roll back.
        bool applying=false;
        try {
            Directory.CreateDirectory(stage);
            await download(p.overridesUrl, archive, p.overridesSha256, "HIVE-mods " + p.version);
            using (ZipArchive zip = ZipFile.OpenRead(archive)) {
                // Limits the archive to 400 entries and a declared uncompressed total of 100000000
                // bytes.
                if(zip.Entries.Count>400 || zip.Entries.Sum(e=>e.Length)>100000000) throw new Exception("Het modarchief is te groot.");
                foreach (PackFile f in p.files) {
                    string relative = "minecraft/" + f.path, target = Under(instance, relative), temporary = Under(stage, relative);
                    if (f.mode=="managed" || f.mode=="preset") targeted.Add(relative);
                    // Default files, and preset files under an unchanged profile, are left as the
                    // player edited them once they exist. Nothing is staged for them, so they are
                    // not overwritten. A default file that a previous install owned is staged, as
                    // it is deleted below.
                    if (((f.mode=="default" && !owned.Contains(relative)) || (f.mode=="preset" && oldProfile==p.profile)) && File.Exists(target)) continue;
                    // An unchanged file is copied, not moved, so the live file stays in place
                    // until the swap.
                    if (File.Exists(target) && Sha(target) == f.sha256) { Copy(target, temporary); }
                    else {
                        // A mod or shader whose name matches a player's own file, one not owned,
                        // stops the install instead of overwriting that file.
                        if((f.path.StartsWith("mods/")||f.path.StartsWith("shaderpacks/")) && File.Exists(target) && !owned.Contains(relative)) throw new Exception("Een eigen mod gebruikt dezelfde bestandsnaam: "+Path.GetFileName(f.path)+". Bewaar die onder een andere naam.");
                        if (!string.IsNullOrEmpty(f.url)) await download(f.url, temporary, f.sha256, Path.GetFileName(f.path));
                        else {
                            // The entry's declared length must match the release before the entry
                            // is extracted.
                            ZipArchiveEntry entry=zip.GetEntry(f.entry); if(entry==null || entry.Length!=f.bytes)throw new Exception("Er ontbreekt een HIVE-bestand."); Directory.CreateDirectory(Path.GetDirectoryName(temporary)); entry.ExtractToFile(temporary,true);
                        }
                    }
                    // Size and hash are checked again for every staged file, whether it was
                    // copied, downloaded or extracted.
                    if (new FileInfo(temporary).Length != f.bytes || Sha(temporary) != f.sha256) throw new Exception("Een modbestand is beschadigd: " + Path.GetFileName(f.path));
                    staged.Add(relative);
                }
            }
            if(fault!=null)fault("downloaded");
            // Checked again because downloads can take long enough for the game to be started.
            EnsureStopped(instance); status("Alle mods gecontroleerd. HIVE wordt veilig bijgewerkt…");
            // Records the game version and the loader version as the instance's two components.
            object[] packComponents=new object[]{new{uid="net.minecraft",version=p.minecraft},new{uid="net.fabricmc.fabric-loader",version=p.fabric}};
            AtomicText(Path.Combine(stage,"mmc-pack.json"),Json.Serialize(new{formatVersion=1,components=packComponents}));
            // The new state lists the targeted paths, which become the next install's owned set.
            AtomicText(Path.Combine(stage,".hive-managed.json"),Json.Serialize(new ManagedState { sequence=release.sequence, version=p.version, minecraft=p.minecraft, fabric=p.fabric, profile=p.profile, files=targeted.ToArray()}));
            staged.Add("mmc-pack.json"); staged.Add(".hive-managed.json");
            // Affected paths are the previously owned paths plus the staged ones. Each is backed
            // up if it currently exists.
            string[] affected = owned.Union(staged, StringComparer.OrdinalIgnoreCase).ToArray();
            // Backups are made before the journal is written. existed tells Recover which paths to
            // restore and which to delete.
            List<string> existed=new List<string>(); foreach(string x in affected){MetadataPath(x);string current=Under(instance,x); if(File.Exists(current)){Copy(current,Under(backup,x));existed.Add(x);}}
            // The journal is written atomically before any live file changes, so from here on
            // Recover can undo the install.
            AtomicText(journalPath, Json.Serialize(new UpdateJournal { phase="applying", backup=rollback, affected=affected, existed=existed.ToArray()})); applying=true;
            if(fault!=null)fault("journal");
            // Removes previously owned files the new release no longer targets, such as a dropped
            // mod. Copies remain in the backup.
            foreach(string x in owned.Except(targeted, StringComparer.OrdinalIgnoreCase)) if (File.Exists(Under(instance,x))) File.Delete(Under(instance,x));
            int first=0;foreach(string x in staged){Replace(Under(stage,x),Under(instance,x));if(fault!=null&&first++==0)fault("first-file");}
            // applying is cleared here, so a later failure during status or cleanup does not roll
            // back a completed install.
            AtomicText(journalPath, Json.Serialize(new UpdateJournal { phase="committed", backup=rollback, affected=affected, existed=existed.ToArray()})); File.Delete(journalPath); applying=false;
            status("HIVE Adventure " + p.version + " staat klaar. Je eigen werelden en extra mods zijn bewaard.");
            // Keep the latest generations only.
            foreach(string old in Directory.GetDirectories(instance,".hive-rollback-*").OrderByDescending(d=>Directory.GetCreationTimeUtc(d)).Skip(2)) DeleteOwned(old,".hive-rollback-");
        } catch { if(applying) Recover(instance); throw; } finally { DeleteOwned(stage,".hive-stage-"); }
    }
    /// <summary>
    /// Deletes only a folder named with the prefix plus 32 hex characters, the Guid "N" format used
    /// above, that is not a reparse point. Any other folder is left alone without an error. If
    /// anything inside is a reparse point, it throws before the recursive delete runs.
    /// </summary>
    public static void DeleteOwned(string dir, string prefix) { if (!Directory.Exists(dir)) return; if (!Regex.IsMatch(Path.GetFileName(dir), "^" + Regex.Escape(prefix) + "[a-f0-9]{32}$") || (File.GetAttributes(dir) & FileAttributes.ReparsePoint) != 0) return; foreach(string child in Directory.GetFileSystemEntries(dir,"*",SearchOption.AllDirectories)) if((File.GetAttributes(child)&FileAttributes.ReparsePoint)!=0) throw new Exception("Reservekopie bevat een gekoppelde map."); Directory.Delete(dir,true); }
}
}
