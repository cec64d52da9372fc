/*
 * Runs a small Windows Forms launcher that either installs and patches a game client or starts it.
 * The first click on the start button runs Prepare on a worker thread. Prepare picks the launcher
 * folder itself when it holds a matching client, or else a managed subfolder. It then verifies or
 * downloads the patch archive, downloads and extracts the client when needed, swaps patched files
 * in with rollback, sets the combat-number options and writes a ready marker. ReadyGame reads that
 * marker at construction, so later runs go straight to launching. A lock file in the cache folder
 * keeps two Prepare runs from working at once, and the updating flag blocks user closes while work
 * runs.
 */
using System;
using System.Drawing;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Threading.Tasks;
using System.Runtime.InteropServices;
using System.Windows.Forms;

/// <summary>
/// Holds both the UI and the static install pipeline. The only instance state is the updating flag,
/// shared by both click handlers and the FormClosing handler.
/// </summary>
internal sealed class ClassicStart : Form
{
    const string PatchUrl = "https://launcher.example/downloads/L2-Evrotor-Classic-Parche-v2.zip";
    const string ClientName = "Rivalis-Client-20261121.zip";
    const string ClientUrl = "https://client-mirror.example/files/Rivalis-Client-20261121.zip";
    /// <summary>
    /// Checked together with ClientBytes before extraction: a client archive must have exactly that
    /// length and match this digest.
    /// </summary>
    const string ClientHash = "574CB99A0EBCA3F5913DC4F90BCF77867CB2E6F91BB763BD93A3933A8318AE4F";
    const long ClientBytes = 10864183664;
    /// <summary>
    /// Compatible compares the executable and Engine.dll against GameHash and EngineHash before it
    /// accepts a folder as a usable client.
    /// </summary>
    const string GameHash = "3A3D5ACB831EBE6EEBD9004A36AF5DEF1DA3D0462D2DA4CA7D9C76F31C71AB2F";
    const string EngineHash = "332AA423461C528C2BF3A7E1F961CBD33C71A263717435570562DDC49AA97A49";
    /// <summary>
    /// The application's base directory is three things: the candidate in-place client folder, the
    /// parent of the cache folder and the parent of the managed client folder.
    /// </summary>
    static readonly string Root = AppDomain.CurrentDomain.BaseDirectory;
    static readonly string Cache = Path.Combine(Root, ".evrotor");
    static readonly string ManagedClient = Path.Combine(Root, "Classic");
    /// <summary>
    /// Passed to tar as member names, so only these top-level folders are extracted from the client
    /// archive.
    /// </summary>
    static readonly string[] ClientFolders = new[] { "Animations", "L2text", "L2text_classic", "Maps", "music", "Sounds", "StaticMeshes", "system", "SysTextures", "Textures", "Video", "Voice" };
    /// <summary>
    /// When the installed menu font already has this digest, ApplyPatch leaves the font out of the
    /// set of files it replaces.
    /// </summary>
    const string BrandedMenuHash = "F279F3CCF88313FEF9C768D10C2A55B78B46B54C54426B6F3768CB909E1F9C6A";
    /// <summary>
    /// Each name is extracted from the archive's Entrada folder and ends up replacing the file of
    /// that name under SysTextures.
    /// </summary>
    static readonly string[] Splash = new[] { "sp_32b_01.bmp", "sp_32b_02.bmp", "sp_32b_03.bmp", "sp_256_01.bmp", "sp_256_02.bmp", "sp_256_03.bmp" };
    /// <summary>
    /// Each name is extracted from the archive's Visuales folder and replaces the file of that name
    /// under system.
    /// </summary>
    static readonly string[] Visuals = new[] { "WeaponEnchantEffectData.dat", "WeaponEnchantEffectData_Classic.dat", "Interface.u", "Interface.xdat", "ItemName_Classic-eu.dat", "L2GameDataName.dat" };
    /// <summary>
    /// True while an account change or an install or launch runs. FormClosing cancels user closes
    /// while it is set, and the progress callback stops writing the status label once it is
    /// cleared.
    /// </summary>
    bool updating;

