/*
 * Stands in for the windows of Valdarex.WinUI's WinUI shell: it records which screen is open, prints the
 * screen's view model as its state, and reads the user's lines to fill that screen's fields and run
 * its commands (by reflection over the view model, as a page's bindings reach it). Verbs: show,
 * set <Property> <value>, run <Command> [argument], close (a dialog), quit.
 */
using System.Collections;
using System.ComponentModel;
using System.Globalization;
using System.Reflection;
using System.Windows.Input;
using CommunityToolkit.Mvvm.Input;

namespace Valdarex.HeadlessShell;

/// <summary>The screen on show and the screens shown so far, with the loop that lets a user work it.</summary>
public sealed class ConsoleScreens(HeadlessTerminal terminal)
{
    private readonly List<string> _shown = [];
    private Func<Task>? _pendingLoad;

    /// <summary>Every screen opened, in order.</summary>
    public IReadOnlyList<string> Shown => _shown;

    public string? CurrentName { get; private set; }

    public object? CurrentViewModel { get; private set; }

    /// <summary>
    /// Shows a screen over its view model. <paramref name="load"/> is what its page runs when it
    /// loads; the loop runs it before the first line is read.
    /// </summary>
    public void Open(string name, object? viewModel, Func<Task>? load = null)
    {
        _shown.Add(name);
        CurrentName = name;
        CurrentViewModel = viewModel;
        _pendingLoad = load;
        terminal.WriteLine($"== screen: {name}" + (viewModel is null ? string.Empty : $" ({viewModel.GetType().Name})"));
    }

    /// <summary>Reads the user's lines until quit, the end of input or a shutdown.</summary>
    public async Task RunAsync()
    {
        await LoadPendingAsync();
        Print();
        await ReadLinesAsync(() => false);
    }

    /// <summary>
    /// A dialog over <paramref name="viewModel"/>: its lines are read until it reports itself
    /// <paramref name="closed"/> or the user types close; then the screen below comes back.
    /// </summary>
    public async Task RunDialogAsync(string name, object viewModel, Func<bool> closed)
    {
        var (belowName, belowViewModel) = (CurrentName, CurrentViewModel);
        CurrentName = name;
        CurrentViewModel = viewModel;
        terminal.WriteLine($"== dialog: {name} ({viewModel.GetType().Name}); close to leave it");
        try
        {
            Print();
            await ReadLinesAsync(closed, isDialog: true);
        }
        finally
        {
            CurrentName = belowName;
            CurrentViewModel = belowViewModel;
        }
    }

    private async Task ReadLinesAsync(Func<bool> closed, bool isDialog = false)
    {
        while (!terminal.Closed && !closed())
        {
            var line = terminal.Ask($"{CurrentName}> ");
            if (line is null) break;
            var (verb, rest) = Split(line.Trim());
            switch (verb.ToLowerInvariant())
            {
                case "":
                    continue;
                case "close" when isDialog:
                    return;
                case "quit":
                case "exit":
                    terminal.Close();
                    continue;
                case "show":
                    break;
                case "set":
                    Set(rest);
                    break;
                case "run":
                    await RunCommandAsync(rest);
                    break;
                default:
                    terminal.WriteLine("verbs: show | set <Property> <value> | run <Command> [argument] | "
                                       + (isDialog ? "close | " : string.Empty) + "quit");
                    continue;
            }
            await LoadPendingAsync();
            if (!closed()) Print();
        }
    }

    private async Task LoadPendingAsync()
    {
        while (_pendingLoad is { } load)
        {
            _pendingLoad = null;
            try { await load(); }
            catch (Exception ex) { terminal.WriteLine($"loading {CurrentName} failed: {ex.Message}"); }
        }
    }

    /// <summary>The view model's readable properties and its commands, one a line.</summary>
    public void Print()
    {
        if (CurrentViewModel is not { } vm)
        {
            terminal.WriteLine("(no view model)");
            return;
        }
        var commands = new List<string>();
        foreach (var p in Readable(vm.GetType()))
        {
            object? value;
            try { value = p.GetValue(vm); }
            catch (TargetInvocationException ex) { value = $"<{ex.InnerException?.Message}>"; }
            if (value is ICommand command)
            {
                var name = p.Name.EndsWith("Command", StringComparison.Ordinal) ? p.Name[..^"Command".Length] : p.Name;
                commands.Add(command.CanExecute(null) ? name : name + " (not now)");
                continue;
            }
            terminal.WriteLine($"  {p.Name} = {Format(value)}");
        }
        if (commands.Count > 0) terminal.WriteLine("  commands: " + string.Join(", ", commands));
    }

    private void Set(string rest)
    {
        var (name, text) = Split(rest);
        var vm = CurrentViewModel;
        var property = vm?.GetType().GetProperty(name, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
        if (vm is null || property?.GetSetMethod() is null)
        {
            terminal.WriteLine($"no field {name} to fill on this screen");
            return;
        }
        try
        {
            property.SetValue(vm, Convert(text, property.PropertyType));
        }
        catch (Exception ex) when (ex is FormatException or NotSupportedException or ArgumentException or TargetInvocationException)
        {
            terminal.WriteLine($"{property.Name} does not take \"{text}\": {(ex.InnerException ?? ex).Message}");
        }
    }

    private async Task RunCommandAsync(string rest)
    {
        var (name, argument) = Split(rest);
        var vm = CurrentViewModel;
        var type = vm?.GetType();
        var property = type?.GetProperty(name + "Command", BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase)
                       ?? type?.GetProperty(name, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
        if (property?.GetValue(vm) is not ICommand command)
        {
            terminal.WriteLine($"no command {name} on this screen");
            return;
        }
        object? parameter = argument.Length == 0 ? null : argument;
        var parameterType = command.GetType().GetInterfaces()
            .FirstOrDefault(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IRelayCommand<>))
            ?.GetGenericArguments()[0];
        try
        {
            if (parameter is not null && parameterType is not null) parameter = Convert(argument, parameterType);
            if (!command.CanExecute(parameter))
            {
                terminal.WriteLine($"{name} cannot run now");
                return;
            }
            if (command is IAsyncRelayCommand asyncCommand) await asyncCommand.ExecuteAsync(parameter);
            else command.Execute(parameter);
        }
        catch (Exception ex)
        {
            terminal.WriteLine($"{name} failed: {ex.Message}");
        }
    }

    private static IEnumerable<PropertyInfo> Readable(Type type) =>
        type.GetProperties(BindingFlags.Public | BindingFlags.Instance)
            .Where(p => p.GetGetMethod() is not null && p.GetIndexParameters().Length == 0
                        && p.DeclaringType?.Namespace?.StartsWith("Valdarex", StringComparison.Ordinal) == true)
            .OrderBy(p => p.Name, StringComparer.Ordinal);

    private static string Format(object? value) => value switch
    {
        null => "null",
        string s => "\"" + s + "\"",
        IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
        IEnumerable items => "[" + string.Join(", ", items.Cast<object?>().Select(i => i?.ToString() ?? "null")) + "]",
        _ => value.ToString() ?? string.Empty,
    };

    private static object? Convert(string text, Type type)
    {
        if (type == typeof(string) || type == typeof(object)) return text;
        if (text == "null" && (!type.IsValueType || Nullable.GetUnderlyingType(type) is not null)) return null;
        return TypeDescriptor.GetConverter(type).ConvertFromInvariantString(text);
    }

    private static (string Head, string Tail) Split(string text)
    {
        var space = text.IndexOf(' ');
        return space < 0 ? (text, string.Empty) : (text[..space], text[(space + 1)..].Trim());
    }
}
