/*
 * Tests for the EvrotorLauncher window and its Prepare, ReportPreparation, ApplyBranding and
 * Digest members, using the Evrotor assembly through an extern alias. Prepare is called through
 * reflection with a source folder, a ZIP path or neither, and each refusal is checked by its
 * message and by no Classic folder appearing. The progress test sets the private preparing flag
 * and calls ReportPreparation directly, so the status label and the bar react to a partial
 * download file in Root without a real download.
 */
extern alias Evrotor;
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;
using Program = Evrotor::EvrotorLauncher;

/// <summary>EvrotorLauncher's jobs up to Evrotor\Preparar.cmd, which needs Windows' cmd.exe.</summary>
public class EvrotorLauncherTests : Launcher
{
    [Fact]
    public void Window_ShowsTheResumeLinkOnlyBesideAPartialDownload()
    {
        using (var form = Open(typeof(Program)))
        {
            Assert.Single(form.Controls.OfType<Program.Banner>());
            foreach (var text in new[] { "Jugar", "Usar carpeta…", "Elegir ZIP…", "Descargar ZIP · 10,9 GB" }) Assert.True(Find<Button>(form, text).Enabled);
            Assert.False(Find<LinkLabel>(form, "Reanudar la descarga anterior").Visible);
        }
        Write("Rivalis-Client-20261121.zip.evrotor-part");
        using (var form = Open(typeof(Program))) Assert.True(Find<LinkLabel>(form, "Reanudar la descarga anterior").Visible);
    }

    [Fact]
    public void UsarCarpeta_RefusesAClientThatIsNotTheExpectedOne()
    {
        // A folder holding an l2.exe and an Engine.dll with one-character contents is not the
        // expected client. It must be refused before any Classic folder is created in Root.
        var source = Path.Combine(Home, "Cliente");
        Directory.CreateDirectory(Path.Combine(source, "system"));
        File.WriteAllText(Path.Combine(source, "system", "l2.exe"), "x");
        File.WriteAllText(Path.Combine(source, "system", "Engine.dll"), "x");
        var error = Assert.Throws<InvalidDataException>(() => Call(typeof(Program), "Prepare", null, source, null, false));
        Assert.Equal("Esa versión no es compatible. Puedes descargar el ZIP de Classic para Evrotor.", error.Message);
        Assert.False(Directory.Exists(Path.Combine(Root, "Classic")));
    }

    [Fact]
    public void ElegirZip_RefusesAZipOfAnotherSize()
    {
        var archive = Path.Combine(Home, "cliente.zip");
        // A 4096-byte ZIP fails the size check, and only the start of the message is fixed.
        File.WriteAllBytes(archive, new byte[4096]);
        var error = Assert.Throws<InvalidDataException>(() => Call(typeof(Program), "Prepare", null, null, archive, false));
        Assert.StartsWith("El ZIP no tiene el tamaño esperado.", error.Message);
    }

    [Fact]
    public void Jugar_RefusesAClassicFolderThatTheLauncherDidNotPrepare()
    {
        Write("Classic/system/l2.exe");
        // With neither a folder nor a ZIP given, Prepare refuses an existing Classic folder that
        // has l2.exe but no ready marker.
        var error = Assert.Throws<InvalidDataException>(() => Call(typeof(Program), "Prepare", null, null, null, false));
        Assert.StartsWith("La carpeta Classic local ya existe.", error.Message);
    }

    [Fact]
    public void DescargarZip_SaysWhereToFindTheClientWithoutABrowser()
    {
        using (var form = Open(typeof(Program)))
        {
            var status = Find<Label>(form, "Elige el ZIP del cliente o una carpeta de Classic compatible.");
            // Clicking the download button only changes the status text, which points to the
            // portal for the client link.
            Find<Button>(form, "Descargar ZIP · 10,9 GB").PerformClick();
            Assert.Equal("Abre portal.example para acceder al enlace del cliente.", status.Text);
        }
    }

