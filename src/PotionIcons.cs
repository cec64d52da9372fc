/*
 * Replaces the item table beside the given game executable with a copy embedded in the assembly,
 * but only when the table's digest matches the known unmodified one; an already patched table is
 * left as is, and any other content raises an error.
 */
using System;
using System.IO;
using System.Reflection;

internal static class PotionIcons
{
    private const string PatchedDigest = "E628FDDC054777CABDA1088CE6B9F53DD41221B1C86A5CDD850F3A0F207B45A4";
    private const string OriginalDigest = "0ED5220F33AAE48A450DB5AFFBD9F7646B6D327037792FF82236CBF7B5E41D0D";
    private const string Resource = "EvrotorPotionIcons";

    internal static void Install(string game)
    {
        string table = Path.Combine(Path.GetDirectoryName(game), "EtcItemgrp_Classic.dat");
        // Rejects a table that is a reparse point, such as a symbolic link.
        if ((File.GetAttributes(table) & FileAttributes.ReparsePoint) != 0) throw new InvalidDataException("La tabla de objetos debe estar dentro de Classic.");
        string digest = EvrotorLauncher.Digest(table);
        if (digest == PatchedDigest) return;
        if (digest != OriginalDigest) throw new InvalidDataException("Esta tabla de objetos tiene cambios propios. Se ha conservado.");
        string temp = table + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            using (Stream source = Assembly.GetExecutingAssembly().GetManifestResourceStream(Resource))
            using (FileStream destination = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                source.CopyTo(destination);
            }
            if (EvrotorLauncher.Digest(temp) != PatchedDigest) throw new InvalidDataException("Error al verificar los iconos.");
            // The digest is checked again just before swapping, so a table changed since the first
            // check is not overwritten; the next line then reports that case.
            if (EvrotorLauncher.Digest(table) == OriginalDigest) File.Replace(temp, table, null);
            if (EvrotorLauncher.Digest(table) != PatchedDigest) throw new IOException("La tabla de objetos ha cambiado.");
        }
        finally
        {
            // After a successful File.Replace the temporary file is gone, so this only removes
            // leftovers from failed attempts.
            if (File.Exists(temp)) File.Delete(temp);
        }
    }
}
