/*
 * Tests for the ClassicStart window, its Prepare step, the saved-account store and the game-ticket
 * writer, run against the Classic assembly through an extern alias. Each test lays out files under
 * Root and Home with the shared Launcher helpers. It then either opens the form and clicks its
 * buttons or calls a member directly, and checks the status text, the button captions or the
 * exception message. The account tests go through ClassicSavedAccount's Save, Read and Forget and
 * through ClassicLauncherAccess's Remember, Forget and WriteGameTicket.
 */
extern alias Classic;
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using Xunit;
using Access = Classic::ClassicLauncherAccess;
using Accounts = Classic::ClassicSavedAccount;
using Program = Classic::ClassicStart;

/// <summary>ClassicStart's jobs; Descargar and Cuenta need the stand-in server of stubs/start.</summary>
public class ClassicStartTests : Launcher
{
    /// <summary>
    /// A fixed 64-character token used wherever a well-formed saved session is needed, so that in
    /// the SavedAccount cases only the part under test is malformed.
    /// </summary>
    static readonly string Token = new string('a', 64);

    [Fact]
    public void Window_ShowsTheBannerAndTheButtonsForTheClientAndAccount()
    {
        // With nothing written yet, the window offers Descargar rather than Jugar, and the account
        // button has the plain Cuenta caption.
        using (var form = Open(typeof(Program)))
        {
            Assert.Single(form.Controls.OfType<Classic::EvrotorLauncher.Banner>());
            Find<Button>(form, "Descargar");
            Find<Button>(form, "Cuenta");
        }
        // An l2.exe and a ready marker holding "managed" with a CRLF ending are enough to get
        // Jugar, so the line ending is accepted. A saved session puts its username into the Cuenta
        // caption.
        Write("Classic/system/l2.exe");
        Write(".evrotor/ready-v2", "managed\r\n");
        new Accounts().Save(new Accounts.Session("prueba", Token));
        using (var form = Open(typeof(Program)))
        {
            Find<Button>(form, "Jugar");
            Find<Button>(form, "Cuenta: prueba");
        }
        // Only the exact marker counts, and an unreadable saved account asks to be saved again.
        Write(".evrotor/ready-v2", "Classic");
        // Overwriting account.dat in the Classic home folder with plain text makes it unreadable
        // as a saved session.
        File.WriteAllText(Path.Combine(Home, "L2 Evrotor Classic", "account.dat"), "dañado");
        using (var form = Open(typeof(Program)))
        {
            Find<Button>(form, "Descargar");
            Find<Button>(form, "Cuenta · volver a guardar");
        }
    }

    [Fact]
    public void Descargar_AcceptsThePatchAndRefusesAWrongClientZip()
    {
        // A zero-filled 4096-byte client ZIP sits in Root, so the download path finds a ZIP that
        // does not match.
        File.WriteAllBytes(Path.Combine(Root, "Rivalis-Client-20261121.zip"), new byte[4096]);
        using (var form = Open(typeof(Program)))
        {
            var status = Find<Label>(form, "Descarga L2 Evrotor Classic para empezar.");
            Find<Button>(form, "Descargar").PerformClick();
            // Cuenta being enabled again is the condition handed to Pump to mark the end of the
            // job.
            Pump(() => Find<Button>(form, "Cuenta").Enabled);
            Assert.Equal("El ZIP de Classic está incompleto o es de otra versión. Vuelve a pulsar Descargar.", status.Text);
        }
        string expected;
        // The patch at .evrotor\parche-v2.zip must match the hash embedded in the assembly even
        // though the client ZIP was refused.
        using (var reader = new StreamReader(typeof(Program).Assembly.GetManifestResourceStream("EvrotorPatchHash"))) expected = reader.ReadToEnd();
        Assert.Equal(expected, Classic::EvrotorLauncher.Digest(Path.Combine(Root, ".evrotor", "parche-v2.zip")));
        // A refused client ZIP leaves no ready marker, and the ZIP itself is not deleted.
        Assert.False(File.Exists(Path.Combine(Root, ".evrotor", "ready-v2")));
        Assert.True(File.Exists(Path.Combine(Root, "Rivalis-Client-20261121.zip")));
    }

    [Fact]
    public void Prepare_RefusesAMissingClientZipLinksAndAForeignClassicFolder()
    {
        // The refusals come in this order: no client ZIP at all, then a link at the patch path,
        // then an existing Classic folder that holds l2.exe.
        var error = Assert.Throws<InvalidDataException>(() => Call(typeof(Program), "Prepare", null, false));
        Assert.Equal("El cliente base de prueba no está disponible.", error.Message);
        Link(Path.Combine(Root, ".evrotor", "parche-v2.zip"));
        error = Assert.Throws<InvalidDataException>(() => Call(typeof(Program), "Prepare", null, true));
        Assert.Equal("Usa una carpeta de Classic que esté en este equipo.", error.Message);
        Write("Classic/system/l2.exe");
        error = Assert.Throws<InvalidDataException>(() => Call(typeof(Program), "Prepare", null, true));
        Assert.StartsWith("Ya existe una carpeta Classic de otra versión", error.Message);
    }

