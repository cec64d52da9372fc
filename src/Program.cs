/*
 * A Windows Forms launcher that puts a game client beside the executable and starts it. The client
 * comes from an imported local folder, a chosen ZIP, or a resumed download handed to a batch
 * script. Play runs the static Prepare on a thread pool task. Prepare reports the script's output
 * lines back through Progress<string>, and ReportPreparation and a one-second timer turn them into
 * status text and a progress bar. The preparing flag blocks a second run and a user close while
 * work is in flight. An exclusively opened lock file serialises Prepare across processes. Started
 * with the single argument "--verificar", the program runs Prepare without a window and returns
 * its code as the exit code.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows.Forms;

/// <summary>
/// Form that holds the user's source choice, drives Prepare, and closes itself once the client
/// process has started.
/// </summary>
sealed class EvrotorLauncher : Form
{
    private const string ArchiveUrl = "https://l2rivalis.com/files/Rivalis-Client-20261121.zip";
    /// <summary>
    /// Exact byte size the chosen ZIP must have; it is also the denominator of the download
    /// progress bar.
    /// </summary>
    private const long ClientBytes = 10864183664L;

    private readonly Label status;
    private readonly Button play;
    private readonly Button browseFolder;
    private readonly Button browseArchive;
    private readonly Button download;
    private readonly LinkLabel resume;
    private readonly ProgressBar progress;
    private readonly System.Windows.Forms.Timer downloadTimer;
    /// <summary>
    /// Last observed size of the partial download and when it last changed; together they detect a
    /// stalled download.
    /// </summary>
    private long lastDownloadSize;
    private DateTime lastDownloadChange;
    /// <summary>
    /// True from the start of Play until its finally block; guards re-entry, progress reports and
    /// closing.
    /// </summary>
    private bool preparing;
    /// <summary>
    /// At most one of these is non-null, because each chooser clears the other.
    /// </summary>
    private string selectedFolder;
    private string selectedArchive;

    [STAThread]
    static int Main(string[] args)
    {
        // Headless mode: no progress sink, no folder, no archive, and download not allowed; any
        // exception maps to exit code 1.
        if (args.Length == 1 && args[0] == "--verificar")
        {
            try { return Prepare(null, null, null, false); }
            catch { return 1; }
        }

        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.Run(new EvrotorLauncher());
        return 0;
    }

    private EvrotorLauncher()
    {
        Text = "L2 Evrotor Classic";
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(640, 455);
        FormBorderStyle = FormBorderStyle.FixedSingle;
        MaximizeBox = false;
        BackColor = Color.FromArgb(21, 25, 23);
        ForeColor = Color.FromArgb(237, 236, 222);

        Controls.Add(new Banner { Dock = DockStyle.Top, Height = 256 });

        // Checked once here to pick the first status text and to hide the resume link when the
        // game is already present.
        var installed = File.Exists(GamePath);
        status = new Label
        {
            Location = new Point(32, 277), Size = new Size(568, 46),
            Font = new Font("Segoe UI", 11F), ForeColor = ForeColor,
            Text = installed ? "Classic está instalado." : "Elige el ZIP del cliente o una carpeta de Classic compatible."
        };
        Controls.Add(status);
        // Maximum 1000 gives tenth-of-a-percent steps; the bar stays Marquee until a download
        // message switches it to Continuous.
        progress = new ProgressBar
        {
            Location = new Point(32, 373), Size = new Size(385, 13),
            Style = ProgressBarStyle.Marquee, Maximum = 1000, Visible = false
        };
        Controls.Add(progress);
        // WinForms timer ticks on the UI thread, so UpdateDownloadProgress can touch controls
        // directly.
        downloadTimer = new System.Windows.Forms.Timer { Interval = 1000 };
        downloadTimer.Tick += delegate { UpdateDownloadProgress(); };

        play = new Button
        {
            Location = new Point(440, 369), Size = new Size(168, 54), Text = "Jugar",
            Font = new Font("Segoe UI Semibold", 14F), FlatStyle = FlatStyle.Flat,
            BackColor = Color.FromArgb(203, 174, 107), ForeColor = Color.FromArgb(23, 27, 24),
            UseVisualStyleBackColor = false
        };
        play.FlatAppearance.BorderSize = 0;
        play.FlatAppearance.MouseOverBackColor = Color.FromArgb(231, 205, 143);
        play.Click += async delegate { await Play(false); };
        Controls.Add(play);

        browseFolder = SourceButton("Usar carpeta…", 32);
        browseFolder.Click += ChooseFolder;
        browseArchive = SourceButton("Elegir ZIP…", 225);
        browseArchive.Click += ChooseArchive;
        download = SourceButton("Descargar ZIP · 10,9 GB", 418);
        download.Click += delegate
        {
            try
            {
                // Opens the archive address through the shell's default handler; the launcher
                // itself downloads nothing here.
                Process.Start(new ProcessStartInfo { FileName = ArchiveUrl, UseShellExecute = true });
                status.Text = "Cuando termine la descarga, selecciónala con «Elegir ZIP».";
            }
            catch (Exception)
            {
                status.Text = "Abre portal.example para acceder al enlace del cliente.";
            }
        };

        resume = new LinkLabel
        {
            Location = new Point(32, 400), AutoSize = true,
            Text = "Reanudar la descarga anterior", Font = new Font("Segoe UI", 10F),
            LinkColor = Color.FromArgb(230, 202, 144), Visible = !installed && File.Exists(PartialDownload)
        };
        resume.LinkClicked += async delegate { await Play(true); };
        Controls.Add(resume);

        SetActionsEnabled(true);
        AcceptButton = play;
    }

    /// <summary>
    /// Places a flat button in the shared source row at y 320; only the left edge differs between
    /// the three.
    /// </summary>
    private Button SourceButton(string text, int left)
    {
        var button = new Button
        {
            Location = new Point(left, 320), Size = new Size(190, 33),
            Text = text, FlatStyle = FlatStyle.Flat, ForeColor = ForeColor
        };
        Controls.Add(button);
        return button;
    }

    private void ChooseFolder(object sender, EventArgs args)
    {
        using (var dialog = new FolderBrowserDialog
        {
            Description = "Elige la carpeta de Classic que contiene system, Maps y SysTextures.",
            ShowNewFolderButton = false
        })
        {
            if (dialog.ShowDialog(this) != DialogResult.OK) return;
            selectedFolder = dialog.SelectedPath;
            selectedArchive = null;
            // Picking the system subfolder itself is accepted by stepping up to its parent,
            // because ImportClient looks for system inside the chosen folder.
            if (string.Equals(Path.GetFileName(selectedFolder), "system",
                StringComparison.OrdinalIgnoreCase)) selectedFolder = Path.GetDirectoryName(selectedFolder);
            status.Text = "Carpeta seleccionada. Pulsa Jugar para comprobarla y preparar la copia de Evrotor.";
        }
    }

    private void ChooseArchive(object sender, EventArgs args)
    {
        using (var dialog = new OpenFileDialog
        {
            Filter = "Cliente Classic (*.zip)|*.zip", CheckFileExists = true
        })
        {
            if (dialog.ShowDialog(this) != DialogResult.OK) return;
            selectedArchive = dialog.FileName;
            selectedFolder = null;
            status.Text = "ZIP seleccionado. Pulsa Jugar para comprobarlo e instalarlo.";
        }
    }

    private async Task Play(bool resumeDownload)
    {
        if (preparing) return;

        // A resume ignores any selection, so Prepare gets no folder or archive and is allowed to
        // download.
        string folder = resumeDownload ? null : selectedFolder;
        string archive = resumeDownload ? null : selectedArchive;
        // Nothing to work with: no selection, no installed game and no default archive beside the
        // launcher, so nothing is started.
        if (!resumeDownload && folder == null && archive == null && !File.Exists(GamePath) && !File.Exists(DefaultArchive))
        {
            status.Text = "Elige una carpeta o un ZIP compatible. Si aún no tienes el cliente, pulsa «Descargar ZIP».";
            return;
        }

        preparing = true;
        SetActionsEnabled(false);
        progress.Visible = true;
        status.Text = "Preparando L2 Evrotor…";
        // Created on the UI thread, so ReportPreparation runs there even though Prepare reports
        // from background threads.
        var updates = new Progress<string>(ReportPreparation);
        var started = false;
        try
        {
            // Exceptions thrown inside Prepare resurface at this await and reach the catch blocks
            // below.
            var result = await Task.Run(() => Prepare(updates, folder, archive, resumeDownload));
            if (result == 2) { status.Text = "Selecciona el ZIP del cliente con «Elegir ZIP»."; return; }
            if (result == 3)
            {
                status.Text = "El ZIP no coincide con la versión de Evrotor. Descarga el archivo desde el enlace del cliente.";
                return;
            }
            // Any other non-zero code, including exit codes passed through from the script, lands
            // here; the message depends on whether a partial download survived.
            if (result != 0)
            {
                status.Text = File.Exists(PartialDownload)
                    ? "La instalación se interrumpió. Puedes reanudar la descarga anterior."
                    : "No se pudo completar la instalación. Comprueba la conexión y el espacio disponible.";
                return;
            }
            if (!File.Exists(GamePath)) throw new FileNotFoundException();
            // The process object is disposed at once and only the handle is released; started
            // defers closing until after finally.
            using (var client = Process.Start(new ProcessStartInfo
            {
                FileName = GamePath, WorkingDirectory = SystemFolder, UseShellExecute = true
            })) { if (client == null) throw new InvalidOperationException("Classic no se abrió."); started = true; }
        }
        catch (InvalidDataException error) { status.Text = error.Message; }
        catch (Exception)
        {
            status.Text = "Cierra Classic y comprueba que extrajiste todo el RAR en una carpeta con permiso de escritura.";
        }
        finally
        {
            // Runs on every path; the IsDisposed check keeps a form that is already gone from
            // being touched.
            downloadTimer.Stop();
            preparing = false;
            if (!IsDisposed)
            {
                SetActionsEnabled(true);
                resume.Visible = !File.Exists(GamePath) && File.Exists(PartialDownload);
                progress.Visible = false;
            }
        }
        // Runs after finally has cleared preparing, so the guard in OnFormClosing cannot cancel
        // this close.
        if (started && !IsDisposed) Close();
    }

    private void SetActionsEnabled(bool enabled)
    {
        play.Enabled = download.Enabled = resume.Enabled = enabled;
        // Once the game exists, the source choosers stay disabled, because Prepare refuses a
        // second import.
        browseFolder.Enabled = browseArchive.Enabled = enabled && !File.Exists(GamePath);
    }

    /// <summary>
    /// Maps script output lines to the UI. A line starting with the download prefix switches to the
    /// continuous bar and the polling timer. Lines starting with "Puedes volver" are swallowed
    /// while the timer runs so they do not overwrite the byte counter. Any other line stops the
    /// timer and is shown as is.
    /// </summary>
    private void ReportPreparation(string message)
    {
        if (IsDisposed || !preparing) return;
        if (message.StartsWith("Descargando el cliente base", StringComparison.Ordinal))
        {
            // -1 makes the first poll count as a change, so the stall timer starts fresh.
            lastDownloadSize = -1;
            lastDownloadChange = DateTime.UtcNow;
            progress.Style = ProgressBarStyle.Continuous;
            downloadTimer.Start();
            UpdateDownloadProgress();
            return;
        }
        if (downloadTimer.Enabled && message.StartsWith("Puedes volver", StringComparison.Ordinal))
        {
            return;
        }

        downloadTimer.Stop();
        progress.Style = ProgressBarStyle.Marquee;
        status.Text = message;
    }

    /// <summary>
    /// Polls the partial file's length. A missing file throws FileNotFoundException, an
    /// IOException, and counts as 0. Clamping to ClientBytes keeps the ratio at most 1 and Value
    /// within Maximum. Example: 5,432,091,832 bytes gives a ratio of 0.5, Value 500, and about 5.43
    /// of 10.86 GB (50 %).
    /// </summary>
    private void UpdateDownloadProgress()
    {
        long current = 0;
        try { current = new FileInfo(PartialDownload).Length; }
        catch (IOException) { }
        current = Math.Min(current, ClientBytes);
        if (current != lastDownloadSize)
        {
            lastDownloadSize = current;
            lastDownloadChange = DateTime.UtcNow;
        }
        double ratio = current / (double)ClientBytes;
        progress.Value = (int)(ratio * progress.Maximum);
        string detail = string.Format("Descargando Classic · {0:0.00} de {1:0.00} GB ({2:0} %)",
            current / 1000000000.0, ClientBytes / 1000000000.0, ratio * 100);
        // If the size has not moved for 15 seconds, a waiting line is added under the counter.
        status.Text = DateTime.UtcNow - lastDownloadChange < TimeSpan.FromSeconds(15)
            ? detail
            : detail + Environment.NewLine + "Esperando datos de la descarga…";
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // Only user-initiated closes are cancelled; shutdown and other close reasons proceed
        // during preparation.
        if (preparing && e.CloseReason == CloseReason.UserClosing)
        {
            status.Text = "La instalación sigue en curso. Puedes minimizar esta ventana.";
            e.Cancel = true;
        }
        base.OnFormClosing(e);
    }

    /// <summary>
    /// All paths hang off the executable's directory: Classic\system\l2.exe is the game, and the
    /// archive and its partial file sit beside the launcher.
    /// </summary>
    static readonly string Root = AppDomain.CurrentDomain.BaseDirectory;
    static readonly string ClientFolder = Path.Combine(Root, "Classic");
    static readonly string SystemFolder = Path.Combine(ClientFolder, "system");
    static readonly string GamePath = Path.Combine(SystemFolder, "l2.exe");
    static readonly string DefaultArchive = Path.Combine(Root, "Rivalis-Client-20261121.zip");
    static readonly string PartialDownload = DefaultArchive + ".evrotor-part";

    /// <returns>0 listo, 1 error, 2 falta el cliente, 3 cliente incompatible.</returns>
    static int Prepare(IProgress<string> progress, string folder, string archive, bool resumeDownload)
    {
        var prepareScript = Path.Combine(Root, "Evrotor", "Preparar.cmd");
        if (!File.Exists(prepareScript)) throw new FileNotFoundException();

        // FileShare.None makes this an inter-process lock: a second launcher preparing at the same
        // time fails to open it with an IOException.
        using (var mutex = new FileStream(Path.Combine(Root, "Evrotor", ".instalacion"),
            FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None))
        using (var process = new Process())
        {
            // Import happens only when a folder was chosen and no game is installed yet.
            if (folder != null && !File.Exists(GamePath)) ImportClient(folder, progress);
            // An existing game without the marker that ImportClient writes is refused rather than
            // modified.
            if (File.Exists(GamePath) &&
                !File.Exists(Path.Combine(ClientFolder, ".evrotor-ready")))
            {
                throw new InvalidDataException(
                    "La carpeta Classic local ya existe. Usa una carpeta nueva para el launcher y selecciona esa copia.");
            }
            // A ZIP of any other size is rejected before the script sees it.
            if (archive != null && new FileInfo(archive).Length != ClientBytes)
                throw new InvalidDataException("El ZIP no tiene el tamaño esperado. Comprueba que se haya descargado completo desde el enlace de Classic.");

            // cmd /d skips AutoRun commands and /c exits after the script; WorkingDirectory Root
            // makes the relative script path resolve.
            process.StartInfo = new ProcessStartInfo
            {
                FileName = Path.Combine(Environment.SystemDirectory, "cmd.exe"),
                Arguments = "/d /c Evrotor\\Preparar.cmd /preparar",
                WorkingDirectory = Root, UseShellExecute = false,
                CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true
            };
            // The script receives download permission and the local ZIP path through the
            // environment; an empty string means no ZIP was chosen.
            process.StartInfo.EnvironmentVariables["EVROTOR_ALLOW_DOWNLOAD"] = resumeDownload ? "1" : "0";
            process.StartInfo.EnvironmentVariables["EVROTOR_LOCAL_ZIP"] = archive ?? "";
            process.OutputDataReceived += delegate(object sender, DataReceivedEventArgs e)
            {
                if (progress != null && !string.IsNullOrWhiteSpace(e.Data)) progress.Report(e.Data);
            };
            // Standard error is read and discarded so a full pipe cannot stall the script.
            process.ErrorDataReceived += delegate { };
            if (!process.Start()) return 1;
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            // The parameterless WaitForExit also waits for the asynchronous output handlers to
            // drain.
            process.WaitForExit();
            if (process.ExitCode != 0) return process.ExitCode;

            if (progress != null) progress.Report("Aplicando la entrada de L2 Evrotor…");
            // Repeated on every successful run; ApplyBranding skips the font when it already
            // matches and skips images that are already identical.
            ApplyBranding(ClientFolder, Path.Combine(Root, "Evrotor", "Entrada"));
            return 0;
        }
    }

    /// <summary>
    /// Accepts a source only if its l2.exe and Engine.dll match fixed SHA-256 digests. It copies
    /// the listed folders into a uniquely named staging folder beside the launcher, adds the
    /// launcher's L2.ini, a Screenshot folder and the marker file, then moves staging into place so
    /// an incomplete copy never appears as Classic.
    /// </summary>
    static void ImportClient(string source, IProgress<string> progress)
    {
        var importedSystem = Path.Combine(source, "system");
        var executable = Path.Combine(importedSystem, "l2.exe");
        var engine = Path.Combine(importedSystem, "Engine.dll");
        if (!File.Exists(executable) || !File.Exists(engine) ||
            Digest(executable) != "3A3D5ACB831EBE6EEBD9004A36AF5DEF1DA3D0462D2DA4CA7D9C76F31C71AB2F" ||
            Digest(engine) != "332AA423461C528C2BF3A7E1F961CBD33C71A263717435570562DDC49AA97A49")
        {
            throw new InvalidDataException("Esa versión no es compatible. Puedes descargar el ZIP de Classic para Evrotor.");
        }
        if (Directory.Exists(ClientFolder))
            throw new InvalidDataException("Ya existe una carpeta Classic junto al launcher. Extrae el RAR en una carpeta nueva para importar otra copia.");

        // Staging sits in Root, on the same volume as ClientFolder, which Directory.Move requires.
        var staging = Path.Combine(Root, "Classic.importando-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(staging);
        try
        {
            foreach (var folder in new[] { "Animations", "L2text", "L2text_classic", "Maps", "music", "Sounds",
                "StaticMeshes", "system", "SysTextures", "Textures", "Video", "Voice" })
            {
                if (progress != null) progress.Report("Copiando Classic desde este equipo · " + folder);
                // A listed folder missing from the source makes GetAttributes throw, and the whole
                // import fails.
                CopyClientDirectory(Path.Combine(source, folder), Path.Combine(staging, folder));
            }
            // Overwrites nothing from the source, since CopyClientDirectory skips L2.ini; the
            // launcher's own copy becomes the client's configuration.
            File.Copy(Path.Combine(Root, "Evrotor", "L2.ini"), Path.Combine(staging, "system", "L2.ini"), true);
            Directory.CreateDirectory(Path.Combine(staging, "Screenshot"));
            File.WriteAllText(Path.Combine(staging, ".evrotor-ready"), "L2 Evrotor Classic");
            Directory.Move(staging, ClientFolder);
        }
        finally { if (Directory.Exists(staging)) Directory.Delete(staging, true); }
    }

    /// <summary>
    /// Recursive copy that rejects any linked directory at every level, silently skips linked
    /// files, and leaves out logs, dumps and per-user ini files. CopyTo does not overwrite, which
    /// is fine because every destination folder is new.
    /// </summary>
    static void CopyClientDirectory(string source, string destination)
    {
        if ((File.GetAttributes(source) & FileAttributes.ReparsePoint) != 0)
            throw new InvalidDataException("La copia seleccionada contiene una carpeta enlazada. Selecciona la instalación original.");
        Directory.CreateDirectory(destination);
        foreach (var file in new DirectoryInfo(source).EnumerateFiles())
        {
            if ((file.Attributes & FileAttributes.ReparsePoint) != 0) continue;
            if (file.Extension.Equals(".log", StringComparison.OrdinalIgnoreCase) ||
                file.Extension.Equals(".dmp", StringComparison.OrdinalIgnoreCase) ||
                file.Name.Equals("L2.ini", StringComparison.OrdinalIgnoreCase) ||
                file.Name.Equals("AutoLogin.ini", StringComparison.OrdinalIgnoreCase) ||
                file.Name.Equals("UIDEV.ini", StringComparison.OrdinalIgnoreCase)) continue;
            file.CopyTo(Path.Combine(destination, file.Name));
        }
        foreach (var child in Directory.EnumerateDirectories(source))
            CopyClientDirectory(child, Path.Combine(destination, Path.GetFileName(child)));
    }

    /// <summary>
    /// Brings the menu font to a fixed target digest and syncs six splash images from source. The
    /// font must be either already patched or the known base; any other digest throws. With
    /// patchMenu false the font step is skipped by assuming the target digest.
    /// </summary>
    internal static void ApplyBranding(string clientFolder, string source, bool patchMenu = true)
    {
        var textures = Path.Combine(clientFolder, "SysTextures");
        var font = Path.Combine(textures, "L2Font-eu.utx");
        var fontDigest = patchMenu ? Digest(font) :
            "F279F3CCF88313FEF9C768D10C2A55B78B46B54C54426B6F3768CB909E1F9C6A";
        if (fontDigest != "F279F3CCF88313FEF9C768D10C2A55B78B46B54C54426B6F3768CB909E1F9C6A")
        {
            if (fontDigest != "36E06C208515503BA70132A8E02ABE2F8329E6033AAA50CF3666D1A2F314AC12")
                throw new InvalidDataException("La base del menú no coincide con la versión de Classic esperada.");
            // The patch is written into a copy, and the original font is replaced only after the
            // result is verified.
            var patched = font + ".evrotor-new";
            File.Copy(font, patched, true);
            try
            {
                using (var reader = new BinaryReader(File.OpenRead(Path.Combine(source, "Menu.evrotor"))))
                using (var output = File.Open(patched, FileMode.Open, FileAccess.Write))
                {
                    // Menu.evrotor layout, little-endian: an int32 count from 1 to 256, then per
                    // record an int64 offset, an int32 length and that many bytes; the file must
                    // end exactly after the last record.
                    int patches = reader.ReadInt32();
                    if (patches < 1 || patches > 256) throw new InvalidDataException();
                    long previousEnd = 0;
                    for (int i = 0; i < patches; i++)
                    {
                        long offset = reader.ReadInt64();
                        int length = reader.ReadInt32();
                        // Records must be ascending and non-overlapping and must lie inside the
                        // existing file, so its size never changes. Example: offset 100 and length
                        // 20 set previousEnd to 120, so a next offset of 110 is rejected.
                        if (offset < previousEnd || length < 1 || length > 800000 || offset > output.Length - length)
                            throw new InvalidDataException();
                        var data = reader.ReadBytes(length);
                        if (data.Length != length) throw new EndOfStreamException();
                        output.Position = offset;
                        output.Write(data, 0, length);
                        previousEnd = offset + length;
                    }
                    if (reader.BaseStream.Position != reader.BaseStream.Length)
                        throw new InvalidDataException();
                }
                // The patched copy must hash to the same target digest that marks an
                // already-patched font.
                if (Digest(patched) != "F279F3CCF88313FEF9C768D10C2A55B78B46B54C54426B6F3768CB909E1F9C6A")
                    throw new InvalidDataException("No coincide el nuevo logo de Evrotor.");
                // Null means no backup is kept; afterwards the temporary name no longer exists.
                File.Replace(patched, font, null);
            }
            finally { if (File.Exists(patched)) File.Delete(patched); }
        }

        foreach (var image in new[] { "sp_32b_01.bmp", "sp_32b_02.bmp", "sp_32b_03.bmp",
            "sp_256_01.bmp", "sp_256_02.bmp", "sp_256_03.bmp" })
        {
            var replacement = Path.Combine(source, image);
            var target = Path.Combine(textures, image);
            // Copies when the target is missing or its content differs, so unchanged images are
            // not rewritten.
            if (!File.Exists(target) || Digest(replacement) != Digest(target))
                File.Copy(replacement, target, true);
        }
    }

    /// <summary>
    /// Returns uppercase hexadecimal SHA-256 without dashes, the form every digest constant here
    /// uses.
    /// </summary>
    internal static string Digest(string path)
    {
        using (var stream = File.OpenRead(path))
        using (var sha = SHA256.Create())
            return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "");
    }

    /// <summary>
    /// Header control that crops an embedded picture to fill its width, darkens it with a vertical
    /// gradient, and draws the title text on top.
    /// </summary>
    internal sealed class Banner : Control
    {
        private readonly Image art;

        internal Banner()
        {
            DoubleBuffered = true;
            // The image is copied into a new Bitmap because Image.FromStream needs its stream for
            // the image's lifetime, and this stream is closed here.
            using (var stream = typeof(Banner).Assembly.GetManifestResourceStream("EvrotorHero"))
            using (var resource = Image.FromStream(stream))
            { art = new Bitmap(resource); }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            var g = e.Graphics;
            g.InterpolationMode = InterpolationMode.HighQualityBicubic;
            // Crop height that matches the control's aspect ratio. Example: 1280×800 art in a
            // 640×256 control gives 1280×256/640 = 512, so the crop starts at (800−512)/2 = 144;
            // shorter art starts at 0 and is clamped to its height.
            int sourceHeight = (int)((double)art.Width * Height / Width);
            var source = new Rectangle(0,
                Math.Max(0, (art.Height - sourceHeight) / 2), art.Width,
                Math.Min(sourceHeight, art.Height));
            g.DrawImage(art, ClientRectangle, source, GraphicsUnit.Pixel);
            // Runs from a nearly transparent tint at the top to an almost opaque form color at the
            // bottom, blending the picture into the window.
            using (var shade = new LinearGradientBrush(ClientRectangle,
                Color.FromArgb(46, 13, 23, 19), Color.FromArgb(247, 21, 25, 23),
                LinearGradientMode.Vertical))
            { g.FillRectangle(shade, ClientRectangle); }

            using (var title = new Font("Segoe UI", 38F, FontStyle.Bold))
            using (var subtitle = new Font("Segoe UI Semibold", 12F, FontStyle.Regular))
            using (var ivory = new SolidBrush(Color.FromArgb(247, 237, 212)))
            using (var gold = new SolidBrush(Color.FromArgb(226, 190, 113)))
            {
                g.DrawString("L2 EVROTOR", title, ivory, 25F, 145F);
                g.DrawString("CLASSIC  /  GOOD VS EVIL", subtitle, gold, 32F, 220F);
                g.FillRectangle(gold, 32, 245, 82, 2);
            }
        }

        protected override void Dispose(bool disposing)
        {
            // The Bitmap copy is owned by this control and released only on explicit disposal.
            if (disposing) art.Dispose();
            base.Dispose(disposing);
        }
    }
}
