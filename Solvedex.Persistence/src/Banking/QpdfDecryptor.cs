/*
 * Decrypts a password-protected PDF by running an external qpdf executable on temporary copies of
 * the bytes. FindQpdfExecutable picks the binary, and TryDecrypt writes the input to a temp file,
 * runs qpdf with a 15-second limit and reads the output file back. TryDelete removes both temp
 * files in the finally block. Every failure, from a missing binary to a thrown exception, ends as
 * a logged warning and a null result.
 */
using System.Diagnostics;
using Serilog;

namespace Solvedex.Persistence.Banking;

/// <summary>
/// Respaldo para el descifrado de PdfPig: si un PDF de banco no puede abrirse, se llama a qpdf como proceso externo
/// y se usa el archivo ya descifrado.
/// </summary>
public static class QpdfDecryptor
{
    /// <summary>Intenta descifrar el archivo usando qpdf. Devuelve null si qpdf no existe, falla, no responde a tiempo o la contraseña es incorrecta.</summary>
    public static byte[]? TryDecrypt(byte[] encryptedPdfBytes, string password)
    {
        string? qpdfExecutable = FindQpdfExecutable();

        if (qpdfExecutable is null)
        {
            Log.Warning("QpdfDecryptor: no se encontró qpdf.exe (se buscó junto al ejecutable de Solvedex y en el PATH del sistema) — no se puede usar el respaldo.");
            return null;
        }

        Log.Information("QpdfDecryptor: usando {QpdfPath}", qpdfExecutable);

        // Both temp files are created before the try so the finally block can delete them on every
        // later path; GetTempFileName already creates the output file empty, and qpdf writes over
        // it.
        string tempInput = Path.GetTempFileName();
        string tempOutput = Path.GetTempFileName();

        try
        {
            File.WriteAllBytes(tempInput, encryptedPdfBytes);

            var startInfo = new ProcessStartInfo
            {
                FileName = qpdfExecutable,
                RedirectStandardError = true,
                RedirectStandardOutput = true,
                UseShellExecute = false,
                CreateNoWindow = true,
            };
            // Each ArgumentList entry is passed as its own argument, so spaces in the password or
            // temp paths need no quoting.
            startInfo.ArgumentList.Add("--password=" + password);
            startInfo.ArgumentList.Add("--decrypt");
            startInfo.ArgumentList.Add(tempInput);
            startInfo.ArgumentList.Add(tempOutput);

            using Process? process = Process.Start(startInfo);

            if (process is null)
            {
                Log.Warning("QpdfDecryptor: Process.Start devolvió null para {QpdfPath}", qpdfExecutable);
                return null;
            }

            // Stderr is drained asynchronously before waiting so qpdf cannot stall on a full error
            // pipe during WaitForExit.
            Task<string> stderrReader = process.StandardError.ReadToEndAsync();

            if (!process.WaitForExit(15000))
            {
                // Kill can throw if the process exits right after the timeout; that is ignored
                // because the result is null either way.
                try { process.Kill(); } catch { }

                Log.Warning("QpdfDecryptor: qpdf no terminó en 15 segundos, se mató el proceso.");
                return null;
            }

            string stderr = stderrReader.Result;
            int exitCode = process.ExitCode;

            // Exit code 3 is accepted alongside 0, as the log below treats it as warnings with a
            // usable file; any other code discards the output.
            if ((exitCode != 0 && exitCode != 3) || !File.Exists(tempOutput))
            {
                Log.Warning("QpdfDecryptor: qpdf terminó con código {ExitCode}. Stderr: {Stderr}", process.ExitCode, stderr);
                return null;
            }

            if (process.ExitCode == 3)
            {
                Log.Information("QpdfDecryptor: qpdf terminó con advertencias (código 3) pero el archivo es utilizable — {Stderr}", stderr);
            }

            byte[] result = File.ReadAllBytes(tempOutput);
            Log.Information("QpdfDecryptor: éxito, {Bytes} bytes descifrados.", result.Length);
            // The output temp file exists from the start, so a run that wrote nothing gives zero
            // bytes here, which becomes null instead of an empty PDF.
            return result.Length > 0 ? result : null;
        }
        catch (Exception exception)
        {
            Log.Warning(exception, "QpdfDecryptor: excepción al intentar ejecutar qpdf.");
            return null;
        }
        finally
        {
            TryDelete(tempInput);
            TryDelete(tempOutput);
        }
    }

    private static void TryDelete(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch
        {
            // Si el archivo temporal no se puede borrar, se deja.
        }
    }

    /// <summary>
    /// Search order is the qpdf subfolder next to the app, then the app folder, then each PATH
    /// entry in order; the first existing qpdf.exe wins.
    /// </summary>
    private static string? FindQpdfExecutable()
    {
        string baseDirectory = AppContext.BaseDirectory;

        string bundled = Path.Combine(baseDirectory, "qpdf", "qpdf.exe");
        if (File.Exists(bundled))
        {
            return bundled;
        }

        string bundledAtRoot = Path.Combine(baseDirectory, "qpdf.exe");
        if (File.Exists(bundledAtRoot))
        {
            return bundledAtRoot;
        }

        string? pathEnvironment = Environment.GetEnvironmentVariable("PATH");

        if (pathEnvironment is null)
        {
            return null;
        }

        foreach (string directory in pathEnvironment.Split(Path.PathSeparator))
        {
            try
            {
                // Path.Combine throws ArgumentException for entries with invalid path characters;
                // the catch skips such an entry and the search continues.
                string candidate = Path.Combine(directory, "qpdf.exe");
                if (File.Exists(candidate))
                {
                    return candidate;
                }
            }
            catch (ArgumentException)
            {
                // Ignorar entradas inválidas del PATH.
            }
        }

        return null;
    }
}
