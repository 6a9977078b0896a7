/*
 * Runs as its own small window that applies one launcher update job, named by the single
 * command-line argument, once the window is shown. Apply checks the job file's name and location,
 * passes the release envelope to Updates.Verify, and confirms the current launcher and the staged
 * installer by hash and size. It then waits for the parent launcher to exit, backs up the install
 * folder, runs the installer silently and checks the new executable's hash. The result goes to
 * last-app-update.json; on failure the backup is copied back over the install folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace SollaVan {
 /// <summary>
 /// Read from the job file; oldHash must equal Updates.Sha of the currently installed SollaVan.exe.
 /// </summary>
 public sealed class UpdateJob { public int parentPid; public string installedDir, envelope, installer, oldHash; }
 public sealed class Updater : Form {
  Label message = new Label { Dock = DockStyle.Fill, Padding = new Padding(24), Text = "HIVE wordt bijgewerkt. Je Minecraft-werelden blijven bewaard.", Font = new System.Drawing.Font("Segoe UI", 12), ForeColor = System.Drawing.Color.FromArgb(255,243,213) };
  public Updater(string file) {
   Text = "SollaVan — Update"; ClientSize = new System.Drawing.Size(520,135); BackColor = System.Drawing.Color.FromArgb(32,54,30); StartPosition = FormStartPosition.CenterScreen; FormBorderStyle = FormBorderStyle.FixedDialog; ControlBox = false; Controls.Add(message);
   // Starting Apply on Shown lets the window appear first; the awaits keep it responsive during
   // the long waits.
   Shown += async (s,e) => { await Apply(file); };
  }
  /// <summary>
  /// Recursive copy that overwrites existing files and throws on any reparse-point file or folder,
  /// so links are never followed; a throw leaves the target partly copied.
  /// </summary>
  static void CopyTree(string from,string to){ Directory.CreateDirectory(to); foreach(var f in Directory.GetFiles(from)){ if(File.GetAttributes(f).HasFlag(FileAttributes.ReparsePoint)) throw new Exception("Gekoppeld installatiebestand."); File.Copy(f,Path.Combine(to,Path.GetFileName(f)),true);} foreach(var d in Directory.GetDirectories(from)){ if(File.GetAttributes(d).HasFlag(FileAttributes.ReparsePoint)) throw new Exception("Gekoppelde installatiemap."); CopyTree(d,Path.Combine(to,Path.GetFileName(d)));}}
  async Task Apply(string jobFile) {
   // rollback becomes true just before the installer starts; restored turns false only if copying
   // the backup back fails, and it decides whether the backup is deleted.
   string install=null, backup=null; bool rollback=false, restored=true;
   try {
   string jobName=Path.GetFileName(jobFile);
   // The name must be "job-" plus 32 lowercase hex digits and ".json", and its full path must
   // equal that name under Root\Updates, so a job file anywhere else is refused.
   if(!System.Text.RegularExpressions.Regex.IsMatch(jobName??"","^job-[a-f0-9]{32}\\.json$") || Path.GetFullPath(jobFile)!=Updates.Under(Path.Combine(Updates.Root,"Updates"),jobName)) throw new Exception("Ongeldige updateopdracht.");
   UpdateJob job=Updates.Json.Deserialize<UpdateJob>(File.ReadAllText(jobFile)); var release=Updates.Verify(File.ReadAllText(job.envelope),Updates.MinimumSequence(),true);
   // The folder is appended to the installer's /D= argument without quotes, so quotes and line
   // breaks are refused.
   install=Path.GetFullPath(job.installedDir); if(install.IndexOfAny(new[]{'"','\r','\n'})>=0) throw new Exception("Ongeldige installatiemap.");
   string expectedExe=Path.Combine(install,"SollaVan.exe"); if(Updates.Sha(expectedExe)!=job.oldHash) throw new Exception("De launcher is ondertussen gewijzigd.");
   string expectedInstaller=Updates.Under(Path.Combine(Updates.Root,"Updates"),"setup-"+release.client.version+".exe");
   if(Path.GetFullPath(job.installer)!=expectedInstaller || Updates.Sha(expectedInstaller)!=release.client.sha256 || new FileInfo(expectedInstaller).Length!=release.client.bytes) throw new Exception("De setupcontrole is mislukt.");
   // An ArgumentException here means no process has that id, so the launcher has already exited
   // and the wait is skipped.
   try { var parent=Process.GetProcessById(job.parentPid); try { if(!string.Equals(parent.MainModule.FileName,expectedExe,StringComparison.OrdinalIgnoreCase)) throw new Exception("De update hoort niet bij deze launcher."); if(!await Task.Run(()=>parent.WaitForExit(30000))) throw new Exception("Sluit de HIVE-launcher om de update af te ronden."); } finally { parent.Dispose(); } } catch(ArgumentException) {}
   // If this copy fails, rollback is still false, so nothing is copied back and the partial backup
   // is deleted at the end.
   backup=Path.Combine(Updates.Root,"Updates",$"app-backup-{Guid.NewGuid():N}"); await Task.Run(()=>CopyTree(install,backup)); message.Text="De nieuwe HIVE-launcher wordt geïnstalleerd…";
   rollback=true; var setup=Process.Start(new ProcessStartInfo(expectedInstaller,"/S /D="+install){UseShellExecute=false,CreateNoWindow=true});
   // The installer gets 180 seconds; after that it is killed and waited on before the error is
   // raised.
   using(setup) { if(!await Task.Run(()=>setup.WaitForExit(180000))) { setup.Kill(); setup.WaitForExit(); throw new Exception("De installatie duurde langer dan verwacht en is gestopt."); } if(setup.ExitCode!=0) throw new Exception("De installatie kon niet worden afgerond."); }
   if(Updates.Sha(expectedExe)!=release.client.executableSha256) throw new Exception("De geïnstalleerde launcher is niet de verwachte versie.");
   Updates.AtomicText(Path.Combine(Updates.Root,"Updates","last-app-update.json"),Updates.Json.Serialize(new {ok=true,target=release.client.version,sequence=release.sequence,appliedAt=DateTime.UtcNow.ToString("o")}));
   // The job file is removed only after success, so a failed job stays on disk.
   File.Delete(jobFile); var psi=new ProcessStartInfo(expectedExe); psi.WorkingDirectory=install; psi.UseShellExecute=true; Process.Start(psi); Close();
   }
   catch(Exception ex) { if(rollback && backup!=null && Directory.Exists(backup)) { try { CopyTree(backup,install); } catch { restored=false; } } Updates.AtomicText(Path.Combine(Updates.Root,"Updates","last-app-update.json"), Updates.Json.Serialize(new { ok=false, error=ex.Message, checkedAt=DateTime.UtcNow.ToString("o") })); message.Text=restored?"De update is onderbroken. De vorige versie blijft bewaard.":"De update is onderbroken en de vorige versie kon niet worden teruggezet."; ControlBox=true; MessageBox.Show(ex.Message,"SollaVan Update",MessageBoxButtons.OK,MessageBoxIcon.Warning); Close(); }
   // The backup is kept only when it could not be copied back.
   if(restored && backup!=null) try { Updates.DeleteOwned(backup,"app-backup-"); } catch {}
  }
  /// <summary>
  /// Any argument count other than one exits without showing a window.
  /// </summary>
  [STAThread] static void Main(string[] args) { if(args.Length!=1)return; Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false); Application.Run(new Updater(args[0])); }
 }
}
