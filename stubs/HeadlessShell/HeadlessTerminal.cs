/*
 * The text in and out of the stand-in shell: what a window shows is written here, and what a user
 * types into it is read from here. Standard input and output by default; a test hands in its own.
 */
namespace Valdarex.HeadlessShell;

/// <summary>Where the stand-in shell writes what a window would show and reads what a user types.</summary>
public sealed class HeadlessTerminal(TextReader input, TextWriter output)
{
    public HeadlessTerminal() : this(Console.In, Console.Out) { }

    public TextWriter Out { get; } = output;

    /// <summary>Set once the program is asked to close (Shutdown) or the input has ended.</summary>
    public bool Closed { get; private set; }

    public void Close() => Closed = true;

    public void WriteLine(string text) => Out.WriteLine(text);

    /// <summary>One line typed by the user, or null once the input has ended.</summary>
    public string? Ask(string prompt)
    {
        Out.Write(prompt);
        Out.Flush();
        var line = input.ReadLine();
        if (line is null)
        {
            Out.WriteLine();
            Close();
        }
        return line;
    }
}