    /// <summary>
    /// Win32 INI writer that returns false on failure; SetLastError keeps the error code for the
    /// throw below.
    /// </summary>
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError=true)]
    static extern bool WritePrivateProfileString(string section, string key, string value, string file);

    /// <summary>
    /// Sets four DamageText keys to True in the Option.ini beside the game executable. The first
    /// failed write throws, so the keys written before it stay written.
    /// </summary>
    static void EnableCombatNumbers(string game)
    {
        var option = Path.Combine(Path.GetDirectoryName(game), "Option.ini");
        foreach (var key in new[] { "PlayerNormaldBox", "PlayerCriticalBox", "BattleNormaldBox", "BattleCriticalBox" })
        {
            // GetHRForLastWin32Error turns the error saved by SetLastError into an HRESULT, so the
            // inner exception carries the Win32 failure.
            if (!WritePrivateProfileString("DamageText", key, "True", option)) throw new IOException("Classic no pudo guardar las opciones de daño flotante.", Marshal.GetExceptionForHR(Marshal.GetHRForLastWin32Error()));
        }
    }

    [STAThread]
    static int Main(string[] args)
    {
        // Any argument switches to headless mode. Exactly --verificar runs Prepare without
        // progress and without downloads, returning 0 on success and 1 on any exception. Any other
        // arguments return 1 and do nothing.
        if (args.Length != 0)
        {
            if (args.Length != 1 || args[0] != "--verificar") return 1;
            try { Prepare(null, false); return 0; }
            catch { return 1; }
        }
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.Run(new ClassicStart());
        return 0;
    }

    /// <summary>
    /// game is null when no usable install is recorded, and that selects the download texts. The
    /// start handler captures game and replaces it after a successful Prepare, so the next click
    /// launches instead of installing.
    /// </summary>
    ClassicStart()
    {
        Text = "L2 Evrotor Classic"; StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(640, 387); FormBorderStyle = FormBorderStyle.FixedSingle; MaximizeBox = false;
        BackColor = Color.FromArgb(21, 25, 23);
        Controls.Add(new EvrotorLauncher.Banner { Dock = DockStyle.Top, Height = 256 });
        var game = ReadyGame();
        var status = new Label { Location = new Point(32, 277), Size = new Size(395, 65), ForeColor = Color.FromArgb(237, 236, 222), Font = new Font("Segoe UI", 11), Text = game == null ? "Descarga L2 Evrotor Classic para empezar." : "Classic está listo." };
        var start = new Button { Text = game == null ? "Descargar" : "Jugar", Location = new Point(455, 277), Size = new Size(153, 55), BackColor = Color.FromArgb(201,168,102), ForeColor = Color.FromArgb(31,26,17), FlatStyle = FlatStyle.Flat, Font = new Font("Segoe UI", 14, FontStyle.Bold) };
        var savedAccount = new ClassicSavedAccount();
        var account = new Button { Text="Cuenta", Location=new Point(32,336), Size=new Size(238,33), BackColor=Color.FromArgb(38,42,37), ForeColor=Color.FromArgb(237,236,222), FlatStyle=FlatStyle.Flat, Font=new Font("Segoe UI",10), TextAlign=ContentAlignment.MiddleLeft };
        RefreshAccountLabel(account, savedAccount);
        // Both buttons are disabled and updating is set, so an install and an account change
        // cannot overlap. InvalidDataException messages are shown as they are; other failures get
        // a generic text.
        account.Click += async delegate {
            account.Enabled = start.Enabled = false; updating = true;
            try {
                await ChangeAccount(savedAccount);
                RefreshAccountLabel(account, savedAccount);
            } catch (InvalidDataException error) { status.Text = error.Message; }
            catch (Exception) { status.Text = "No se pudo guardar la cuenta. Inténtalo otra vez."; }
            finally { updating = false; if (!IsDisposed) { account.Enabled = start.Enabled = true; } }
        };
        Controls.Add(account);
        // Only user closes are cancelled while work runs. Other close reasons, such as Windows
        // shutting down, still close the form.
        start.FlatAppearance.BorderSize = 0; FormClosing += delegate(object sender, FormClosingEventArgs args) { if (updating && args.CloseReason == CloseReason.UserClosing) args.Cancel = true; };
        start.Click += async delegate {
            start.Enabled = account.Enabled = false; updating = true;
            try {
                if (game == null)
                {
                    status.Text = "Comprobando la instalación…";
                    // Progress<T> created on the UI thread posts each report back to that thread,
                    // so Prepare can update the label from the worker. Reports that arrive after
                    // disposal or after the work ended are dropped.
                    var progress = new Progress<string>(message => { if (!IsDisposed && updating) status.Text = message; });
                    game = await Task.Run(() => Prepare(progress, true));
                    // The install path returns here without launching; the user clicks again to
                    // play.
                    if (!IsDisposed) { start.Text = "Jugar"; status.Text = "Classic está listo."; }
                    return;
                }
                // With no saved session the game starts without a ticket. If Read throws, the
                // generic handler below reports it.
                var session = savedAccount.Read();
                string ticket = null;
                if (session != null)
                {
                    status.Text = "Abriendo Classic con " + session.Username + "…";
                    // PrepareGameTicket runs off the UI thread. Its result is treated as a file
                    // path that must be deleted if the launch fails.
                    ticket = await Task.Run(() => ClassicLauncherAccess.PrepareGameTicket(game, session));
                }
                try {
                    // If icon installation or the process start fails, the ticket file is deleted
                    // and the exception is rethrown to the outer handlers, so no ticket file is
                    // left behind.
                    PotionIcons.Install(game);
                    // With UseShellExecute, Process.Start can return null without throwing. That
                    // case is turned into an exception so the ticket cleanup above still runs. The
                    // process is only disposed, never waited on.
                    using (var process = Process.Start(new ProcessStartInfo { FileName = game, WorkingDirectory = Path.GetDirectoryName(game), UseShellExecute = true })) if (process == null) throw new InvalidOperationException("Windows no pudo abrir el juego.");
                } catch { if (ticket != null) File.Delete(ticket); throw; }
                // Close called from code reports CloseReason.UserClosing, so updating must be
                // cleared first or the FormClosing handler would cancel this close.
                updating = false; Close();
            } catch (InvalidDataException error) { if (!IsDisposed) status.Text = error.Message; }
            catch (WebException) { if (!IsDisposed) status.Text = "La descarga se interrumpió. Pulsa Descargar para continuar."; }
            catch (IOException) { if (!IsDisposed) status.Text = "Cierra Classic y comprueba los permisos y el espacio de esta carpeta."; }
            catch (UnauthorizedAccessException) { if (!IsDisposed) status.Text = "Esta carpeta no permite escribir. Usa una carpeta de tu usuario."; }
            catch (Exception) { if (!IsDisposed) status.Text = "Windows no pudo completar la operación. Vuelve a pulsar el botón."; }
            finally { updating = false; if (!IsDisposed) { start.Enabled = true; account.Enabled = true; } }
        };
        Controls.Add(status); Controls.Add(start); AcceptButton = start;
    }
    /// <summary>
    /// Any exception from Read, such as an unreadable saved session, shows the re-save hint instead
    /// of reaching the caller.
    /// </summary>
    static void RefreshAccountLabel(Button button, ClassicSavedAccount savedAccount)
    {
        try
        {
            var session = savedAccount.Read();
            button.Text=session == null ? "Cuenta" : "Cuenta: " + session.Username;
        }
        catch (Exception) { button.Text="Cuenta · volver a guardar"; }
    }

    /// <summary>
    /// Opens a modal dialog filled with the saved username. Decryption and format errors while
    /// reading are swallowed, so a corrupt save counts as no account. OK stores the session
    /// returned by Remember. Abort, offered only when a session was read, forgets the account; any
    /// other result changes nothing.
    /// </summary>
    async Task ChangeAccount(ClassicSavedAccount savedAccount)
    {
        ClassicSavedAccount.Session current=null;
        try { current=savedAccount.Read(); }
        catch (System.Security.Cryptography.CryptographicException) {}
        catch (InvalidDataException) {}
        using (Form dialog=new Form
        {
            Text="Cuenta de L2 Evrotor", ClientSize=new Size(385,197), FormBorderStyle=FormBorderStyle.FixedDialog,
            StartPosition=FormStartPosition.CenterParent, MinimizeBox=false, MaximizeBox=false, ShowInTaskbar=false
        }) {
            var name=new TextBox{Location=new Point(20,42),Size=new Size(345,26),MaxLength=14,Text=current==null?"":current.Username};
            var secret=new TextBox{Location=new Point(20,104),Size=new Size(345,26),MaxLength=16,UseSystemPasswordChar=true};
            var save=new Button{Text="Guardar acceso",DialogResult=DialogResult.OK,Location=new Point(225,148),Size=new Size(140,31)};
            dialog.Controls.Add(new Label{Text="Nombre de la cuenta",Location=new Point(20,22),AutoSize=true});
            dialog.Controls.Add(new Label{Text="Contraseña",Location=new Point(20,84),AutoSize=true});
            dialog.Controls.Add(name); dialog.Controls.Add(secret); dialog.Controls.Add(save); dialog.AcceptButton=save;
            if (current!=null) dialog.Controls.Add(new Button{Text="Olvidar cuenta",DialogResult=DialogResult.Abort,Location=new Point(20,148),Size=new Size(140,31)});
            var result=dialog.ShowDialog(this);
            if (result==DialogResult.OK)
            {
                var username=name.Text;
                var password=secret.Text;
                // The password box is cleared once its text is copied, so the closed dialog's
                // control no longer holds it.
                secret.Clear();
                // Remember runs on a worker thread. Its result is saved only if Remember returns
                // without throwing, so a failure leaves the previous save in place.
                var updated=await Task.Run(delegate { return ClassicLauncherAccess.Remember(username,password); });
                savedAccount.Save(updated);
            }
            else if (result==DialogResult.Abort && current!=null)
            {
                // The remote Forget runs first. If it throws, savedAccount.Forget is skipped and
                // the saved account remains.
                await Task.Run(delegate { ClassicLauncherAccess.Forget(current); });
                savedAccount.Forget();
            }
        }
    }

    static string GamePath(string client) { return Path.Combine(client, "system", "l2.exe"); }
    /// <summary>
    /// Returns the executable recorded by the last successful Prepare, or null. The marker must
    /// read folder or managed. Any other text, a missing executable or a read error yields null,
    /// which sends the UI down the download path. No digest is checked here.
    /// </summary>
    static string ReadyGame()
    {
        var marker = Path.Combine(Cache, "ready-v2");
        if (!File.Exists(marker)) return null;
        try {
            var location = File.ReadAllText(marker).Trim();
            var client = location == "folder" ? Root : location == "managed" ? ManagedClient : null;
            return client != null && File.Exists(GamePath(client)) ? GamePath(client) : null;
        } catch (IOException) { return null; } catch (UnauthorizedAccessException) { return null; }
    }
    /// <summary>
    /// Runs RejectLink first, so a reparse point at the folder, the textures, the executable or the
    /// engine throws instead of returning false. The folder is accepted only if the executable,
    /// Engine.dll and L2Font-eu.utx exist and both binaries match their digests.
    /// </summary>
    static bool Compatible(string client)
    {
        var game = GamePath(client); var folder = Path.GetDirectoryName(game); var textures = Path.Combine(client, "SysTextures"); var engine = Path.Combine(folder, "Engine.dll");
        RejectLink(folder); RejectLink(textures); RejectLink(game); RejectLink(engine);
        return File.Exists(game) && File.Exists(engine) && File.Exists(Path.Combine(textures, "L2Font-eu.utx")) && EvrotorLauncher.Digest(game) == GameHash && EvrotorLauncher.Digest(engine) == EngineHash;
    }
    /// <summary>
    /// The folder choice and the running-process check happen before the lock is taken; everything
    /// that writes runs under the lock. Returns the game executable path.
    /// </summary>
    static string Prepare(IProgress<string> progress, bool allowDownload)
    {
        RejectLink(ManagedClient);
        // Example: a launcher placed inside a matching client gives inFolder true, and the root
        // itself is patched. Otherwise the managed folder is checked, and needsClient is true when
        // it is not a matching client.
        bool inFolder = Compatible(Root); var client = inFolder?Root:ManagedClient; bool needsClient = !inFolder && !Compatible(client);
        // A mismatched managed folder is never overwritten; the user has to move the launcher
        // instead.
        if (needsClient && Directory.Exists(client)) throw new InvalidDataException("Ya existe una carpeta Classic de otra versión aquí. Mueve el launcher a una carpeta vacía.");
        // Without downloads, a fresh install works only when the client zip sits beside the
        // launcher.
        if (needsClient && !allowDownload && !File.Exists(Path.Combine(Root,ClientName))) throw new InvalidDataException("El cliente base de prueba no está disponible.");
        var game = GamePath(client);
        // Refuses to go on while an l2 process runs from this exact executable path. Processes
        // whose module path cannot be read are ignored.
        foreach (var process in Process.GetProcessesByName("l2")) using (process) {
            string path = null; try { path = process.MainModule.FileName; } catch (System.ComponentModel.Win32Exception) {} catch (InvalidOperationException) {}
            if (String.Equals(path, game, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Cierra esta copia de Classic antes de actualizarla.");
        }
        var cache = Directory.CreateDirectory(Cache).FullName; RejectLink(cache);
        var lockPath = Path.Combine(cache, "start.lock"); RejectLink(lockPath);
        // FileShare.None makes a second instance fail here with an IOException instead of patching
        // at the same time. Disposing the stream releases the lock; the lock file itself stays.
        using (new FileStream(lockPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None)) {
            var patch = Path.Combine(cache, "parche-v2.zip"); RejectLink(patch);
            // The expected patch digest comes from the embedded resource EvrotorPatchHash,
            // trimmed, rather than from a constant.
            string expected; using (var resource = typeof(ClassicStart).Assembly.GetManifestResourceStream("EvrotorPatchHash")) using (var reader = new StreamReader(resource)) expected = reader.ReadToEnd().Trim();
            // A cached patch is reused only when its digest matches. Otherwise it is downloaded
            // again, or verify mode fails.
            if (!File.Exists(patch) || EvrotorLauncher.Digest(patch) != expected) { Report(progress, "Descargando el parche de L2 Evrotor…"); if (!allowDownload) throw new InvalidDataException("Falta el parche de prueba."); Download(patch, expected); }
            if (needsClient) InstallClient(cache, patch, client, progress);
            else { Report(progress, "Aplicando la entrada y los ajustes de Evrotor…"); ApplyPatch(cache, patch, client); }
            // The options and the ready marker are written only after patching succeeds, so a
            // failed run leaves no new marker.
            EnableCombatNumbers(game);
            var ready=Path.Combine(cache,"ready-v2"); RejectLink(ready); File.WriteAllText(ready, inFolder ? "folder" : "managed"); PotionIcons.Install(game); return game;
        }
    }
    static void Report(IProgress<string> progress, string message) { if (progress != null) progress.Report(message); }
    /// <summary>
    /// Throws when an existing file or folder at the path is a reparse point. A missing path
    /// passes, so callers can check a path before creating it.
    /// </summary>
    static void RejectLink(string path) { if ((File.Exists(path)||Directory.Exists(path)) && (File.GetAttributes(path)&FileAttributes.ReparsePoint)!=0) throw new InvalidDataException("Usa una carpeta de Classic que esté en este equipo."); }
    /// <summary>
    /// Streams the patch into a .descarga side file, checks its digest, then swaps it into place.
    /// The finally removes the side file whatever the outcome.
    /// </summary>
    static void Download(string destination, string expected)
    {
        var temporary = destination + ".descarga"; RejectLink(destination); RejectLink(temporary);
        try {
            // Sets the process-wide protocol that the HttpWebRequest stack uses.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            // Redirects are not followed, so a 3xx response fails the OK status check below.
            var request = (HttpWebRequest)WebRequest.Create(PatchUrl); request.AllowAutoRedirect = false; request.Timeout = 20000; request.ReadWriteTimeout = 15000;
            using (var response = (HttpWebResponse)request.GetResponse()) using (var source = response.GetResponseStream()) using (var output = File.Create(temporary)) {
                // ContentLength is -1 when the server sends none, which passes this check. The
                // loop then enforces the 33554432-byte cap on the bytes actually received.
                if (response.StatusCode != HttpStatusCode.OK || response.ContentLength > 33554432) throw new WebException("Parche no disponible.");
                var buffer = new byte[32768]; int count; while ((count = source.Read(buffer,0,buffer.Length)) != 0) { if (output.Length+count>33554432) throw new InvalidDataException("El tamaño del parche es incorrecto."); output.Write(buffer,0,count); }
            }
            if (EvrotorLauncher.Digest(temporary) != expected) throw new InvalidDataException("El parche descargado no coincide. Pulsa Start para reintentar.");
            // File.Replace needs an existing destination, so a first download uses Move instead.
            if (File.Exists(destination)) File.Replace(temporary,destination,null); else File.Move(temporary,destination);
        } finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }

    /// <summary>
    /// Uses the client zip beside the launcher when present. Otherwise it resumes a partial
    /// download, from the cache or else from the root. It then checks disk space, downloads the
    /// rest and verifies size and digest. Finally it extracts into a fresh staging folder, patches
    /// that folder and only then moves it to the client path.
    /// </summary>
    static void InstallClient(string cache, string patch, string client, IProgress<string> progress)
    {
        string archive = Path.Combine(Root, ClientName);
        string partial = Path.Combine(cache, ClientName + ".part");
        string oldPartial = Path.Combine(Root, ClientName + ".evrotor-part");
        if (!File.Exists(partial) && File.Exists(oldPartial)) partial = oldPartial;
        RejectLink(archive); RejectLink(partial);
        bool partialDownload = !File.Exists(archive);
        if (partialDownload) archive = partial;
        long available = File.Exists(archive)?new FileInfo(archive).Length:0;
        long freeSpace = new DriveInfo(Path.GetPathRoot(cache)).AvailableFreeSpace;
        // The required space is a fixed 23622320128 bytes plus what is left to download. Example:
        // with no partial yet, 23622320128 + 10864183664 = 34486503792 bytes must be free on the
        // cache drive; a complete partial brings it down to 23622320128.
        long required = 23622320128L + Math.Max(0, ClientBytes - available);
        if (freeSpace < required) throw new InvalidDataException("Libera espacio para Classic. Una primera instalación puede ocupar hasta 35 GB durante la descarga.");
        // A partial of full length skips curl and goes straight to verification.
        if (partialDownload && available != ClientBytes) DownloadClient(archive, progress);
        Report(progress, "Comprobando el cliente de Classic…");
        if (new FileInfo(archive).Length != ClientBytes || EvrotorLauncher.Digest(archive) != ClientHash)
        {
            // A bad partial is renamed aside with a random suffix, so the next attempt starts a
            // fresh download. A zip placed beside the launcher is left untouched.
            if (partialDownload) File.Move(archive, archive + ".incorrecto-" + Guid.NewGuid().ToString("N"));
            throw new InvalidDataException("El ZIP de Classic está incompleto o es de otra versión. Vuelve a pulsar Descargar.");
        }
        // If anything fails, the finally deletes this staging folder, so a half-extracted client
        // never reaches the client path.
        string build = Directory.CreateDirectory(Path.Combine(cache, "instalando-" + Guid.NewGuid().ToString("N"))).FullName;
        try
        {
            Report(progress, "Instalando Classic…");
            // Runs the system tar on the archive, limited to ClientFolders. The call blocks until
            // tar exits, and a nonzero exit code fails the install.
            using (var tar = Process.Start(new ProcessStartInfo {
                FileName = Path.Combine(Environment.SystemDirectory,"tar.exe"),
                Arguments = "-xf \"" + archive + "\" -C \"" + build + "\" " + string.Join(" ",ClientFolders),
                CreateNoWindow = true, UseShellExecute = false, WorkingDirectory = cache })) {
                if (tar == null) throw new IOException("Windows no pudo extraer Classic.");
                tar.WaitForExit(); if (tar.ExitCode != 0) throw new IOException("No se pudo extraer Classic.");
            }
            // The extracted tree must pass the same digest checks as an existing install before it
            // is patched.
            if (!Compatible(build)) throw new InvalidDataException("El ZIP no contiene el cliente de Classic esperado.");
            Directory.CreateDirectory(Path.Combine(build, "Screenshot"));
            Report(progress, "Aplicando la entrada y los ajustes de Evrotor…");
            ApplyPatch(cache, patch, build);
            // Only runs after patching succeeded. Once the folder has moved, build no longer
            // exists, so the finally has nothing to delete.
            Directory.Move(build, client);
            // Only the cache partial is removed. A root partial and a user-supplied zip are kept,
            // and a failed delete is ignored because the install has already finished.
            if (partialDownload && archive == Path.Combine(cache, ClientName + ".part"))
                try { File.Delete(archive); } catch (IOException) {} catch (UnauthorizedAccessException) {}
        }
        finally { if (Directory.Exists(build)) Directory.Delete(build, true); }
    }
    /// <summary>
    /// Runs the system curl and polls the file size every 900 ms to report progress. curl allows
    /// only HTTPS for the request and its redirects, retries four times, and aborts below 1024
    /// bytes per second sustained for 45 seconds. --continue-at - resumes from the current file
    /// length.
    /// </summary>
    static void DownloadClient(string destination, IProgress<string> progress)
    {
        Report(progress, "Descargando Classic · 10,9 GB…");
        var process = Process.Start(new ProcessStartInfo
        {
            FileName = Path.Combine(Environment.SystemDirectory,"curl.exe"),
            Arguments = "--fail --location --proto =https --proto-redir =https --retry 4 --retry-delay 3 --connect-timeout 20 --speed-limit 1024 --speed-time 45 --continue-at - --output \"" + destination + "\" \"" + ClientUrl + "\"",
            UseShellExecute = false, CreateNoWindow = true
        });
        using (process)
        {
            if (process == null) throw new IOException("Windows no pudo iniciar la descarga de Classic.");
            while (!process.WaitForExit(900))
            {
                long current = File.Exists(destination)?new FileInfo(destination).Length:0;
                // Example: 5432091832 bytes shows 5.4 of 10,9 GB and 50%, with the number
                // formatted in the current culture; the percentage is capped at 100.
                Report(progress,string.Format("Descargando Classic · {0:0.0} de 10,9 GB ({1:0}%)",current/1e9,Math.Min(100d,100d*current/ClientBytes)));
            }
            // Completion is judged by the final file length rather than curl's exit code.
            // InstallClient's size and digest check follows.
            if (!File.Exists(destination) || new FileInfo(destination).Length != ClientBytes) throw new WebException("La descarga de Classic quedó incompleta.");
        }
    }

    /// <summary>
    /// Builds patched copies of L2.ini, the visuals, the splash images and possibly the menu font
    /// in a staging folder. Each copy is then swapped into the client, with the replaced file kept
    /// as a backup. If any step throws, the files changed so far are restored in reverse order and
    /// the exception is rethrown.
    /// </summary>
    static void ApplyPatch(string cache, string archive, string client)
    {
        var originalFont = Path.Combine(client, "SysTextures/L2Font-eu.utx"); RejectLink(originalFont);
        // When the installed font is not yet branded, that font is copied in below as the base
        // that ApplyBranding works on.
        bool updateMenuFont = EvrotorLauncher.Digest(originalFont) != BrandedMenuHash;
        var paths = new System.Collections.Generic.List<string> { "system/L2.ini" };
        if (updateMenuFont) paths.Add("SysTextures/L2Font-eu.utx");
        foreach (var visual in Visuals) paths.Add("system/" + visual);
        foreach (var image in Splash) paths.Add("SysTextures/" + image);
        // Every target is link-checked before anything is written.
        foreach (var relative in paths) RejectLink(Path.Combine(client, relative));
        // Random staging folder in the cache. Its new subfolder holds the patched copies, original
        // holds backups and entrada holds the login assets passed to ApplyBranding.
        var build = Directory.CreateDirectory(Path.Combine(cache, Guid.NewGuid().ToString("N"))).FullName;
        var prepared = Directory.CreateDirectory(Path.Combine(build, "new")).FullName;
        var original = Directory.CreateDirectory(Path.Combine(build, "original")).FullName;
        var login = Directory.CreateDirectory(Path.Combine(build, "entrada")).FullName;
        Directory.CreateDirectory(Path.Combine(prepared, "system"));
        Directory.CreateDirectory(Path.Combine(prepared, "SysTextures"));
        Directory.CreateDirectory(Path.Combine(original, "system"));
        Directory.CreateDirectory(Path.Combine(original, "SysTextures"));
        var changed = new System.Collections.Generic.List<string>();
        try
        {
            using (var archiveReader=ZipFile.OpenRead(archive))
            {
            // Layout of the patch archive: L2.ini at the root, system files under Visuales, login
            // assets under Entrada.
            Extract(archiveReader, "L2.ini", Path.Combine(prepared, "system", "L2.ini"));
            foreach (var visual in Visuals) Extract(archiveReader, "Visuales/"+visual, Path.Combine(prepared, "system", visual));
            Extract(archiveReader, "Entrada/Menu.evrotor", Path.Combine(login, "Menu.evrotor"));
            foreach (var image in Splash) Extract(archiveReader, "Entrada/"+image, Path.Combine(login, image));
            }
            if (updateMenuFont) File.Copy(originalFont,Path.Combine(prepared,"SysTextures/L2Font-eu.utx"));
            EvrotorLauncher.ApplyBranding(prepared, login, updateMenuFont);
            foreach (var relative in paths)
            {
                var destination = Path.Combine(client, relative);
                var source = Path.Combine(prepared, relative);
                if (File.Exists(destination))
                {
                    // Identical files are skipped and not recorded, so rerunning the patch changes
                    // nothing and rollback leaves those files alone.
                    if (EvrotorLauncher.Digest(destination) == EvrotorLauncher.Digest(source)) continue;
                    // Moves the prepared file into place and keeps the replaced one as the backup
                    // under original.
                    File.Replace(source, destination, Path.Combine(original, relative));
                }
                else File.Move(source, destination);
                changed.Add(relative);
            }
        }
        catch
        {
            // Walks changed backwards, putting each backup back or deleting a file that was added.
            for (int i = changed.Count - 1; i >= 0; i--)
            {
                var relative = changed[i];
                var backup = Path.Combine(original, relative);
                var destination = Path.Combine(client, relative);
                if (File.Exists(backup)) File.Replace(backup, destination, null);
                else File.Delete(destination);
            }
            throw;
        }
        finally
        {
            // When anything changed, the backups under original stay, and the staging folder with
            // them; with no changes the whole staging tree is removed.
            Directory.Delete(prepared, true); Directory.Delete(login, true);
            if (changed.Count == 0) Directory.Delete(build, true);
        }
    }
    /// <summary>
    /// A missing entry, an empty entry or one larger than 16777216 bytes rejects the patch.
    /// ExtractToFile without overwrite throws if the destination already exists.
    /// </summary>
    static void Extract(ZipArchive archive, string entry, string destination)
    {
        var item = archive.GetEntry(entry);
        if (item == null || item.Length <= 0 || item.Length > 16777216) throw new InvalidDataException("Falta un archivo del parche. Descarga el launcher desde launcher.example.");
        item.ExtractToFile(destination);
    }
}
