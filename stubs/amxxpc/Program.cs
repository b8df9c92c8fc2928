/*
 * Plain stand-in for the AMX Mod X compiler amxxpc, which cannot be had here. It takes the
 * arguments the client passes ("source.sma" -o"output.amxx"), compiles nothing, and reports each
 * #error directive in the compiler's "file(line) : error N: text" form with a non-zero exit;
 * a source without one gets its .amxx written, holding a marker line and the source text.
 */
var source = args.FirstOrDefault(x => !x.StartsWith('-'));
var output = args.FirstOrDefault(x => x.StartsWith("-o"))?[2..];
Console.WriteLine("AMX Mod X compiler stand-in");
if (source is null || !File.Exists(source))
{
    Console.WriteLine($"{source}(0) : fatal error 100: cannot read from file: \"{source}\"");
    return 2;
}
if (string.IsNullOrEmpty(output)) output = Path.ChangeExtension(Path.GetFileName(source), ".amxx");

var lines = File.ReadAllLines(source);
var errors = 0;
for (var i = 0; i < lines.Length; i++)
{
    var line = lines[i].Trim();
    if (!line.StartsWith("#error")) continue;
    Console.WriteLine($"{source}({i + 1}) : error 111: {line["#error".Length..].Trim()}");
    errors++;
}
if (errors > 0)
{
    Console.WriteLine($"{errors} Error{(errors == 1 ? "" : "s")}.");
    return 1;
}
File.WriteAllText(output, "AMXX stand-in build of " + Path.GetFileName(source) + "\n" + string.Join("\n", lines));
Console.WriteLine("Done.");
return 0;