    [Fact]
    public void Jugar_StopsBeforeStartingAClientThatWasChanged()
    {
        // The item table is written with content of its own, so the test can check that Jugar
        // leaves it untouched.
        var table = Write("Classic/system/EtcItemgrp_Classic.dat", "propia");
        Write("Classic/system/Interface.u");
        Write("Classic/system/l2.exe");
        Write(".evrotor/ready-v2", "managed");
        using (var form = Open(typeof(Program)))
        {
            var status = Find<Label>(form, "Classic está listo.");
            Find<Button>(form, "Jugar").PerformClick();
            Pump(() => Find<Button>(form, "Cuenta").Enabled);
            Assert.Equal("Esta tabla de objetos tiene cambios propios. Se ha conservado.", status.Text);
            Assert.Equal("propia", File.ReadAllText(table));
            // With a saved account the ticket comes first, and only for the expected Interface.u.
            new Accounts().Save(new Accounts.Session("prueba", Token));
            // The Interface.u written above is not the expected file, so this run ends with the
            // access-update message and the form stays open.
            Find<Button>(form, "Jugar").PerformClick();
            Pump(() => Find<Button>(form, "Cuenta").Enabled);
            Assert.Equal("Esta instalación de Classic necesita la actualización de acceso guardado.", status.Text);
            Assert.False(form.IsDisposed);
        }
    }

    [Fact]
    public void Cuenta_SavesAndForgetsTheAccountThroughThePortal()
    {
        var accounts = new Accounts();
        // Remember refuses a wrong password with the message that asks for the account to be saved
        // again. A correct password yields a session that Save can store.
        var error = Assert.Throws<InvalidDataException>(() => Access.Remember("prueba", "otra"));
        Assert.Equal("El acceso guardado no es válido. Entra en Cuenta para volver a guardarlo.", error.Message);
        accounts.Save(Access.Remember("prueba", "Evrotor2026"));
        var saved = accounts.Read();
        Assert.Equal("prueba", saved.Username);
        // Forget runs on the portal side with the saved session and also on the local store, after
        // which Read returns null.
        Access.Forget(saved);
        accounts.Forget();
        Assert.Null(accounts.Read());
    }

    [Fact]
    public void Verificar_FailsWithoutTheClientZip()
    {
        // Without the client ZIP, the verification run of ClassicStart.exe returns exit code 1.
        Assert.Equal(1, Verify("ClassicStart.exe"));
    }

    [Fact]
    public void SavedAccount_RefusesLinksOversizedFilesAndBadContents()
    {
        var path = Path.Combine(Home, "cuenta.dat");
        // The private static Entropy is read through reflection, so the cases can encrypt with
        // DPAPI for the current user as the store does and produce files that decrypt but are
        // malformed.
        var entropy = (byte[])typeof(Accounts).GetField("Entropy", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic).GetValue(null);
        // The cases are a 4097-byte file, a valid username and token followed by an extra newline,
        // a two-letter username with the token, and a link in place of the file. Each must make
        // Read throw InvalidDataException.
        var cases = new Action[] {
            () => File.WriteAllBytes(path, new byte[4097]),
            () => File.WriteAllBytes(path, ProtectedData.Protect(Encoding.ASCII.GetBytes("prueba\n" + Token + "\n"), entropy, DataProtectionScope.CurrentUser)),
            () => File.WriteAllBytes(path, ProtectedData.Protect(Encoding.ASCII.GetBytes("pr\n" + Token), entropy, DataProtectionScope.CurrentUser)),
            () => { File.Delete(path); Link(path); } };
        foreach (var write in cases)
        {
            write();
            Assert.Throws<InvalidDataException>(() => new Accounts(path).Read());
        }
    }

    [Fact]
    public void WriteGameTicket_RefusesValuesThatCouldAddKeys()
    {
        var path = Path.Combine(Home, "EvrotorPlay.ini");
        // A newline in either the username or the ticket could start a new key in the INI file, so
        // both are refused and the file is never created.
        Assert.Throws<InvalidDataException>(() => Access.WriteGameTicket(path, "prueba\nTicket=1", "~abcdefghijklmno"));
        Assert.Throws<InvalidDataException>(() => Access.WriteGameTicket(path, "prueba", "~abcdefghijklmn\n"));
        Assert.False(File.Exists(path));
    }
}
