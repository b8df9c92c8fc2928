/*
 * Hosts the script editor: the constructor picks highlighting from the file extension, loads the
 * text, binds shortcut keys and runs a first local analysis. Typed characters drive bracket
 * auto-closing and a completion popup built from the snippet table plus a fixed word list. Analyze
 * and CompileAsync both clear and refill the shared problems collection shown in the grid, and
 * double-clicking a row moves the caret through GoTo. Save and OnClosing share the dirty and
 * forceClose flags, and the caller reads ResultText once the dialog closes with a true result.
 */
using ICSharpCode.AvalonEdit.CodeCompletion;
using ICSharpCode.AvalonEdit.Highlighting;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Input;

namespace TorvaNor;

public partial class EditorWindow
{
    /// <summary>
    /// Keys must equal the text of the snippet list items in the window markup, because the
    /// double-click handler looks snippets up by that text; the keys also seed the completion
    /// candidates.
    /// </summary>
    static readonly Dictionary<string,string> Snippets=new()
    {
        ["plugin_init"]="public plugin_init()\n{\n\tregister_plugin(\"Nume Plugin\", \"1.0\", \"PelmeTo\");\n}\n",
        ["client_connect"]="public client_connect(id)\n{\n\t// Jucător conectat\n}\n",
        ["client_disconnect"]="public client_disconnected(id)\n{\n\t// Jucător deconectat\n}\n",
        ["register_clcmd"]="register_clcmd(\"say /comanda\", \"cmd_comanda\");\n\npublic cmd_comanda(id)\n{\n\treturn PLUGIN_HANDLED;\n}\n",
        ["register_event DeathMsg"]="register_event(\"DeathMsg\", \"event_death\", \"a\");\n\npublic event_death()\n{\n\tnew killer = read_data(1);\n\tnew victim = read_data(2);\n}\n",
        ["Ham_Spawn"]="RegisterHam(Ham_Spawn, \"player\", \"fw_PlayerSpawn_Post\", 1);\n\npublic fw_PlayerSpawn_Post(id)\n{\n\tif (!is_user_alive(id)) return HAM_IGNORED;\n\treturn HAM_IGNORED;\n}\n",
        ["set_task"]="set_task(1.0, \"task_callback\", id);\n\npublic task_callback(id)\n{\n}\n",
        ["ColorChat"]="client_print_color(id, print_team_default, \"^4[PelmeTo]^1 Mesaj\");",
        ["CVar"]="new g_pCvar;\n\ng_pCvar = register_cvar(\"pelmeto_nume\", \"1\");\nnew value = get_pcvar_num(g_pCvar);",
        ["SQL callback"]="SQL_ThreadQuery(g_SqlTuple, \"QueryHandler\", query);\n\npublic QueryHandler(failState, Handle:query, error[], errorCode, data[], dataSize)\n{\n\tif (failState) log_amx(\"SQL Error: %s (%d)\", error, errorCode);\n}\n",
    };
    readonly string fileName;
    /// <summary>
    /// Bound as the grid's item source, so clearing or adding here updates the table directly.
    /// </summary>
    readonly ObservableCollection<ScriptProblem> problems=[];
    string? compilerPath;
    /// <summary>
    /// loading stays true until the constructor has set the initial text, so that first TextChanged
    /// does not mark the file modified; forceClose lets OnClosing pass once a save or discard has
    /// been chosen.
    /// </summary>
    bool dirty,loading=true,forceClose;
    /// <summary>
    /// Stays empty unless the user saved, so callers should check the dialog result before using
    /// it.
    /// </summary>
    public string ResultText { get; private set; } = "";
    public EditorWindow(string name,string content)
    {
        InitializeComponent();fileName=name;FileLabel.Text=name;
        Editor.SyntaxHighlighting=Highlighting(Path.GetExtension(name));Editor.Text=content;
        ProblemsGrid.ItemsSource=problems;
        Editor.TextArea.Caret.PositionChanged+=(_,_)=>PositionLabel.Text=$"Ln {Editor.TextArea.Caret.Line}, Col {Editor.TextArea.Caret.Column}";
        Editor.TextArea.TextEntered+=Editor_TextEntered;
        InputBindings.Add(new KeyBinding(new Cmd(Save),Key.S,ModifierKeys.Control));
        InputBindings.Add(new KeyBinding(new Cmd(ToggleFind),Key.F,ModifierKeys.Control));
        InputBindings.Add(new KeyBinding(new Cmd(Analyze),Key.F7,ModifierKeys.None));
        // The task is discarded, so F5 starts compilation without waiting for it.
        InputBindings.Add(new KeyBinding(new Cmd(()=>_=CompileAsync()),Key.F5,ModifierKeys.None));
        // Analyze runs here so the problems list is already filled when the window opens.
        loading=false;Analyze();
    }
    void Editor_TextEntered(object sender,TextCompositionEventArgs e)
    {
        // The closing brace goes in at the caret, and stepping the caret back one leaves it
        // between the pair; returning skips completion for these characters.
        if(e.Text=="{"){Editor.Document.Insert(Editor.CaretOffset,"}");Editor.CaretOffset--;return;}
        if(e.Text=="(" ){Editor.Document.Insert(Editor.CaretOffset,")");Editor.CaretOffset--;return;}
        // Only a letter, digit or underscore can open completion.
        if(e.Text.Length==0||(!char.IsLetterOrDigit(e.Text[0])&&e.Text!="_"))return;
        var line=Editor.Document.GetLineByOffset(Editor.CaretOffset);
        string before=Editor.Document.GetText(line.Offset,Editor.CaretOffset-line.Offset);
        // The word before the caret must start with a letter or underscore and have at least three
        // characters, so "  reg" yields "reg" while "re" opens nothing.
        var m=Regex.Match(before,@"[A-Za-z_][A-Za-z0-9_]{2,}$");if(!m.Success)return;
        // Candidates match the typed prefix ignoring case; Distinct drops names present in both
        // sources, such as set_task, and at most 12 are offered.
        var completions=Snippets.Keys.Concat(new[]{"register_plugin","register_clcmd","register_event","client_print_color","is_user_alive","is_user_connected","get_user_name","set_task","remove_task","server_cmd","get_pcvar_num","set_pcvar_num","formatex","random_num"}).Where(x=>x.StartsWith(m.Value,StringComparison.OrdinalIgnoreCase)).Distinct().Take(12).ToList();
        if(completions.Count==0)return;
        // StartOffset sits at the start of the typed word, so choosing an entry replaces the
        // prefix rather than appending to it.
        var cw=new CompletionWindow(Editor.TextArea){StartOffset=Editor.CaretOffset-m.Length};
        // Snippet keys carry their snippet body; plain names get null from GetValueOrDefault.
        foreach(var item in completions)cw.CompletionList.CompletionData.Add(new PawnCompletion(item,Snippets.GetValueOrDefault(item)));
        cw.Show();
    }
    static IHighlightingDefinition Highlighting(string ext)
    {
        // A ".cfg" extension changes only the definition's name; both kinds get the same rules.
        var d=new CustomHighlighting(ext.Equals(".cfg",StringComparison.OrdinalIgnoreCase)?"CS Config":"Pawn / AMXX");
        // Each rule gets a compiled, multiline regex, case-insensitive when asked, and a
        // foreground parsed from the hex color text.
        void add(string regex,string color,bool ignore=false)=>d.MainRuleSet.Rules.Add(new HighlightingRule{Regex=new Regex(regex,RegexOptions.Compiled|RegexOptions.Multiline|(ignore?RegexOptions.IgnoreCase:RegexOptions.None)),Color=new HighlightingColor{Foreground=new SimpleHighlightingBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(color))}});
        // Rules apply in the order added; the comment rule also treats a semicolon that starts a
        // line as starting a comment to end of line.
        add(@"//.*$|^\s*;.*$","#6688A3",true);add("\"(?:\\\\.|[^\"\\\\])*\"","#E6C56A");add(@"\b\d+(?:\.\d+)?\b","#C792EA");add("#[a-zA-Z_]+","#E06C75");
        add(@"\b(public|stock|native|forward|new|const|static|enum|return|if|else|for|while|switch|case|break|continue|sizeof|defined|true|false)\b","#5CCFE6",true);
        add(@"\b(plugin_init|plugin_precache|plugin_cfg|client_connect|client_putinserver|client_disconnected|register_plugin|register_clcmd|register_concmd|register_event|register_logevent|set_task|remove_task|is_user_alive|is_user_connected|get_user_name|client_print|client_print_color|server_cmd|set_pcvar_num|get_pcvar_num|format|formatex|copy|equal|contain|random_num|read_data|read_argv)\b","#82D173");
        add(@"\b(PLUGIN_HANDLED|PLUGIN_CONTINUE|HAM_IGNORED|HAM_SUPERCEDE|CS_TEAM_T|CS_TEAM_CT|CS_TEAM_SPECTATOR|print_chat|print_center|print_console)\b","#FF9D67");
        return d;
    }
    /// <summary>
    /// forceClose is set before DialogResult, because setting DialogResult closes the modal window
    /// and OnClosing must not ask again.
    /// </summary>
    void Save(){ResultText=Editor.Text;dirty=false;forceClose=true;DialogResult=true;}
    void Save_Click(object s,System.Windows.RoutedEventArgs e)=>Save();
    void Close_Click(object s,System.Windows.RoutedEventArgs e)=>Close();
    /// <summary>
    /// Any edit after loading counts, including whole-text rewrites from replace-all and format.
    /// </summary>
    void Editor_TextChanged(object s,EventArgs e){if(!loading){dirty=true;ModifiedLabel.Text="● Modificat";}}
    /// <summary>
    /// A dirty close is always cancelled first, and the chosen action is replayed through
    /// Dispatcher.BeginInvoke after this handler returns, since WPF refuses to close a window again
    /// from inside its own Closing event. Choosing neither option leaves the window open with dirty
    /// still set.
    /// </summary>
    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        if(!forceClose&&dirty)
        {
            e.Cancel=true;
            var choice=ModernDialog.AskSave(this,fileName);
            if(choice==SavePromptResult.Save)
            {
                ResultText=Editor.Text;
                dirty=false;
                forceClose=true;
                Dispatcher.BeginInvoke(()=>DialogResult=true);
            }
            else if(choice==SavePromptResult.Discard)
            {
                dirty=false;
                forceClose=true;
                Dispatcher.BeginInvoke(Close);
            }
            return;
        }
        base.OnClosing(e);
    }
    void ToggleFind(){FindBar.Visibility=FindBar.Visibility==System.Windows.Visibility.Visible?System.Windows.Visibility.Collapsed:System.Windows.Visibility.Visible;if(FindBar.Visibility==System.Windows.Visibility.Visible){FindBox.Focus();FindBox.SelectAll();}}
    void ToggleFind_Click(object s,System.Windows.RoutedEventArgs e)=>ToggleFind();
    void FindNext_Click(object s,System.Windows.RoutedEventArgs e)
    {
        // Searching after the current selection lets repeated clicks move past the last match;
        // with no selection it starts at the caret.
        if(FindBox.Text.Length==0)return;int start=Editor.SelectionLength>0?Editor.SelectionStart+Editor.SelectionLength:Editor.CaretOffset;
        // Wraps to the top when nothing follows: in "aXa" with the last "a" selected, start is 3,
        // the search from there returns -1, and the retry from 0 selects the first "a".
        int idx=Editor.Text.IndexOf(FindBox.Text,start,StringComparison.OrdinalIgnoreCase);if(idx<0)idx=Editor.Text.IndexOf(FindBox.Text,StringComparison.OrdinalIgnoreCase);
        if(idx>=0){Editor.Select(idx,FindBox.Text.Length);Editor.ScrollToLine(Editor.Document.GetLineByOffset(idx).LineNumber);Editor.Focus();}
    }
    /// <summary>
    /// The search text is escaped so it matches literally, ignoring case, and the evaluator returns
    /// the replacement unchanged, so "$" in it is never read as a group reference.
    /// </summary>
    void ReplaceAll_Click(object s,System.Windows.RoutedEventArgs e){if(FindBox.Text.Length>0)Editor.Text=Regex.Replace(Editor.Text,Regex.Escape(FindBox.Text),_=>ReplaceBox.Text,RegexOptions.IgnoreCase);}
    /// <summary>
    /// Only numbers from 1 to the line count move the caret; other input does nothing.
    /// </summary>
    void GoTo_Click(object s,System.Windows.RoutedEventArgs e){if(int.TryParse(PromptDialog.Show(this,"Mergi la linia",$"Număr linie (1–{Editor.Document.LineCount}):",""),out int n)&&n>0&&n<=Editor.Document.LineCount)GoTo(n);}
    void GoTo(int n){Editor.CaretOffset=Editor.Document.GetLineByNumber(n).Offset;Editor.ScrollToLine(n);Editor.Focus();}
    void Comment_Click(object s,System.Windows.RoutedEventArgs e)
    {
        // With no selection, first and last are both the caret's line.
        int first=Editor.Document.GetLineByOffset(Editor.SelectionStart).LineNumber,last=Editor.Document.GetLineByOffset(Editor.SelectionStart+Editor.SelectionLength).LineNumber;
        Editor.Document.BeginUpdate();
        // Each line is toggled on its own: one already starting with "//" after its indentation
        // loses two characters, any other gains "// " after its indentation; the edits sit inside
        // one BeginUpdate/EndUpdate pair.
        for(int i=last;i>=first;i--)
        {
            var ln=Editor.Document.GetLineByNumber(i);string text=Editor.Document.GetText(ln);
            int indent=text.Length-text.TrimStart().Length;
            if(text.TrimStart().StartsWith("//"))Editor.Document.Remove(ln.Offset+indent,2);else Editor.Document.Insert(ln.Offset+indent,"// ");
        }
        Editor.Document.EndUpdate();
    }
    void Format_Click(object s,System.Windows.RoutedEventArgs e)
    {
        int indent=0;var sb=new StringBuilder();
        // Every line is trimmed and re-indented with tabs: a line starting with "}" drops one
        // level before it is written, one ending with "{" raises the level after. For "f(){",
        // "x;", "}" the depths are 0, 1, 0, and depth never goes below zero.
        foreach(string raw in Editor.Text.Replace("\r\n","\n").Split('\n')){string line=raw.Trim();if(line.StartsWith('}'))indent=Math.Max(0,indent-1);sb.Append(new string('\t',indent)).AppendLine(line);if(line.EndsWith('{'))indent++;}
        // TrimEnd removes the newline AppendLine leaves after the last line and any trailing blank
        // lines.
        Editor.Text=sb.ToString().TrimEnd();
    }
    void SnippetList_MouseDoubleClick(object s,System.Windows.Input.MouseButtonEventArgs e){if(SnippetList.SelectedItem is System.Windows.Controls.ListBoxItem item&&Snippets.TryGetValue(item.Content.ToString()!,out var snippet)){Editor.Document.Insert(Editor.CaretOffset,snippet);Editor.Focus();}}
    void Analyze_Click(object s,System.Windows.RoutedEventArgs e)=>Analyze();
    void Analyze()
    {
        // The block-comment flag carries over between lines; the string flag is reset on each
        // line, and a "//" outside both ends the line's check.
        problems.Clear();var stack=new Stack<(char c,int line)>();bool comment=false;
        var lines=Editor.Text.Replace("\r\n","\n").Split('\n');
        for(int li=0;li<lines.Length;li++)
        {
            string l=lines[li];bool str=false;
            for(int i=0;i<l.Length;i++)
            {
                if(!str&&i+1<l.Length&&l[i]=='/'&&l[i+1]=='*'){comment=true;i++;continue;}
                if(comment&&i+1<l.Length&&l[i]=='*'&&l[i+1]=='/'){comment=false;i++;continue;}
                if(comment)continue;
                if(!str&&i+1<l.Length&&l[i]=='/'&&l[i+1]=='/')break;
                // A quote toggles string state unless a backslash directly precedes it.
                if(l[i]=='"'&&(i==0||l[i-1]!='\\'))str=!str;
                if(str)continue;
                // Openers are pushed with their 1-based line; a closer that does not match the top
                // is reported and the stack is left as is, so "(]" reports "]" and later reports
                // "(" as unclosed.
                if("({[".Contains(l[i]))stack.Push((l[i],li+1));
                else if(")}]".Contains(l[i])){if(stack.Count==0||!Match(stack.Peek().c,l[i]))Add("Eroare",li+1,$"Paranteză «{l[i]}» fără pereche.");else stack.Pop();}
            }
            if(str)Add("Eroare",li+1,"Șir de caractere neînchis.");
        }
        // Enumerating the stack reports the remaining openers from the most recently opened.
        foreach(var x in stack)Add("Eroare",x.line,$"Paranteză «{x.c}» neînchisă.");
        if(comment)Add("Eroare",lines.Length,"Comentariu /* ... */ neînchis.");
        if(Path.GetExtension(fileName).Equals(".sma",StringComparison.OrdinalIgnoreCase)&&!Regex.IsMatch(Editor.Text,@"\bplugin_init\s*\("))Add("Avertisment",1,"Lipsește funcția plugin_init().");
        // The header count is set before the "OK" row is added, so a clean file shows 0.
        ProblemHeader.Text=$"PROBLEME / OUTPUT • {problems.Count}";
        if(problems.Count==0)Add("OK",0,"Verificarea locală nu a găsit probleme. Pentru verificare completă folosește amxxpc.");
    }
    static bool Match(char a,char b)=>a=='('&&b==')'||a=='['&&b==']'||a=='{'&&b=='}';
    void Add(string type,int line,string msg)=>problems.Add(new ScriptProblem(type,line,msg));
    void ClearProblems_Click(object s,System.Windows.RoutedEventArgs e){problems.Clear();ProblemHeader.Text="PROBLEME / OUTPUT";}
    /// <summary>
    /// The line is capped at the current line count, since the text may have shrunk since the row
    /// was added.
    /// </summary>
    void ProblemsGrid_MouseDoubleClick(object s,MouseButtonEventArgs e){if(ProblemsGrid.SelectedItem is ScriptProblem p&&p.Line>0)GoTo(Math.Min(p.Line,Editor.Document.LineCount));}
    void ChooseCompiler_Click(object s,System.Windows.RoutedEventArgs e)=>ChooseCompiler();
    /// <summary>
    /// Returns false when the dialog is cancelled, which stops a pending compile.
    /// </summary>
    bool ChooseCompiler(){var d=new Microsoft.Win32.OpenFileDialog{Filter="AMX Mod X compiler|amxxpc.exe",Title="Selectează amxxpc.exe"};if(d.ShowDialog()!=true)return false;compilerPath=d.FileName;return true;}
    async void Compile_Click(object s,System.Windows.RoutedEventArgs e)=>await CompileAsync();
    async Task CompileAsync()
    {
        if(!Path.GetExtension(fileName).Equals(".sma",StringComparison.OrdinalIgnoreCase)){MessageBox.Show("Compilarea AMXX este disponibilă pentru fișiere .sma.");return;}
        // The dialog appears only while no compiler has been chosen; the path is kept for the life
        // of the window.
        if(compilerPath is null&&!ChooseCompiler())return;
        problems.Clear();ProblemHeader.Text="COMPILARE...";
        // Each run gets its own temporary folder, which the finally block deletes, ignoring any
        // failure to do so.
        string dir=Path.Combine(Path.GetTempPath(),"pelmeto-compile-"+Guid.NewGuid().ToString("N"));Directory.CreateDirectory(dir);
        // The source is written as UTF-8 without a byte order mark under the original file name.
        string source=Path.Combine(dir,Path.GetFileName(fileName));await File.WriteAllTextAsync(source,Editor.Text,new UTF8Encoding(false));
        try
        {
            string output=Path.Combine(dir,Path.GetFileNameWithoutExtension(fileName)+".amxx");
            // The compiler runs from its own folder; the output file lands in the temporary folder
            // and is deleted with it, so only the messages are kept.
            var info=new ProcessStartInfo(compilerPath!,$"\"{source}\" -o\"{output}\""){WorkingDirectory=Path.GetDirectoryName(compilerPath),UseShellExecute=false,RedirectStandardOutput=true,RedirectStandardError=true,CreateNoWindow=true};
            // Standard output and standard error are read at once, so a full pipe cannot stall the
            // compiler, and both are combined for parsing.
            using var p=Process.Start(info)!;var stdout=p.StandardOutput.ReadToEndAsync();var stderr=p.StandardError.ReadToEndAsync();string all=await stdout+await stderr;await p.WaitForExitAsync();
            foreach(string line in all.Split(new[]{'\r','\n'},StringSplitOptions.RemoveEmptyEntries))
            {
                var m=Regex.Match(line,@"\((\d+)\)\s*:\s*(error|warning|fatal error)\s*\d*\s*:\s*(.*)",RegexOptions.IgnoreCase);
                if(m.Success)Add(m.Groups[2].Value.Contains("warning",StringComparison.OrdinalIgnoreCase)?"Avertisment":"Eroare",int.Parse(m.Groups[1].Value),m.Groups[3].Value.Trim());
                else if(line.Contains("error",StringComparison.OrdinalIgnoreCase)||line.Contains("warning",StringComparison.OrdinalIgnoreCase))Add("Output",0,line.Trim());
            }
            // A summary row from the exit code is added only when the output produced no rows.
            ProblemHeader.Text=$"COMPILARE • EXIT {p.ExitCode}";if(problems.Count==0)Add(p.ExitCode==0?"OK":"Eroare",0,p.ExitCode==0?"Plugin compilat cu succes.":"Compilatorul a eșuat fără detalii.");
        }
        catch(Exception ex){Add("Eroare",0,ex.Message);}
        finally{try{Directory.Delete(dir,true);}catch{}}
    }
}
