/*
 * Writes two small plugin sources into fresh temporary folders and checks what the compiler
 * service returns: a clean source succeeds with its .amxx beside it, while one with an #error
 * directive fails, reports file, line and message, and leaves no .amxx.
 */
using TorvaNor;

namespace PelmeTo.FtpClient.Tests;

public class CompilerTests
{
    [Fact]
    public async Task GoodSourceCompilesBesideItself()
    {
        var source = Path.Combine(Directory.CreateTempSubdirectory().FullName, "welcome.sma");
        File.WriteAllText(source, "public plugin_init()\n{\n}\n");

        var result = await AmxxCompilerService.CompileAsync(source);

        Assert.True(result.Success, result.Output);
        Assert.Equal(Path.ChangeExtension(source, ".amxx"), result.AmxxPath);
        Assert.True(File.Exists(result.AmxxPath));
    }

    [Fact]
    public async Task ErrorSourceGivesOutputAndNoSuccess()
    {
        var source = Path.Combine(Directory.CreateTempSubdirectory().FullName, "broken.sma");
        File.WriteAllText(source, "public plugin_init()\n#error lipsește reapi\n");

        var result = await AmxxCompilerService.CompileAsync(source);

        Assert.False(result.Success);
        Assert.Contains("broken.sma(2) : error 111: lipsește reapi", result.Output);
        Assert.False(File.Exists(result.AmxxPath));
    }
}