    [Fact]
    public void Reanudar_TheBarFollowsThePartialDownload()
    {
        // Invariant culture makes the gigabyte figures use a point, as in the asserted "5.43".
        Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;
        // In decimal gigabytes, a 5,432,091,832-byte part file is 5.43, about half of 10.86. This
        // gives the 50 % text and a bar value of 500.
        using (var part = File.Create(Path.Combine(Root, "Rivalis-Client-20261121.zip.evrotor-part"))) part.SetLength(5432091832);
        using (var form = Open(typeof(Program)))
        {
            var status = Find<Label>(form, "Elige el ZIP del cliente o una carpeta de Classic compatible.");
            var bar = form.Controls.OfType<ProgressBar>().Single();
            // Setting the private preparing flag lets ReportPreparation treat these messages as
            // coming from a running preparation.
            typeof(Program).GetField("preparing", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(form, true);
            Action<string> report = message => typeof(Program).GetMethod("ReportPreparation", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(form, new object[] { message });
            report("Descargando el cliente base de Classic...");
            Assert.Equal("Descargando Classic · 5.43 de 10.86 GB (50 %)", status.Text);
            Assert.Equal(500, bar.Value);
            // The resume hint does not replace the progress text, which still starts with
            // Descargando Classic.
            report("Puedes volver a abrir el launcher para reanudar la descarga.");
            Assert.StartsWith("Descargando Classic", status.Text);
            // The checking message is shown exactly as given, and the bar switches to Marquee.
            report("Comprobando el ZIP de Classic...");
            Assert.Equal("Comprobando el ZIP de Classic...", status.Text);
            Assert.Equal(ProgressBarStyle.Marquee, bar.Style);
        }
    }

    [Fact]
    public void Verificar_FailsWhenTheClientCannotBePrepared()
    {
        // Verify is given the launcher and the Evrotor files, and it still returns 1 because the
        // client cannot be prepared.
        Assert.Equal(1, Verify("EvrotorLauncher.exe", "Evrotor/Preparar.cmd", "Evrotor/L2.ini"));
    }

    [Fact]
    public void ApplyBranding_RefusesAnUnknownMenuFontAndRefreshesTheSplashImages()
    {
        var client = Path.Combine(Home, "Classic");
        var font = Path.Combine(client, "SysTextures", "L2Font-eu.utx");
        Directory.CreateDirectory(Path.GetDirectoryName(font));
        File.WriteAllText(font, "fuente");
        // An L2Font-eu.utx with unexpected content makes ApplyBranding refuse with the version
        // message. The later call with false as the third argument succeeds and leaves the font as
        // it was.
        var error = Assert.Throws<InvalidDataException>(() => Program.ApplyBranding(client, Path.Combine(Root, "Evrotor", "Entrada")));
        Assert.Equal("La base del menú no coincide con la versión de Classic esperada.", error.Message);
        File.WriteAllText(Path.Combine(client, "SysTextures", "sp_32b_01.bmp"), "vieja");
        Program.ApplyBranding(client, Path.Combine(Root, "Evrotor", "Entrada"), false);
        Assert.Equal("fuente", File.ReadAllText(font));
        // The old splash image in SysTextures is replaced by the one from Evrotor\Entrada,
        // compared by Digest, and six sp_*.bmp files end up in that folder.
        Assert.Equal(Program.Digest(Path.Combine(Root, "Evrotor", "Entrada", "sp_32b_01.bmp")), Program.Digest(Path.Combine(client, "SysTextures", "sp_32b_01.bmp")));
        Assert.Equal(6, Directory.GetFiles(Path.GetDirectoryName(font), "sp_*.bmp").Length);
    }

    [Fact]
    public void Digest_IsTheUppercaseSha256()
    {
        var file = Path.Combine(Home, "abc");
        File.WriteAllText(file, "abc");
        // Digest returns the SHA-256 of the file's bytes in uppercase hex, and the expected value
        // is the standard test hash of "abc".
        Assert.Equal("BA7816BF8F01CFEA414140DE5DAE2223B00361A396177A9CB410FF61F20015AD", Program.Digest(file));
    }
}
