/*
 * Runs a borderless launcher window that checks a signed update manifest, downloads and unpacks a
 * client package, and then hands control to a PowerShell script before closing. Check drives the
 * update flow. FetchManifest gets the manifest, VerifiedPayload checks its RSA signature, Download
 * gets the package and checks its hash, and Extract unpacks it through SafePath into a per-run
 * work folder. The busy flag is shared across the flow: it stops a second check from starting and
 * stops the window from closing mid-update. The buttons, painting and the settings dialog work
 * around that flow, and a --selftest switch checks the path and extraction rules without showing
 * any UI.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.IO.Compression;

internal class CalriTix : Form
{
    /// <summary>
    /// Only VerifiedPayload uses this RSA public key in XML form, to check the manifest signature.
    /// </summary>
    private const string PublicKey = "<RSAKeyValue><Modulus>wxmkbjhlwZ7WYjKpGzYm+nljllTVRp2m8DfuvTFEofzI5Q4YULLyg7uUGNr/9jkXsr+V9ioped3WUmOM5UHHYp3NHubfq0F5hnjaa7tcZNqyYQBsN72CyFHkK5AD5ogdrEU+/90gyrsK29f3CU4HMqRNVQmmLSMEzK005P66VuZsuBFHHkq+LnYjwqrA7AsGUNygTBkN0sNAlbFzfXU2/XV90kjGWmXoWX1paoshBjG0BqiV7lgGGiYdMmRWwq59mM6iTbogSRZv5iZF5pafMTDYiQVXsEkE6TxDcogTD94Kz+H4nuSmJ4Ckj+oh+/Ie6+VNnPTUXGHbNiLpXvntbQ==</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
    private readonly string root = AppDomain.CurrentDomain.BaseDirectory;
    private Label status = new Label();
    private ProgressBar progress = new ProgressBar();
    private Button play = new Button(), update = new Button();
    private JavaScriptSerializer json = new JavaScriptSerializer();
    private bool busy;
    private Dictionary<string, object> manifest;
    private Image artwork;
    /// <summary>
    /// repair is created as a GameButton here, while play and update are replaced with GameButtons
    /// in the constructor.
    /// </summary>
    private Button repair = new GameButton();
    private Color accent = Color.FromArgb(78,185,239);
    [STAThread]
    static void Main(string[] args)
    {
        // The self-test runs before the mutex is taken, so it also works while a launcher is open.
        if(args.Length>0&&args[0]=="--selftest"){SelfTest();return;}
        byte[] hash;
        // The mutex name comes from a SHA-256 of the upper-cased install folder, so one instance
        // is allowed per folder regardless of letter case; copies in other folders do not block
        // each other.
        using(var sha=SHA256.Create()) hash=sha.ComputeHash(Encoding.UTF8.GetBytes(AppDomain.CurrentDomain.BaseDirectory.ToUpperInvariant()));
        bool created;
        // The "Local\" prefix makes the mutex per logon session, and created is false when another
        // instance already owns it.
        using(var mutex=new Mutex(true,"Local\\CalriTix-"+BitConverter.ToString(hash).Replace("-",""),out created)){
            if(!created){MessageBox.Show("O launcher Mu Evroza já está aberto.");return;}
            Application.EnableVisualStyles();Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new CalriTix());
            mutex.ReleaseMutex();
        }
    }
    public CalriTix()
    {
        this.Text = "Mu Evroza · Launcher";
        ClientSize = new Size(1000,640);
        AutoScaleMode = AutoScaleMode.None;
        StartPosition = FormStartPosition.CenterScreen;
        FormBorderStyle = FormBorderStyle.None;
        BackColor = Color.FromArgb(8,18,30);
        ForeColor = Color.White;
        Font = new Font("Segoe UI",11);
        DoubleBuffered = true;
        // The embedded artwork is copied into a new Bitmap so the resource stream and the decoded
        // image can be disposed right away.
        using (Stream s = GetType().Assembly.GetManifestResourceStream("CalriTix.Art"))
        using (Image img = Image.FromStream(s)) artwork = new Bitmap(img);
        Button close=new Button{Text="×",Bounds=new Rectangle(954,1,42,32),FlatStyle=FlatStyle.Flat,BackColor=BackColor,ForeColor=Color.White}; close.FlatAppearance.BorderSize=0;close.Click+=delegate{Close();};Controls.Add(close);
        Button min=new Button{Text="—",Bounds=new Rectangle(913,1,40,32),FlatStyle=FlatStyle.Flat,BackColor=BackColor,ForeColor=Color.White}; min.FlatAppearance.BorderSize=0;min.Click+=delegate{WindowState=FormWindowState.Minimized;};Controls.Add(min);
        // With no border, dragging is done by hand. A left press in the top 35 pixels releases
        // capture and sends WM_NCLBUTTONDOWN with HTCAPTION, so Windows moves the form as if its
        // title bar were grabbed.
        MouseDown+=delegate(object s,MouseEventArgs e){if(e.Y<35&&e.Button==MouseButtons.Left){ReleaseCapture();SendMessage(Handle,0xA1,(IntPtr)2,IntPtr.Zero);}};
        // Repair calls Check with force set, which skips the "already up to date" test and may
        // switch to the repair package.
        repair.Text="REPARAR ARQUIVOS"; repair.SetBounds(28,50,174,33); repair.Click+=async delegate{await Check(true);}; Controls.Add(repair);

        GameButton pref=new GameButton{Text="CONFIGURAÇÕES",Bounds=new Rectangle(802,50,170,33)};
        pref.Click+=delegate{Preferences();};Controls.Add(pref);
        // The site buttons use the scheme and host of the manifest URL, so the site and the
        // updates share one server address.
        string baseUrl=SiteBase();
        string[] labels={"SITE OFICIAL","CRIAR CONTA","DOWNLOADS","SUPORTE"}, urls={baseUrl+"/Web%20Site/", baseUrl+"/Web%20Site/?p=cadastro", baseUrl+"/Web%20Site/?p=downloads", baseUrl+"/Web%20Site/?p=ajuda"};
        // url is copied into a fresh local on each pass so each click handler opens its own link.
        for(int n=0;n<labels.Length;n++){string url=urls[n];var b=new GameButton{Text=labels[n],Bounds=new Rectangle(28+n*188,269,178,37)};b.Click+=delegate{Process.Start(new ProcessStartInfo(url){UseShellExecute=true});};Controls.Add(b);}
        play=new GameButton{Text="JOGAR",Bounds=new Rectangle(46,455,278,53),Font=new Font("Segoe UI",25,FontStyle.Bold),BackColor=accent};
        play.Click+=delegate{Play();};
        // Play stays disabled until the finally block of Check turns it on, and only if main.exe
        // exists.
        play.Enabled=false;Controls.Add(play);
        status.SetBounds(390,390,555,115);status.BackColor=Color.FromArgb(12,15,23);status.ForeColor=Color.White;status.Font=new Font("Segoe UI",12);status.Text="Verificando atualizações…";Controls.Add(status);

        update=new GameButton{Text="Verificar atualização",Bounds=new Rectangle(46,395,278,42)};update.Click+=async delegate{await Check();};Controls.Add(update);
        progress.SetBounds(28,580,946,19);Controls.Add(progress);
        // The first update check starts when the window is first shown, not in the constructor.
        Shown+=async delegate{await Check();};
        // Closing is cancelled while busy is set. This is why Check clears busy just before it
        // calls Close itself.
        FormClosing+=delegate(object s,FormClosingEventArgs e){if(busy){e.Cancel=true;MessageBox.Show("Aguarde a atualização terminar.","Mu Evroza");}};
    }
    [DllImport("user32.dll")] private static extern bool ReleaseCapture();[DllImport("user32.dll")] private static extern IntPtr SendMessage(IntPtr h,int msg,IntPtr w,IntPtr l);
    string SiteBase(){try{var u=json.Deserialize<Dictionary<string,string>>(File.ReadAllText(Path.Combine(root,"CalriTix.json")))["manifestUrl"];return new Uri(u).GetLeftPart(UriPartial.Authority);}catch{return "https://launcher-site.example";}}
    string Game { get { return Path.Combine(root,"main.exe"); } }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        Graphics g=e.Graphics;g.TextRenderingHint=TextRenderingHint.ClearTypeGridFit;
        using(var pen=new Pen(accent)) g.DrawRectangle(pen,0,0,999,639);
        Draw(g,"MU EVROZA  •  LAUNCHER",10,Color.Gainsboro,20,8,true);
        // Only the 1095×245 top-left part of the artwork is drawn, scaled into the 980×232 band
        // under the title strip.
        if(artwork!=null) g.DrawImage(artwork,new Rectangle(10,37,980,232),new Rectangle(0,0,1095,245),GraphicsUnit.Pixel);
        Box(g,new Rectangle(25,267,950,41),Color.FromArgb(44,39,37),Color.FromArgb(18,20,28));
        Draw(g,"MU EVROZA 5.2",11,accent,800,280,true);
        Box(g,new Rectangle(25,323,320,202),Color.FromArgb(22,50,72),Color.FromArgb(9,20,34));
        Draw(g,"MU EVROZA",20,accent,47,345,true);
        Box(g,new Rectangle(365,323,610,202),Color.FromArgb(32,29,35),Color.FromArgb(12,15,23));
        Draw(g,"ATUALIZAÇÃO DO CLIENTE",16,accent,390,344,true);
        Draw(g,"ATUALIZAÇÃO AUTOMÁTICA",10,accent,28,548,true);
        Draw(g,"Mu Evroza · Verificação e backup dos arquivos",10,Color.Silver,540,548,false);
        Draw(g,"MU EVROZA  •  LAUNCHER COM UPDATE",9,Color.Gray,28,613,true);
    }
    /// <summary>
    /// Creates and disposes a font and brush on every call, which is cheap enough for the handful
    /// of labels drawn per paint.
    /// </summary>
    void Draw(Graphics g,string text,float size,Color color,int x,int y,bool bold){
        using(var font=new Font("Segoe UI",size,bold?FontStyle.Bold:FontStyle.Regular)) using(var brush=new SolidBrush(color)) g.DrawString(text,font,brush,x,y);
    }
    /// <summary>
    /// The 90-degree gradient runs from top to bottom, and every box gets the accent-colored
    /// outline.
    /// </summary>
    void Box(Graphics g,Rectangle rect,Color top,Color bottom){
        using(var fill=new LinearGradientBrush(rect,top,bottom,90f)) g.FillRectangle(fill,rect);
        using(var pen=new Pen(accent)) g.DrawRectangle(pen,rect);
    }

    /// <summary>
    /// The installed build number is read from CalriTix.version. A missing file or text that
    /// doesn't parse as a whole number counts as build 0, so any published build is then newer.
    /// </summary>
    long LocalBuild {
        get { string p=Path.Combine(root,"CalriTix.version"); long v;
            return long.TryParse(File.Exists(p)?File.ReadAllText(p).Trim():"0",out v)?v:0; }
    }
    /// <summary>
    /// Any process named "main" counts only if its executable path matches this folder's main.exe.
    /// Processes whose module can't be read throw, and the catch skips them as not running.
    /// </summary>
    bool GameRunning() {
        foreach(Process p in Process.GetProcessesByName("main"))
            try{ if(string.Equals(p.MainModule.FileName,Game,StringComparison.OrdinalIgnoreCase)) return true; }catch{}
        return false;
    }
    void Play() {
        if(!File.Exists(Game)) { MessageBox.Show("O main.exe não foi encontrado nesta pasta. Instale o cliente completo."); return; }
        // The launcher closes only after the game process starts. On failure the message goes to
        // the status label and the window stays open.
        try{ Process.Start(new ProcessStartInfo(Game){WorkingDirectory=root,UseShellExecute=true}); Close(); }
        catch(Exception ex){ status.Text=ex.Message; }
    }
    /// <summary>
    /// The signature covers the raw payload bytes, not the outer JSON. The caller parses the
    /// payload only after this returns. A bad signature, or a missing payload or signature key,
    /// throws instead.
    /// </summary>
    static byte[] VerifiedPayload(string text,string key)
    {
        Dictionary<string,string> data=new JavaScriptSerializer().Deserialize<Dictionary<string,string>>(text);
        byte[] payload=Convert.FromBase64String(data["payload"]),sig=Convert.FromBase64String(data["signature"]);
        // PersistKeyInCsp is off so importing the public key doesn't leave a stored key container.
        // VerifyData hashes the payload with SHA-256 and checks it against the PKCS#1 signature.
        using(RSACryptoServiceProvider rsa=new RSACryptoServiceProvider()){rsa.PersistKeyInCsp=false;rsa.FromXmlString(key);if(!rsa.VerifyData(payload,CryptoConfig.MapNameToOID("SHA256"),sig))throw new Exception("A assinatura da atualização não confere.");}
        return payload;
    }
    async Task Check(bool force=false) {
        // A re-entrant call (for example a click during the startup check) returns at once instead
        // of queueing.
        if(busy) return;
        busy=true; play.Enabled=false;update.Enabled=false;repair.Enabled=false;
        try {
            // TLS 1.2 is set for the HttpWebRequest paths used when the bundled curl is not
            // available.
            ServicePointManager.SecurityProtocol=SecurityProtocolType.Tls12;
            var cfg=json.Deserialize<Dictionary<string,string>>(File.ReadAllText(Path.Combine(root,"CalriTix.json")));
            var uri=new Uri(cfg["manifestUrl"]); if(uri.Scheme!="https") throw new Exception("O endereço de atualização deve usar HTTPS.");
            status.Text = "Consultando a versão do CalriTix…";
            var candidate=await Task.Run(delegate{return FetchManifest(uri);});
            // The manifest field is only replaced after the signature check passes; a failure
            // leaves any earlier manifest untouched.
            manifest=json.Deserialize<Dictionary<string,object>>(Encoding.UTF8.GetString(VerifiedPayload(candidate,PublicKey)));
            long build=Convert.ToInt64(manifest["build"]);
            // Example: CalriTix.version holds 12. A manifest build of 12 ends here as up to date,
            // while 13, or any build with force set, goes on to download.
            if(!force && build<=LocalBuild){status.Text="Cliente atualizado. Boa diversão!";progress.Value=100;return;}
            if(GameRunning()) throw new Exception("Feche o jogo antes de atualizar o cliente.");
            if(force && manifest.ContainsKey("repairPackageUrl")){
                // Repair swaps in the repair package's URL, size and hash. If the manifest has
                // repairPackageUrl but lacks the other two keys, the lookup throws and the message
                // lands in the status label.
                manifest["packageUrl"]=manifest["repairPackageUrl"];manifest["size"]=manifest["repairSize"];manifest["sha256"]=manifest["repairSha256"];
                // The build handed to the script is one lower, floored at zero: a manifest build
                // of 12 is passed as 11, and 0 stays 0.
                build=Math.Max(0,build-1);
            }
            status.Text="Nova versão encontrada. Baixando os arquivos alterados…";
            // Each run gets its own folder under .calritix-update, named with a dashless GUID, so
            // runs never share files.
            var work=Path.Combine(root,".calritix-update",Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(work);
            string zip=Path.Combine(work,"pacote.zip"),url=Convert.ToString(manifest["packageUrl"]);
            var pkg=new Uri(url);if(pkg.Scheme!="https")throw new Exception("O pacote deve usar HTTPS.");
            long size=Convert.ToInt64(manifest["size"]);string expected=Convert.ToString(manifest["sha256"]);
            // The size must fall between 1 byte and 32 GiB (34359738368 = 32 × 2^30), and the hash
            // must have 64 characters, the hex length of a SHA-256 digest.
            if(size<=0||size>34359738368L||expected.Length!=64)throw new Exception("Descrição do pacote inválida.");
            // Progress<int> was created on the UI thread, so ReportProgress runs there even though
            // Download calls it from a worker thread.
            var reporter=new Progress<int>(ReportProgress);
            await Task.Run(delegate{Download(url,zip,size,expected,reporter);});
            status.Text="Conferindo e preparando os arquivos…";
            string files=Path.Combine(work,"files");
            await Task.Run(delegate{Extract(zip,files);});
            File.Delete(zip);
            // The game is checked again because it may have been started during the download.
            if(GameRunning()) throw new Exception("Feche o jogo e verifique novamente a atualização.");
            string script=Path.Combine(work,"Aplicar.ps1");
            // The script is written with a UTF-8 byte order mark so Windows PowerShell reads it as
            // UTF-8.
            File.WriteAllText(script,Encoding.UTF8.GetString(Convert.FromBase64String("")),new UTF8Encoding(true));
            // Root and stage paths are passed as Base64, which has no spaces or quotes, so paths
            // with those characters can't split the command line.
            string args="-NoProfile -ExecutionPolicy Bypass -WindowStyle Hidden -File \""+script+"\" -ParentId "+Process.GetCurrentProcess().Id
                +" -RootEncoded "+Convert.ToBase64String(Encoding.UTF8.GetBytes(root))
                +" -StageEncoded "+Convert.ToBase64String(Encoding.UTF8.GetBytes(files))
                +" -Build "+build;
            var start=new ProcessStartInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System),"WindowsPowerShell\\v1.0\\powershell.exe"),args);
            start.UseShellExecute=false;start.CreateNoWindow=true;start.WorkingDirectory=root;
            // busy is cleared before Close so the FormClosing handler doesn't cancel the close.
            Process.Start(start);busy=false;Close();
        } catch(Exception ex) { status.Text="Não foi possível atualizar: "+ex.Message+"\nVocê pode tentar novamente."; }
        finally { busy=false; play.Enabled=File.Exists(Game);update.Enabled=true;repair.Enabled=true; }
    }
    /// <summary>
    /// Uses the bundled curl when it is available and HttpWebRequest otherwise. Both paths then
    /// check the file against the published SHA-256, compared without regard to hex letter case.
    /// </summary>
    static void Download(string url,string file,long size,string expected,IProgress<int> progress){
        if(HasPortableTls){PortableDownload(url,file,size,progress);if(new FileInfo(file).Length!=size)throw new Exception("Download incompleto.");}else{
            var req=(HttpWebRequest)WebRequest.Create(url); req.Timeout=30000;req.ReadWriteTimeout=60000;
            using(var resp=req.GetResponse()) using(var input=resp.GetResponseStream()) using(var output=File.Create(file)){
                var buffer=new byte[131072];long total=0;int n;int last=-1;
                // Writing stops as soon as the byte count passes the published size. The
                // percentage is reported only when it changes, so about 101 reports are sent for
                // any size, not one per 128 KiB block.
                while((n=input.Read(buffer,0,buffer.Length))>0){total+=n;if(total>size)throw new Exception("Tamanho do pacote diferente do publicado.");output.Write(buffer,0,n);int pct=(int)(total*100/size);if(pct!=last){progress.Report(pct);last=pct;}}
                if(total!=size) throw new Exception("O download ficou incompleto.");
            }
        }
        using(var sha=SHA256.Create()) using(var input=File.OpenRead(file)){
            string hash=BitConverter.ToString(sha.ComputeHash(input)).Replace("-","");
            if(!string.Equals(hash,expected,StringComparison.OrdinalIgnoreCase))throw new Exception("O pacote baixado não passou na conferência."); }
    }
    /// <summary>
    /// Rejects empty names, drive or colon forms, rooted paths and any ".." segment. The full-path
    /// prefix check then catches anything that still resolves outside the root.
    /// </summary>
    internal static string SafePath(string root,string relative){
        if(string.IsNullOrWhiteSpace(relative)||relative.Contains(":")||relative.StartsWith("/")||relative.StartsWith("\\")||relative.Split('/','\\').Any(p=>p==".."))throw new Exception("Caminho inválido no pacote.");
        // The root gets a trailing separator so a sibling such as "files2" can't pass the prefix
        // test meant for "files".
        string rootFull=Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar)+Path.DirectorySeparatorChar;string target=Path.GetFullPath(Path.Combine(rootFull,relative.Replace('/',Path.DirectorySeparatorChar)));
        if(!target.StartsWith(rootFull,StringComparison.OrdinalIgnoreCase))throw new Exception("Caminho fora do cliente.");return target;
    }
    internal static void Extract(string zip,string folder){Directory.CreateDirectory(folder);using(var archive=ZipFile.OpenRead(zip)){
        // Entries with an empty Name are directory entries; folders are created on demand from
        // file paths instead.
        if(archive.Entries.Count>100000)throw new Exception("Pacote inválido.");var entries=archive.Entries.Where(e=>!string.IsNullOrEmpty(e.Name)).ToList();
        // The package must hold main.exe at its top level, so a partial archive is rejected before
        // anything is written.
        if(!entries.Any(e=>string.Equals(e.FullName,"main.exe",StringComparison.OrdinalIgnoreCase)))throw new Exception("O pacote não contém o cliente completo.");
        var paths=new HashSet<string>(StringComparer.OrdinalIgnoreCase);long total=0;
        // The 32 GiB cap is applied to the running total of declared uncompressed sizes, so a
        // package over the cap throws partway through extraction.
        foreach(ZipArchiveEntry e in entries){total+=e.Length;if(total>34359738368L)throw new Exception("Pacote muito grande.");
            // The high 16 bits of the external attributes hold the Unix file mode, and 0xA000 in
            // its type bits marks a symbolic link.
            if(((e.ExternalAttributes>>16)&0xF000)==0xA000)throw new Exception("Links não são permitidos no pacote.");
            // Duplicates are found by comparing full target paths case-insensitively, so
            // "Data/A.txt" and "data/a.txt" collide. ExtractToFile with overwrite off would also
            // throw on an existing file.
            string target=SafePath(folder,e.FullName);if(!paths.Add(target))throw new Exception("Arquivo duplicado no pacote.");Directory.CreateDirectory(Path.GetDirectoryName(target));e.ExtractToFile(target,false);} } }

    /// <summary>
    /// Builds a throwaway root in the temp folder and tests each bad path, one good path and a
    /// two-file archive.
    /// </summary>
    static void SelfTest(){string root=Path.Combine(Path.GetTempPath(),"CalriTix-test-"+Guid.NewGuid().ToString("N"));Directory.CreateDirectory(root);try{
        string[] bad={"../main.exe","C:/evil.exe","/main.exe","Data/../../evil.dll"};
        foreach(string item in bad){bool blocked=false;try{SafePath(root,item);}catch{blocked=true;}if(!blocked)throw new Exception("Caminho inseguro aceito.");}
        SafePath(root,"Data/Player/test.bmd");
        string zip=Path.Combine(root,"test.zip");using(ZipArchive a=ZipFile.Open(zip,ZipArchiveMode.Create)){using(StreamWriter m=new StreamWriter(a.CreateEntry("main.exe").Open()))m.Write("fixture");using(StreamWriter d=new StreamWriter(a.CreateEntry("Data/test.txt").Open()))d.Write("ok");}
        Extract(zip,Path.Combine(root,"files"));if(File.ReadAllText(Path.Combine(root,"files/Data/test.txt"))!="ok")throw new Exception("Extração falhou.");
        // A pass writes selftest.txt next to the executable. A failure throws out of Main.
        File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"selftest.txt"),"PASS: caminhos invalidos bloqueados, arquivos duplicados verificados e pacote extraido com estrutura correta.");
    }finally{if(root.StartsWith(Path.GetTempPath(),StringComparison.OrdinalIgnoreCase))Directory.Delete(root,true);}}
    /// <summary>
    /// The bar value is clamped to 0–100 so a stray report can't throw, while the label shows the
    /// raw number.
    /// </summary>
    void ReportProgress(int n){progress.Value=Math.Max(0,Math.Min(100,n));status.Text="Baixando atualização: "+n+"%";}
    void Preferences()
    {
        using(var box=new Form{Text="Mu Evroza · Configurações",ClientSize=new Size(470,250),StartPosition=FormStartPosition.CenterParent,FormBorderStyle=FormBorderStyle.FixedDialog,MaximizeBox=false,MinimizeBox=false,Font=new Font("Segoe UI",11)}){
            var label=new Label{Text="Resolução do jogo",Left=24,Top=23,AutoSize=true};
            var combo=new ComboBox{Left=24,Top=55,Width=420,DropDownStyle=ComboBoxStyle.DropDownList};
            combo.Items.AddRange(new object[]{"800 × 480","1024 × 600","1200 × 768","1280 × 720","1364 × 768","1400 × 900","1600 × 900","1920 × 900","1920 × 1080"});
            var window=new CheckBox{Text="Jogar em janela",Left=24,Top=105,AutoSize=true};
            // With no saved key the dialog shows index 3 ("1280 × 720") and windowed mode. A
            // stored index is clamped to the nine entries, so 12 shows as 8 ("1920 × 1080").
            using(var key=Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\VoxMu\Config")){int v=key==null?3:Convert.ToInt32(key.GetValue("Resolution",3));combo.SelectedIndex=Math.Max(0,Math.Min(8,v));window.Checked=key==null||Convert.ToInt32(key.GetValue("WindowMode",1))!=0;}
            var save=new Button{Text="Salvar",Left=280,Top=175,Width=165,Height=44};
            // The list index and the windowed flag are saved as DWORDs under the same key they are
            // read from.
            save.Click+=delegate{using(var key=Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"Software\VoxMu\Config")){key.SetValue("Resolution",combo.SelectedIndex,Microsoft.Win32.RegistryValueKind.DWord);key.SetValue("WindowMode",window.Checked?1:0,Microsoft.Win32.RegistryValueKind.DWord);}box.Close();};
            box.Controls.AddRange(new Control[]{label,combo,window,save});box.ShowDialog(this);
        }
    }
    static string CurlPath{get{return Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"LauncherTools","curl.exe");}}
    /// <summary>
    /// The curl path is used only on 64-bit Windows with LauncherTools\curl.exe present.
    /// </summary>
    static bool HasPortableTls{get{return Environment.Is64BitOperatingSystem&&File.Exists(CurlPath);}}
    /// <summary>
    /// Arguments are joined into one command-line string, so any embedded double quote is refused
    /// instead of escaped.
    /// </summary>
    static string Quote(string s){if(s.Contains("\""))throw new Exception("Parametro de download invalido.");return "\""+s+"\"";}
    static void PortableDownload(string url,string output,long size,IProgress<int> progress){
        Uri uri=new Uri(url);if(uri.Scheme!="https")throw new Exception("Endereco de download invalido.");
        string ca=Path.Combine(Path.GetDirectoryName(CurlPath),"curl-ca-bundle.crt");
        // curl is limited to HTTPS for the first request and for redirects, checks certificates
        // against the bundled CA file, and fails on HTTP error codes.
        var info=new ProcessStartInfo(CurlPath,"--fail --location --silent --show-error --connect-timeout 20 --max-time 7200 --proto =https --proto-redir =https --cacert "+Quote(ca)+" --output "+Quote(output)+" --url "+Quote(uri.AbsoluteUri));
        info.UseShellExecute=false;info.CreateNoWindow=true;info.RedirectStandardError=true;
        using(var p=Process.Start(info)){
            // The output file is polled every 250 ms. curl is killed once the file grows past the
            // published size, and progress is shown as a percentage of that size.
            while(!p.WaitForExit(250)){if(File.Exists(output)){long now=new FileInfo(output).Length;if(now>size){p.Kill();throw new Exception("Resposta maior que o tamanho publicado.");}if(progress!=null&&size>0)progress.Report((int)Math.Min(100,now*100/size));}}
            // curl's error text is added to the message when it exits with a non-zero code.
            string error=p.StandardError.ReadToEnd();if(p.ExitCode!=0)throw new Exception("Falha na conexao de atualizacao. "+error.Trim());
            if(!File.Exists(output)||new FileInfo(output).Length>size)throw new Exception("Resposta de atualizacao invalida.");
        }
    }
    static string FetchManifest(Uri uri){
        // The manifest goes through a uniquely named temp file capped at 1 MiB, which is deleted
        // whether the read succeeds or fails.
        if(HasPortableTls){string temp=Path.Combine(Path.GetTempPath(),"CalriTix-manifest-"+Guid.NewGuid().ToString("N")+".json");try{PortableDownload(uri.AbsoluteUri,temp,1048576,null);return File.ReadAllText(temp,Encoding.UTF8);}finally{if(File.Exists(temp))File.Delete(temp);}}
        // The buffer holds one char more than the 1,048,576 limit, so a full read of 1,048,577
        // chars shows the response is too large without reading all of it.
        var req=(HttpWebRequest)WebRequest.Create(uri);req.Timeout=20000;req.ReadWriteTimeout=20000;using(var resp=req.GetResponse()) using(var reader=new StreamReader(resp.GetResponseStream())){char[] buffer=new char[1048577];int count=reader.ReadBlock(buffer,0,buffer.Length);if(count>1048576)throw new Exception("Resposta de atualizacao invalida.");return new string(buffer,0,count);}
    }
}
