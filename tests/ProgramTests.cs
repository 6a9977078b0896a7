/*
 * Drives the built launcher and updater end to end. Run starts an executable under mono with its
 * own XDG_DATA_HOME, polls until a named output file appears and returns its text for the test to
 * check. Other tests build Launcher forms in this process and reach their controls by grid
 * position through Panel and Quality, so they break if the launcher's table layout changes.
 * Updates.Root, PATH and XDG_DATA_HOME are process-wide, and the assembly attribute runs all tests
 * one at a time so they don't collide.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using SollaVan;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// The programs as their users start them under Xvfb: mono SollaVan.exe / HIVE-Updater.exe with a
// temp XDG_DATA_HOME (Mono's LocalApplicationData) each, and the launcher window in this process.
public class ProgramTests {
 /// <summary>
 /// Folder of the test assembly: the executables under test and prismlauncher.exe are taken from
 /// here, and some check modes write their files into it.
 /// </summary>
 internal static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;
 /// <summary>
 /// Each name gets a space and 32 hex digits, so every path built on it must be quoted on a command
 /// line, as Run and the tests do.
 /// </summary>
 internal static string Temp(string name) { string d = Path.Combine(Path.GetTempPath(), name + " " + Guid.NewGuid().ToString("N")); Directory.CreateDirectory(d); return d; }

 /// <summary>Starts a program under mono, waits until it has written the file, then ends it.</summary>
 internal static string Run(string exe, string args, string data, string file) {
  // Without this delete, a file left by an earlier run would end the wait loop at once.
  if (File.Exists(file)) File.Delete(file);
  // Only the executable path is quoted here, so callers quote any argument of their own that may
  // hold a space.
  var psi = new ProcessStartInfo("mono", "\"" + Path.Combine(Bin, exe) + "\" " + args) { UseShellExecute = false };
  // Gives each run its own data folder, so runs can't see each other's settings or installs.
  psi.EnvironmentVariables["XDG_DATA_HOME"] = data;
  using (Process p = Process.Start(psi)) {
   // Polls every 100 ms, up to 900 times (about 90 s), until the file exists and is non-empty. It
   // stops early only if the process exited without creating the file; an empty file left after
   // exit waits out the full time.
   for (int i = 0; i < 900 && !(File.Exists(file) && new FileInfo(file).Length > 0); i++) { if (p.HasExited && !File.Exists(file)) break; Thread.Sleep(100); }
   // The loop only saw a non-zero length, so this pause lets the writer finish before the text is
   // read.
   Thread.Sleep(300);
   // Programs that keep running, such as one with a window, are killed once their file is there.
   if (!p.HasExited) p.Kill();
  }
  Assert.True(File.Exists(file), exe + " " + args + " wrote no " + file);
  return File.ReadAllText(file);
 }

 [Fact]
 public void VersionLayoutAndThemeChecks() {
  // --version writes to a fixed name in the system temp folder, not under the data folder.
  Assert.StartsWith("1.3.0", Run("SollaVan.exe", "--version", Temp("data"), Path.Combine(Path.GetTempPath(), "sollavan-launcher-version.txt")));
  // Each entry of the array needs a width and an ok flag; widths must be 740, 960 and 1280 in that
  // order.
  string json = Run("SollaVan.exe", "--layout-check", Temp("data"), Path.Combine(Bin, "layout-check.json"));
  var points = Updates.Json.Deserialize<System.Collections.Generic.Dictionary<string, object>[]>(json);
  Assert.Equal(new[] { 740, 960, 1280 }, points.Select(p => (int)p["width"]));
  Assert.All(points, p => Assert.True((bool)p["ok"], json));
  // Only that the PNG is written and non-empty is checked, not its pixels.
  Run("SollaVan.exe", "--theme-check", Temp("data"), Path.Combine(Bin, "theme-preview.png"));
 }

 /// <summary>The launcher's lower panel: choices, buttons and the status line.</summary>
 static TableLayoutPanel Panel(Launcher form) { return (TableLayoutPanel)((TableLayoutPanel)form.Controls[0]).GetControlFromPosition(0, 1); }
 /// <summary>
 /// Row 2 of the lower panel is a nested table whose cell at column 1, row 0 is the quality box.
 /// </summary>
 static ComboBox Quality(Launcher form) { return (ComboBox)((TableLayoutPanel)Panel(form).GetControlFromPosition(0, 2)).GetControlFromPosition(1, 0); }

 [Fact]
 public void BeeldChoiceIsSavedAndReadBack() {
  // The Launcher runs in this process, so it uses this process's XDG_DATA_HOME rather than one set
  // by Run.
  string data = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
  Assert.False(string.IsNullOrEmpty(data), "run the tests with the README's command, which sets XDG_DATA_HOME to a temp folder");
  string file = Path.Combine(data, "SollaVan", "beeldkeuze.txt");
  // Choosing the "Mooi" item must write its index, 1, to beeldkeuze.txt by the time the form is
  // disposed.
  using (var form = new Launcher(true)) { var quality = Quality(form); quality.SelectedIndex = quality.FindString("Mooi"); }
  Assert.Equal("1", File.ReadAllText(file));
  using (var form = new Launcher(true)) Assert.StartsWith("Mooi", Quality(form).Text);
  // An index the box doesn't have must fall back to the "Snel" choice instead of failing.
  File.WriteAllText(file, "7");
  using (var form = new Launcher(true)) Assert.StartsWith("Snel", Quality(form).Text);
 }

 [Fact]
 public void StartChecksForUpdatesAndStaysUsableOffline() {
  // An empty root folder; with false the launcher checks for updates at start, and the test
  // expects that check to fail without blocking play.
  Updates.Root = Temp("root");
  using (var form = new Launcher(false)) {
   form.Show();
   var panel = Panel(form); var status = panel.GetControlFromPosition(0, 4);
   var play = ((TableLayoutPanel)panel.GetControlFromPosition(0, 3)).GetControlFromPosition(0, 0);
   // The form lives on the test thread, so DoEvents pumps its messages every 50 ms, up to 600
   // times (30 s), until play is enabled and the status reports the update check.
   for (int i = 0; i < 600 && !(play.Enabled && status.Text.StartsWith("Updatecontrole")); i++) { Application.DoEvents(); Thread.Sleep(50); }
   Assert.Equal("Updatecontrole tijdelijk niet bereikbaar. Je bestaande HIVE-installatie blijft beschikbaar.", status.Text);
   Assert.True(play.Enabled);
  }
 }

 [Fact]
 public void CommunityOpensThePageInTheBrowser() {
  // Mono hands a URL to xdg-open: one on PATH that writes down what it was given stands in here.
  string bin = Path.Combine(Path.GetTempPath(), "xdg-" + Guid.NewGuid().ToString("N")), opened = Path.Combine(bin, "opened.txt");
  // The script writes its arguments to opened.txt; echo adds the trailing newline the assertion
  // expects.
  Directory.CreateDirectory(bin); File.WriteAllText(Path.Combine(bin, "xdg-open"), "#!/bin/sh\necho \"$@\" > \"" + opened + "\"\n");
  // Without the execute bit the shell won't run the script from PATH.
  Process.Start("chmod", "+x \"" + Path.Combine(bin, "xdg-open") + "\"").WaitForExit();
  // Prepending puts this xdg-open ahead of any other; the change lasts for the rest of the test
  // process.
  Environment.SetEnvironmentVariable("PATH", bin + ":" + Environment.GetEnvironmentVariable("PATH"));
  using (var form = new Launcher(true)) {
   form.Show();
   ((Button)((TableLayoutPanel)Panel(form).GetControlFromPosition(0, 3)).GetControlFromPosition(2, 0)).PerformClick();
  }
  // The URL is opened by a separate process, so this waits up to 10 s for its file.
  for (int i = 0; i < 100 && !File.Exists(opened); i++) Thread.Sleep(100);
  Assert.Equal("https://launcher-portal.example/minecraft/community\n", File.ReadAllText(opened));
 }

 [Fact]
 public void PrepareOpensPrismOnTheAdventureInstance() {
  string data = Temp("data"), root = Path.Combine(data, "SollaVan"), java = Path.Combine(root, "Java", "jdk-25.0.4.1+1", "bin", "javaw.exe");
  // The copied prismlauncher.exe appends each call's arguments to prism-calls.log beside itself;
  // that log is the file Run waits for.
  Directory.CreateDirectory(Path.Combine(root, "Prism")); File.Copy(Path.Combine(Bin, "prismlauncher.exe"), Path.Combine(root, "Prism", "prismlauncher.exe"));
  Directory.CreateDirectory(Path.GetDirectoryName(java)); File.WriteAllText(java, "stand-in");
  string instance = Path.Combine(root, "PrismData", "instances", "HIVE-Adventure");
  // The instance already carries a .hive-pack-1.0.0 marker; with it, --prepare is expected to lead
  // straight to one call that shows the instance.
  Directory.CreateDirectory(Path.Combine(instance, "minecraft")); File.WriteAllText(Path.Combine(instance, "minecraft", ".hive-pack-1.0.0"), "HIVE Adventure Pack 1.0.0");
  string log = Run("SollaVan.exe", "--prepare", data, Path.Combine(root, "Prism", "prism-calls.log"));
  // The data path holds a space, so it appears quoted in the log, followed by --show and the
  // instance name.
  Assert.Equal("-d \"" + Path.Combine(root, "PrismData") + "\" --show HIVE-Adventure\n", log);
  Assert.Contains("JavaPath=" + java + "\n", File.ReadAllText(Path.Combine(instance, "instance.cfg")));
  Assert.Contains("net.fabricmc.fabric-loader", File.ReadAllText(Path.Combine(instance, "mmc-pack.json")));
 }

 /// <summary>
 /// Runs the updater on one job file and returns the error text of the result JSON, which must
 /// report ok as false.
 /// </summary>
 static string UpdaterError(string data, string job) {
  string json = Run("HIVE-Updater.exe", "\"" + job + "\"", data, Path.Combine(data, "SollaVan", "Updates", "last-app-update.json"));
  var result = Updates.Json.Deserialize<System.Collections.Generic.Dictionary<string, object>>(json);
  Assert.False((bool)result["ok"]);
  return (string)result["error"];
 }

 [Fact]
 public void UpdaterRefusesMisplacedJobsAndUnsignedReleases() {
  // With no arguments the updater must exit within 10 s; its exit code isn't checked.
  using (Process none = Process.Start(new ProcessStartInfo("mono", "\"" + Path.Combine(Bin, "HIVE-Updater.exe") + "\"") { UseShellExecute = false })) Assert.True(none.WaitForExit(10000));
  string data = Temp("data"), updates = Path.Combine(data, "SollaVan", "Updates"); Directory.CreateDirectory(updates);
  string envelope = Path.Combine(updates, "channel-stable.json");
  // The signature is all zero bytes, so this envelope can't pass verification.
  File.WriteAllText(envelope, Updates.Json.Serialize(new SignedRelease { payload = Convert.ToBase64String(new byte[] { 123, 125 }), signature = Convert.ToBase64String(new byte[384]) }));
  string text = Updates.Json.Serialize(new UpdateJob { envelope = envelope, installedDir = Bin, installer = Path.Combine(updates, "setup-1.4.0.exe") });
  // The same job text in a file outside the Updates folder must be refused before its envelope is
  // read.
  string misplaced = Path.Combine(data, "job-" + Guid.NewGuid().ToString("N") + ".json"); File.WriteAllText(misplaced, text);
  Assert.Equal("Ongeldige updateopdracht.", UpdaterError(data, misplaced));
  // Inside the Updates folder the job gets past placement and fails on the signature instead.
  string job = Path.Combine(updates, "job-" + Guid.NewGuid().ToString("N") + ".json"); File.WriteAllText(job, text);
  Assert.Equal("De digitale handtekening van de update klopt niet.", UpdaterError(data, job));
 }
}
