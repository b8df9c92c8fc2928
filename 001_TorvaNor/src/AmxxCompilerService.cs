/*
 * Compiles a Pawn source with the AMX Mod X compiler that ships beside the client in Tools/amxx,
 * writing the .amxx beside the source.
 */
using System.Diagnostics;
using System.IO;

namespace TorvaNor;

internal sealed record AmxxCompileResult(bool Success, string Output, string AmxxPath);

internal static class AmxxCompilerService
{
    private static readonly string CompilerPath = Path.Combine(AppContext.BaseDirectory, "Tools", "amxx", "amxxpc.exe");

    /// <summary>
    /// Success needs exit code 0 and the .amxx written. The compiler runs from its own folder, so
    /// it finds its include folder there.
    /// </summary>
    public static async Task<AmxxCompileResult> CompileAsync(string source)
    {
        var amxx = Path.ChangeExtension(source, ".amxx");
        if (!File.Exists(CompilerPath))
            return new(false, $"Compilatorul AMX Mod X lipsește: {CompilerPath}", amxx);
        var info = new ProcessStartInfo(CompilerPath, $"\"{source}\" -o\"{amxx}\"")
        {
            WorkingDirectory = Path.GetDirectoryName(CompilerPath), UseShellExecute = false,
            RedirectStandardOutput = true, RedirectStandardError = true, CreateNoWindow = true
        };
        using var process = Process.Start(info)!;
        // Both streams are read at once, so a full buffer on one cannot stall the compiler.
        var stdout = process.StandardOutput.ReadToEndAsync();
        var stderr = process.StandardError.ReadToEndAsync();
        await process.WaitForExitAsync();
        return new(process.ExitCode == 0 && File.Exists(amxx), await stdout + await stderr, amxx);
    }
}
