/*
 * Builds the launcher window that gets a game instance ready and starts it. On first show it
 * checks for a newer release through Updates. If one is found, it can hand off to a copied updater
 * process and close. The play and settings buttons both run Launch, which downloads and
 * hash-checks the Prism and Java archives into a per-user folder, extracts them, writes instance
 * files, installs the pack and starts Prism. The active flag keeps these async flows from
 * overlapping and keeps the controls disabled while one runs. currentRelease, filled by
 * RefreshRelease, decides which pack installer Launch uses.
 */
using System;
using System.Diagnostics;
using System.Windows.Forms;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;

namespace SollaVan {
 public class Launcher : Form {
  /// <summary>
  /// Pinned archive addresses and their expected SHA-256 values. Download compares the downloaded
  /// file against these and throws on a mismatch, so the archive is never extracted.
  /// </summary>
  const string PrismUrl="https://github.com/PrismLauncher/PrismLauncher/releases/download/11.1.1/PrismLauncher-Windows-MinGW-w64-Portable-11.1.1.zip";
  const string PrismHash="05841d0b3bfc0a8212658457cc6035e1c29cd7ffae919464e874e384cbe8d062";
  const string JavaUrl="https://github.com/adoptium/temurin25-binaries/releases/download/jdk-25.0.4.1%2B1/OpenJDK25U-jdk_x64_windows_hotspot_25.0.4.1_1.zip";
  const string JavaHash="00c847d804f4a78e9f04f2683faf14fed898535b177b7fc704486cb0284e9283";
  /// <summary>
  /// Per-user working folder holding the Prism, Java and Cache subfolders and the saved
  /// picture-quality choice.
  /// </summary>
  static string root=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"SollaVan");
  Label status;ProgressBar progress;Button play;Button settings;bool active=false;PrivateFontCollection fonts=new PrivateFontCollection();
  ComboBox mode;ComboBox quality;
  string appDir=AppDomain.CurrentDomain.BaseDirectory;
  /// <summary>
  /// currentRelease stays null when no release could be verified, which makes InstallCurrentPack
  /// fall back to InstallAdventure. closingForUpdate keeps Launch's finally block from re-enabling
  /// controls after the form closed for an update. qaMode is true whenever Main received any
  /// argument.
  /// </summary>
  Release currentRelease; string currentEnvelope; bool closingForUpdate; bool qaMode;
  /// <summary>
  /// Falls back to bold Segoe UI when bungee.ttf was not loaded; the caller owns the returned Font
  /// and must dispose it.
  /// </summary>
  Font GameFont(float size){return fonts.Families.Length>0?new Font(fonts.Families[0],size,FontStyle.Regular):new Font("Segoe UI",size,FontStyle.Bold);}
  Button GameButton(string text,Color color){return new PixelButton{Text=text,BackColor=color,ForeColor=Color.White,Font=GameFont(11),FlatStyle=FlatStyle.Flat,Cursor=Cursors.Hand};}
  public Launcher(bool testMode){
   qaMode=testMode;
   Text="SollaVan — Adventure Launcher";AutoScaleDimensions=new SizeF(96,96);AutoScaleMode=AutoScaleMode.Dpi;Font=new Font("Segoe UI",10);ClientSize=new Size(940,700);
   MinimumSize=new Size(740,580);BackColor=Color.FromArgb(32,54,30);ForeColor=Color.FromArgb(65,46,26);
   StartPosition=FormStartPosition.CenterScreen;DoubleBuffered=true;
   // The font is added only if the file exists, so GameFont must cope with an empty collection;
   // the collection is disposed with the form.
   string bungee=Path.Combine(appDir,"assets","bungee.ttf");if(File.Exists(bungee))fonts.AddFontFile(bungee);
   var outer=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=1,RowCount=3,Padding=new Padding(16),BackColor=BackColor};
   outer.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100f));outer.RowStyles.Add(new RowStyle(SizeType.Percent,100f));
   outer.RowStyles.Add(new RowStyle(SizeType.AutoSize));outer.RowStyles.Add(new RowStyle(SizeType.AutoSize));Controls.Add(outer);
   var hero=new HeroPanel(this,Path.Combine(appDir,"assets","hive-hero.png")){Dock=DockStyle.Fill,Margin=new Padding(0,0,0,12),MinimumSize=new Size(0,150)};
   outer.Controls.Add(hero,0,0);
   var panel=new TableLayoutPanel{Dock=DockStyle.Fill,AutoSize=true,AutoSizeMode=AutoSizeMode.GrowAndShrink,ColumnCount=1,RowCount=6,Padding=new Padding(20,16,20,14),Margin=new Padding(0),BackColor=Color.FromArgb(255,245,219),BorderStyle=BorderStyle.FixedSingle};
   panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100f));for(int i=0;i<6;i++)panel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
   outer.Controls.Add(panel,0,1);
   var prompt=new GlyphLabel{Text="KLAAR VOOR JOUW AVONTUUR?",Font=GameFont(12),AutoSize=true,Dock=DockStyle.Top,Margin=new Padding(0,0,0,9),ForeColor=Color.FromArgb(100,68,32)};panel.Controls.Add(prompt,0,0);
   mode=new ComboBox{DropDownStyle=ComboBoxStyle.DropDownList,FlatStyle=FlatStyle.Flat,Font=new Font("Segoe UI",11)};
   mode.Items.AddRange(new object[]{"HIVE Adventure — alles staat klaar (aanbevolen)","HIVE Survival — spelen zonder clientmods"});mode.SelectedIndex=0;
   mode.Dock=DockStyle.Top;mode.Margin=new Padding(0,0,0,15);panel.Controls.Add(mode,0,1);
   var graphicsRow=new TableLayoutPanel{Dock=DockStyle.Top,AutoSize=true,ColumnCount=2,Margin=new Padding(0,0,0,12)};
   graphicsRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,75));graphicsRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100f));
   graphicsRow.Controls.Add(new Label{Text="Beeld",AutoSize=true,Anchor=AnchorStyles.Left},0,0);
   quality=new ComboBox{DropDownStyle=ComboBoxStyle.DropDownList,Font=new Font("Segoe UI",10),Dock=DockStyle.Fill};
   // The saved index from beeldkeuze.txt is restored here; ReadQuality returns 0 for a missing or
   // out-of-range value, so SelectedIndex is always valid.
   quality.Items.AddRange(new object[]{"Snel — soepel spelen (aanbevolen)","Mooi — zon, schaduw en glanzend water","Extra effecten — Mooi + meer deeltjes"});quality.SelectedIndex=ReadQuality();
   // Each change is written at once. The folder is created first because root may not exist yet on
   // a first run.
   quality.SelectedIndexChanged+=(s,e2)=>{Directory.CreateDirectory(root);Updates.AtomicText(Path.Combine(root,"beeldkeuze.txt"),quality.SelectedIndex.ToString());};
   graphicsRow.Controls.Add(quality,1,0);panel.Controls.Add(graphicsRow,0,2);
   var actions=new TableLayoutPanel{Dock=DockStyle.Top,ColumnCount=3,RowCount=1,AutoSize=true,Margin=new Padding(0,0,0,12)};
   actions.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,44));actions.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,30));actions.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,26));
   actions.RowStyles.Add(new RowStyle(SizeType.Absolute,52));panel.Controls.Add(actions,0,3);
   play=GameButton("▶  SPEEL HIVE",Color.FromArgb(42,156,27));
   // Play passes true, so Prism joins the server directly; settings passes false and only shows
   // the instance.
   play.Dock=DockStyle.Fill;play.Margin=new Padding(0,0,10,0);play.Click+=async (s,e2)=>await Launch(true);actions.Controls.Add(play,0,0);
   settings=GameButton("INSTELLINGEN",Color.FromArgb(139,88,44));
   settings.Dock=DockStyle.Fill;settings.Margin=new Padding(0,0,10,0);settings.Click+=async (s,e2)=>await Launch(false);actions.Controls.Add(settings,1,0);
   var community=GameButton("COMMUNITY",Color.FromArgb(175,126,31));
   community.Dock=DockStyle.Fill;community.Margin=new Padding(0);community.Click+=(s,e2)=>OpenUrl("https://launcher-portal.example/minecraft/community");actions.Controls.Add(community,2,0);
   status=new Label{Dock=DockStyle.Top,Height=42,Margin=new Padding(0,0,0,3),Font=new Font("Segoe UI",9),ForeColor=Color.FromArgb(91,76,52),
    Text="Klik op SPEEL HIVE. De eerste keer meld je je één keer aan bij Microsoft. Daarna ga je direct naar HIVE."};
   panel.Controls.Add(status,0,4);
   progress=new ProgressBar{Dock=DockStyle.Top,Height=9,Margin=new Padding(0,4,0,0),Visible=false};panel.Controls.Add(progress,0,5);
   var legal=new Label{Dock=DockStyle.Top,AutoSize=true,Margin=new Padding(3,12,3,0),Font=new Font("Segoe UI",8),ForeColor=Color.FromArgb(237,226,197),Text="HIVE Launcher 1.3.0  ·  Automatische updates  ·  H = HIVE-tools  ·  V = voicechat\nEigen Minecraft Java-licentie vereist. Onafhankelijke HIVE-community."};
   outer.Controls.Add(legal,0,2);
   // Closing is refused while a download or check runs. RefreshRelease clears active before
   // calling Close, so an update hand-off is not blocked here.
   FormClosing+=(s,e)=>{if(active){e.Cancel=true;MessageBox.Show("Wacht tot de download en controle klaar zijn.","SollaVan");}};
   Disposed+=(s,e)=>fonts.Dispose();
  }
  protected override void OnShown(EventArgs e){base.OnShown(e);
   var work=Screen.FromControl(this).WorkingArea;
   // The target size is the design size times DPI scale, clamped to the working area minus a
   // 32-pixel margin. At 144 DPI, scale is 1.5, so the window asks for 1440×1110 and shrinks if
   // the screen is smaller.
   float scale;using(Graphics g=CreateGraphics())scale=g.DpiY/96f;int w=Math.Min((int)(960f*scale),work.Width-32),h=Math.Min((int)(740f*scale),work.Height-32);
   MinimumSize=new Size(Math.Min((int)(740f*scale),w),Math.Min((int)(570f*scale),h));
   Size=new Size(w,h);Location=new Point(work.Left+(work.Width-Width)/2,work.Top+(work.Height-Height)/2);
   // BeginInvoke queues the update check to run after Shown handling finishes, so the window is
   // drawn first; test modes skip it.
   if(!qaMode)BeginInvoke(new Action(async()=>await StartupUpdates()));}
  sealed class GlyphLabel : Control {
   public GlyphLabel(){SetStyle(ControlStyles.UserPaint|ControlStyles.SupportsTransparentBackColor|ControlStyles.OptimizedDoubleBuffer,true);BackColor=Color.Transparent;}
   public override Size GetPreferredSize(Size proposed){
    // The em size in pixels is points×DPI/72, so 12 pt at 96 DPI gives 16 px. The path bounds plus
    // small padding become the preferred size.
    using(Graphics g=CreateGraphics())using(GraphicsPath path=new GraphicsPath()){path.AddString(Text,Font.FontFamily,(int)Font.Style,Font.SizeInPoints*g.DpiY/72f,PointF.Empty,StringFormat.GenericTypographic);
    RectangleF b=path.GetBounds();return new Size((int)Math.Ceiling(b.Width)+2,(int)Math.Ceiling(b.Height)+8);}}
   protected override void OnPaint(PaintEventArgs e){Glyph(e.Graphics,Text,Font,new RectangleF(0,2,Width,Math.Max(1,Height-4)),ForeColor,false);}
  }
  /// <summary>
  /// Draws text as a filled path fitted into box. The scale is clamped at 1, so text shrinks to fit
  /// but never grows: a 200-pixel-wide path in a 100-pixel box is drawn at 0.5. Vertical position
  /// is always centred; horizontal only when centered is true. Empty text or a box under one pixel
  /// draws nothing.
  /// </summary>
  static void Glyph(Graphics g,string text,Font font,RectangleF box,Color color,bool centered){
   if(string.IsNullOrEmpty(text)||box.Width<1||box.Height<1)return;
   using(GraphicsPath path=new GraphicsPath()){
    path.AddString(text,font.FontFamily,(int)font.Style,font.SizeInPoints*g.DpiY/72f,PointF.Empty,StringFormat.GenericTypographic);
    RectangleF b=path.GetBounds();if(b.Width<=0||b.Height<=0)return;
    float scale=Math.Min(1f,Math.Min(box.Width/b.Width,box.Height/b.Height));
    using(Matrix m=new Matrix()){
     // Append order matters: first move the path's bounds to the origin, then scale, then shift
     // into the box. Scaling before the first translation would also scale the offset.
     m.Translate(-b.Left,-b.Top,MatrixOrder.Append);m.Scale(scale,scale,MatrixOrder.Append);
     m.Translate(box.Left+(centered?(box.Width-b.Width*scale)/2f:0),box.Top+(box.Height-b.Height*scale)/2f,MatrixOrder.Append);
     path.Transform(m);}
    g.SmoothingMode=SmoothingMode.AntiAlias;using(SolidBrush brush=new SolidBrush(color)){g.FillPath(brush,path);}
   }
  }
  sealed class HeroPanel : Panel {
   readonly Launcher owner;Image scene;
   public HeroPanel(Launcher owner,string path){this.owner=owner;DoubleBuffered=true;BackColor=Color.FromArgb(59,92,49);
    if(File.Exists(path))scene=Image.FromFile(path);}
   protected override void OnPaint(PaintEventArgs e){
    base.OnPaint(e);var g=e.Graphics;float scale=g.DpiY/96f;
    // Cover scaling: the larger ratio fills the panel and centring crops the overflow. A 1600×900
    // image in an 800×600 panel uses 0.667, drawn 1067×600 starting at x = −133.
    if(scene!=null){float fill=Math.Max((float)Width/scene.Width,(float)Height/scene.Height);float dw=scene.Width*fill,dh=scene.Height*fill;g.DrawImage(scene,(Width-dw)/2,(Height-dh)/2,dw,dh);}
    // At 90 degrees the gradient runs top to bottom, darkening the top (alpha 60) more than the
    // bottom (alpha 12).
    using(var shade=new LinearGradientBrush(ClientRectangle,Color.FromArgb(60,10,24,15),Color.FromArgb(12,10,24,15),90f))g.FillRectangle(shade,ClientRectangle);
    float pad=18*scale;
    using(Font pixel=owner.GameFont(18))Glyph(g,"SOLLAVAN",pixel,new RectangleF(pad,pad,Width-pad*2,28*scale),Color.FromArgb(255,222,61),false);
    // The headline sits at 38% of the width and height. Each line's height is capped at 18% of the
    // panel so both lines fit on short panels.
    float textX=Width*0.38f,textW=Width-textX-pad,textY=Height*0.38f;
    float textH=Math.Min(42*scale,Height*0.18f);
    using(Font big=owner.GameFont(25)){
     // The dark, offset shadow copies are painted first so the white and yellow text lands on top
     // of them.
     Glyph(g,"JOUW AVONTUUR",big,new RectangleF(textX+3*scale,textY+4*scale,textW,textH),Color.FromArgb(205,18,33,22),false);
     Glyph(g,"BEGINT HIER.",big,new RectangleF(textX+3*scale,textY+textH+15*scale,textW,textH),Color.FromArgb(205,18,33,22),false);
     Glyph(g,"JOUW AVONTUUR",big,new RectangleF(textX,textY,textW,textH),Color.White,false);
     Glyph(g,"BEGINT HIER.",big,new RectangleF(textX,textY+textH+11*scale,textW,textH),Color.FromArgb(255,218,51),false);
    }
    using(Pen pen=new Pen(Color.FromArgb(174,124,57),2*scale)) g.DrawRectangle(pen,1,1,Width-3,Height-3);
   }
   protected override void Dispose(bool disposing){if(disposing&&scene!=null){scene.Dispose();scene=null;}base.Dispose(disposing);}
  }
  sealed class PixelButton : Button {
   protected override void OnPaint(PaintEventArgs e){
    // A disabled button is painted in a fixed grey whatever its BackColor, which is how the locked
    // state shows during work.
    Color fill=Enabled?BackColor:Color.FromArgb(119,128,102);e.Graphics.Clear(fill);float scale=e.Graphics.DpiY/96f;
    using(Pen black=new Pen(Color.FromArgb(65,45,22),2*scale))e.Graphics.DrawRectangle(black,1,1,Width-3,Height-3);
    using(Pen highlight=new Pen(Color.FromArgb(185,255,250,212),2*scale))e.Graphics.DrawLine(highlight,4*scale,4*scale,Width-5*scale,4*scale);
    using(Pen shade=new Pen(Color.FromArgb(95,25,37,20),3*scale))e.Graphics.DrawLine(shade,4*scale,Height-5*scale,Width-5*scale,Height-5*scale);
    Glyph(e.Graphics,Text,Font,new RectangleF(10*scale,8*scale,Math.Max(1,Width-20*scale),Math.Max(1,Height-16*scale)),ForeColor,true);
    // The focus rectangle uses fixed pixel insets, unlike the DPI-scaled borders above.
    if(Focused)ControlPaint.DrawFocusRectangle(e.Graphics,new Rectangle(7,7,Width-14,Height-14));
   }
  }
  void Status(string s){status.Text=s;}
  /// <summary>
  /// Returns false only after starting the updater and closing the form; every other path returns
  /// true, including when no release could be verified. A failed network fetch or verification
  /// falls back to the cached envelope. If that also fails, currentRelease is null and the existing
  /// install is used.
  /// </summary>
  async Task<bool> RefreshRelease(bool allowAppUpdate){
   try{
    currentEnvelope=await Updates.FetchEnvelope();
    currentRelease=Updates.Verify(currentEnvelope,Updates.MinimumSequence(),true);
   }catch{
    try{
     currentEnvelope=Updates.CachedEnvelope();
     currentRelease=currentEnvelope==null?null:Updates.Verify(currentEnvelope,Updates.MinimumSequence(),true);
    }catch{currentRelease=null;}
    if(currentRelease==null){
     status.Text="Updatecontrole tijdelijk niet bereikbaar. Je bestaande HIVE-installatie blijft beschikbaar.";return true;
    }
   }
   // System.Version compares numerically, so 1.10.0 counts as newer than 1.9.0. A malformed
   // version string throws to the caller's catch.
   if(allowAppUpdate&&new Version(currentRelease.client.version)>new Version(Updates.Version)){
    status.Text="Nieuwe HIVE-launcher gevonden: "+currentRelease.client.version+". Downloaden…";
    string updates=Path.Combine(Updates.Root,"Updates");string setup=Path.Combine(updates,"setup-"+currentRelease.client.version+".exe");
    await Download(currentRelease.client.url,setup,currentRelease.client.sha256,"HIVE Launcher "+currentRelease.client.version);
    // The size check follows Download's hash check, so the setup must match both the expected hash
    // and the expected byte count.
    if(new FileInfo(setup).Length!=currentRelease.client.bytes)throw new Exception("De setup heeft niet de verwachte grootte.");
    // The updater runs from a uniquely named copy in the Updates folder rather than from appDir.
    string copy=Path.Combine(updates,"updater-"+Guid.NewGuid().ToString("N")+".exe");File.Copy(Path.Combine(appDir,"HIVE-Updater.exe"),copy);
    string jobPath=Path.Combine(updates,"job-"+Guid.NewGuid().ToString("N")+".json");
    // The job records this process's id, the install folder, the hash of the current executable
    // and the paths the updater is given. It is written atomically before the updater starts.
    var job=new UpdateJob{parentPid=Process.GetCurrentProcess().Id,installedDir=appDir,oldHash=Updates.Sha(Path.Combine(appDir,"SollaVan.exe")),
     envelope=Path.Combine(updates,"channel-stable.json"),installer=setup};
    Updates.AtomicText(jobPath,Updates.Json.Serialize(job));
    var psi=new ProcessStartInfo(copy,"\""+jobPath+"\""){UseShellExecute=true,WorkingDirectory=updates};Process.Start(psi);
    // active is cleared before Close so FormClosing does not cancel. closingForUpdate keeps
    // Launch's finally from touching the controls afterwards.
    status.Text="De launcher start na de update vanzelf opnieuw.";closingForUpdate=true;active=false;Close();return false;
   }
   status.Text="Launcher is bijgewerkt · HIVE Adventure "+currentRelease.pack.version+" · Minecraft "+currentRelease.pack.minecraft+
    ". Mods worden vóór het spelen gecontroleerd.";
   return true;
  }
  /// <summary>
  /// Errors here only change the status text and never show a dialog. The finally block checks
  /// IsDisposed because an update hand-off may already have closed the form.
  /// </summary>
  async Task StartupUpdates(){
   if(active||qaMode)return;
   active=true;mode.Enabled=quality.Enabled=settings.Enabled=play.Enabled=false;progress.Visible=true;
   try{
    try{await RefreshRelease(true);}catch(Exception ex){status.Text="Update uitgesteld: "+ex.Message;}
   }
   finally{active=false;if(!IsDisposed){play.Enabled=settings.Enabled=mode.Enabled=quality.Enabled=true;progress.Visible=false;}}
  }
  /// <summary>
  /// Without a verified release, the pack comes from the files bundled in appDir instead.
  /// </summary>
  async Task InstallCurrentPack(string instance){
   if(currentRelease==null){await InstallAdventure(instance);return;}
   await Updates.InstallPack(instance,Updates.SelectProfile(currentRelease,QualityId()),appDir,
    Download,Status,null);
  }
  /// <summary>
  /// Any read or parse failure, or a value outside 0–2, yields 0, the fast profile.
  /// </summary>
  static int ReadQuality(){try{int q=int.Parse(File.ReadAllText(Path.Combine(root,"beeldkeuze.txt")));return q>=0&&q<3?q:0;}catch{return 0;}}
  /// <summary>
  /// Index 1 maps to pretty, 2 to effects, and anything else to fast.
  /// </summary>
  string QualityId(){return quality.SelectedIndex==1?"pretty":quality.SelectedIndex==2?"effects":"fast";}
  // Mono 6.8's shell execute finds xdg-open but never starts it, so on Linux the URL goes to
  // xdg-open directly.
  static void OpenUrl(string url){Process.Start(Environment.OSVersion.Platform==PlatformID.Unix?new ProcessStartInfo("xdg-open",url):new ProcessStartInfo(url){UseShellExecute=true});}
  /// <summary>
  /// Returns at once when the target already matches the expected hash. Otherwise it downloads to a
  /// .partial file and hashes it. The partial file is moved into place only on a match, so the
  /// target never holds unchecked content.
  /// </summary>
  async Task Download(string url,string file,string expected,string label){
   if(File.Exists(file) && await Task.Run(()=>Updates.Sha(file))==expected)return;
   status.Text="Downloaden: "+label+"…";progress.Value=0;Directory.CreateDirectory(Path.GetDirectoryName(file));
   // This sets the protocol process-wide, affecting every later ServicePointManager connection
   // too.
   string partial=file+".partial";ServicePointManager.SecurityProtocol=SecurityProtocolType.Tls12;
   using(var client=new WebClient()){client.Headers[HttpRequestHeader.UserAgent]="SollaVan/1.2";
    client.DownloadProgressChanged+=(s,e)=>{progress.Value=Math.Max(0,Math.Min(100,e.ProgressPercentage));
     // Progress is clamped to the bar's 0–100 range; received bytes are shown in whole megabytes
     // (1048576 bytes each).
     status.Text="Downloaden: "+label+" · "+e.ProgressPercentage+"% ("+(e.BytesReceived/1048576L)+" MB)";};
    await client.DownloadFileTaskAsync(new Uri(url),partial);
   }
   status.Text="Controleren: "+label+"…";
   string actual=await Task.Run(()=>Updates.Sha(partial));
   // On a mismatch only the partial file is removed; an older file at the target path stays
   // untouched.
   if(actual!=expected){File.Delete(partial);throw new Exception(label+" verification failed. Please try again.");}
   // The existing file is deleted first because File.Move fails when the destination exists.
   if(File.Exists(file))File.Delete(file);File.Move(partial,file);
  }
  /// <summary>
  /// Each entry is resolved to a full path and must start with the destination plus a separator.
  /// The trailing separator stops a sibling folder with the same prefix, such as Java2 next to
  /// Java, from passing. Names ending in a slash become folders, and existing files are
  /// overwritten.
  /// </summary>
  static void ExtractSafe(string zip,string dest){
   string full=Path.GetFullPath(dest)+Path.DirectorySeparatorChar;Directory.CreateDirectory(full);
   using(ZipArchive a=ZipFile.OpenRead(zip))foreach(ZipArchiveEntry e in a.Entries){
    string target=Path.GetFullPath(Path.Combine(full,e.FullName));
    if(!target.StartsWith(full,StringComparison.OrdinalIgnoreCase))throw new Exception("Unsafe archive path");
    if(e.FullName.EndsWith("/") || e.FullName.EndsWith("\\")) Directory.CreateDirectory(target);
    else {Directory.CreateDirectory(Path.GetDirectoryName(target));e.ExtractToFile(target,true);}
   }
  }
  /// <summary>
  /// The bundled overrides zip is hash-checked and extracted only while the marker file is absent.
  /// Mods are processed every time, but Download skips those already matching. The marker is
  /// written only after every mod succeeds, so a failure repeats extraction on the next run.
  /// </summary>
  async Task InstallAdventure(string instance){
   string manifestPath=Path.Combine(appDir,"pack-lock.json");string overrides=Path.Combine(appDir,"HIVE-Adventure-Overrides-1.0.0.zip");
   var manifest=(Dictionary<string,object>)new JavaScriptSerializer().DeserializeObject(File.ReadAllText(manifestPath));
   string game=Path.Combine(instance,"minecraft");Directory.CreateDirectory(game);
   string marker=Path.Combine(game,".hive-pack-1.0.0");
   if(!File.Exists(marker)){
    if(Updates.Sha(overrides)!="b6826a0577d56982023d90475ceb33dcc0abb9eb4288128ea9ce51bc5ca65352")throw new Exception("HIVE modpack verification failed.");
    await Task.Run(()=>ExtractSafe(overrides,game));
   }
   // The casts throw if the manifest lacks a mods array or has entries of another shape; Launch
   // catches that.
   int current=0;object[] mods=(object[])manifest["mods"];
   foreach(object o in mods){
    var m=(Dictionary<string,object>)o;string file=(string)m["file"];string url=(string)m["url"];string sha=(string)m["sha256"];
    Uri uri=new Uri(url);
    // Each entry must be a bare .jar file name, an https address on the one allowed host and a
    // 64-character hash. The first bad entry throws, but mods already downloaded stay in place.
    if(Path.GetFileName(file)!=file||!file.EndsWith(".jar")||uri.Scheme!="https"||uri.Host!="cdn.modrinth.com"||sha.Length!=64)throw new Exception("Invalid publisher manifest.");
    current++;
    await Download(url,Path.Combine(game,"mods",file),sha,(string)m["name"]+" ("+current+"/"+mods.Length+")");
   }
   File.WriteAllText(marker,"HIVE Adventure Pack 1.0.0",new System.Text.UTF8Encoding(false));
  }
  /// <summary>
  /// Runs the whole preparation on the UI thread with awaits. active blocks a second click, and the
  /// controls stay disabled until the finally block.
  /// </summary>
  async Task Launch(bool join){
   if(active)return;
   bool adv=mode.SelectedIndex==0;
   active=true;play.Enabled=false;settings.Enabled=false;mode.Enabled=quality.Enabled=false;progress.Visible=true;
   try{
    Directory.CreateDirectory(root);
    // False means the updater took over and the form is closing, so nothing else may run.
    if(!await RefreshRelease(true))return;
    string prismDir=Path.Combine(root,"Prism"),javaDir=Path.Combine(root,"Java");
    string prismExe=Path.Combine(prismDir,"prismlauncher.exe"),javaExe=Path.Combine(javaDir,"jdk-25.0.4.1+1","bin","javaw.exe");
    // Each archive is downloaded only when its executable is missing. A cached zip in Cache is
    // reused if its hash still matches, and the executable is checked again after extraction.
    if(!File.Exists(prismExe)){string zip=Path.Combine(root,"Cache","prism-11.1.1.zip");await Download(PrismUrl,zip,PrismHash,"Prism Launcher (42 MB)");
     status.Text="Prism Launcher wordt klaargezet…";await Task.Run(()=>ExtractSafe(zip,prismDir));
     if(!File.Exists(prismExe))throw new Exception("Prism executable not found after extraction.");}
    if(!File.Exists(javaExe)){string zip=Path.Combine(root,"Cache","java-25.zip");await Download(JavaUrl,zip,JavaHash,"Java 25 (135 MB)");
     status.Text="Java wordt klaargezet…";await Task.Run(()=>ExtractSafe(zip,javaDir));
     if(!File.Exists(javaExe))throw new Exception("Java runtime not found after extraction.");}
    string data=Updates.PlayerData(root);
    string instance=Path.Combine(data,"instances",adv?"HIVE-Adventure":"HIVE-Survival");Directory.CreateDirectory(instance);
    string cfg=Path.Combine(instance,"instance.cfg");
    // Config and pack files are written only when absent, so later edits made in Prism survive.
    // Memory is set to 512–4096 MB with this Java runtime.
    if(!File.Exists(cfg))File.WriteAllText(cfg,"[General]\nname=HIVE "+(adv?"Adventure":"Survival")+
     "\nInstanceType=OneSix\nOverrideMemory=true\nMinMemAlloc=512\nMaxMemAlloc=4096\nOverrideJavaLocation=true\nJavaPath="+javaExe.Replace('\\','/')+"\nJavaVersion=25.0.4\nJavaArchitecture=64\n",new System.Text.UTF8Encoding(false));
    string pack=Path.Combine(instance,"mmc-pack.json");
    // Only the adventure mode adds the loader component next to the game component.
    if(!File.Exists(pack))File.WriteAllText(pack,"{\"formatVersion\":1,\"components\":[{\"uid\":\"net.minecraft\",\"version\":\"26.3\"}"+
     (adv?",{\"uid\":\"net.fabricmc.fabric-loader\",\"version\":\"0.20.1\"}":"")+"]}",new System.Text.UTF8Encoding(false));
    if(adv)
     await InstallCurrentPack(instance);
    else if(currentRelease!=null){
     Updates.EnsureStopped(instance);Updates.Recover(instance);
     Updates.AtomicText(pack,new JavaScriptSerializer().Serialize(new{formatVersion=1,
      components=new[]{new{uid="net.minecraft",version=currentRelease.pack.minecraft}}}));
    }
    // With join, Prism launches the instance and connects to the server; without it, Prism only
    // shows the instance. The data folder is quoted because it can contain spaces.
    string args="-d \""+data+"\""+(join?" -l "+(adv?"HIVE-Adventure":"HIVE-Survival")+" -s launcher-portal.example:25565":" --show "+(adv?"HIVE-Adventure":"HIVE-Survival"));
    var psi=new ProcessStartInfo(prismExe,args);psi.WorkingDirectory=prismDir;psi.UseShellExecute=true;Process.Start(psi);progress.Value=100;
    status.Text=join?"Minecraft wordt geopend. Meld je de eerste keer aan met je eigen Microsoft-spelaccount. Daarna kom je meteen op HIVE.":
     "Instellingen geopend. Je kunt je account, mods en alle beeldinstellingen zelf aanpassen.";
   }catch(Exception ex){status.Text="Het klaarmaken is onderbroken. Je kunt het opnieuw proberen.";
    MessageBox.Show(ex.Message,"SollaVan",MessageBoxButtons.OK,MessageBoxIcon.Warning);
   }finally{active=false;if(!IsDisposed && !closingForUpdate){play.Enabled=true;settings.Enabled=true;mode.Enabled=quality.Enabled=true;progress.Visible=false;}}
  }
  /// <summary>
  /// --version writes version text to the temp folder and exits without a window. Any argument sets
  /// testMode, which disables the startup update check. --prepare runs Launch(false) once the form
  /// is shown.
  /// </summary>
  [STAThread] static void Main(string[] args){
   if(args.Length>0 && args[0]=="--version"){File.WriteAllText(Path.Combine(Path.GetTempPath(),"sollavan-launcher-version.txt"),Updates.Version+"\nMinecraft 26.3\nPrism 11.1.1\nJava 25");return;}
    Application.EnableVisualStyles();Application.SetCompatibleTextRenderingDefault(false);
    var form=new Launcher(args.Length>0);
    if(args.Length>0&&args[0]=="--prepare")form.Shown+=async (s,e)=>await form.Launch(false);
    // After a 500 ms delay, the window is resized to three sizes. Each layout is checked, a
    // screenshot is saved per size and a JSON summary is written, then the form closes.
    if(args.Length>0&&args[0]=="--layout-check")form.Shown+=(s,e)=>{
     var timer=new Timer{Interval=500};
     timer.Tick+=(s2,e2)=>{
      timer.Stop();var points=new List<object>();
      Size[] sizes={new Size(740,570),new Size(960,740),new Size(1280,900)};
      foreach(Size size in sizes){
       form.Size=size;form.PerformLayout();Application.DoEvents();
       var outer=(TableLayoutPanel)form.Controls[0];var panel=(TableLayoutPanel)outer.GetControlFromPosition(0,1);
       var prompt=panel.GetControlFromPosition(0,0);var mode=panel.GetControlFromPosition(0,1);var actions=panel.GetControlFromPosition(0,3);
       // A size passes when prompt, mode and actions do not overlap vertically, the panel fits
       // inside the outer padding, and play is wider than 160 and settings wider than 120 pixels.
       bool ok=prompt.Bottom<=mode.Top&&mode.Bottom<=actions.Top&&panel.Bottom<=outer.ClientSize.Height-outer.Padding.Bottom&&form.play.Width>160&&form.settings.Width>120;
       points.Add(new{width=size.Width,height=size.Height,ok=ok,prompt=prompt.Bottom,mode=mode.Top,modeBottom=mode.Bottom,actions=actions.Top});
       using(Bitmap p=new Bitmap(form.Width,form.Height)){form.DrawToBitmap(p,new Rectangle(0,0,form.Width,form.Height));p.Save(Path.Combine(form.appDir,"layout-"+size.Width+".png"));}
      }
      File.WriteAllText(Path.Combine(form.appDir,"layout-check.json"),new JavaScriptSerializer().Serialize(points));form.Close();};
     timer.Start();
    };
    // After the same delay, one screenshot of the current window is saved, then the form closes.
    if(args.Length>0&&args[0]=="--theme-check")form.Shown+=(s,e)=>{
     var timer=new Timer{Interval=500};
     timer.Tick+=(s2,e2)=>{
      timer.Stop();
      using(Bitmap preview=new Bitmap(form.Width,form.Height))
       {form.DrawToBitmap(preview,new Rectangle(0,0,form.Width,form.Height));preview.Save(Path.Combine(form.appDir,"theme-preview.png"));}
      form.Close();
     };
     timer.Start();
    };
    Application.Run(form);
  }
 }
}
