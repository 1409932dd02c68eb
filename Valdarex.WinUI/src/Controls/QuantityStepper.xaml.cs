/*
 * Shows a quantity in a text box and, only while a commit command is bound, lets the user type a
 * new value. The _editing flag marks a typing session: it starts when the editable box gets focus
 * and ends in Commit. While it is set, outside changes to Quantity do not overwrite the typed
 * text. Commit parses the text, sends a QuantityChange carrying CommandParameter and the new value
 * to CommitCommand when the value differs, and then shows Quantity again.
 */
using System.Windows.Input;

using System.Globalization;

using Valdarex.Ui.Core.Controls;
using Valdarex.Ui.Core.Formatting;
using Valdarex.WinUI.Services;

using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;

using Windows.System;

namespace Valdarex.WinUI.Controls;

/// <summary>
/// A quantity field with decrease and increase buttons. When a commit command is bound,
/// the quantity can also be typed in and is committed on Enter or when the field loses focus.
/// </summary>
public sealed partial class QuantityStepper : UserControl
{
    /// <summary>
    /// Quantity is untyped, so any value can be bound; only decimals get culture-aware formatting
    /// in QuantityText.
    /// </summary>
    public static readonly DependencyProperty QuantityProperty = DependencyProperty.Register(
        nameof(Quantity),
        typeof(object),
        typeof(QuantityStepper),
        new PropertyMetadata(null, (d, _) => ((QuantityStepper)d).OnQuantityChanged()));

    public static readonly DependencyProperty DecreaseCommandProperty = DependencyProperty.Register(
        nameof(DecreaseCommand),
        typeof(ICommand),
        typeof(QuantityStepper),
        new PropertyMetadata(null));

    public static readonly DependencyProperty IncreaseCommandProperty = DependencyProperty.Register(
        nameof(IncreaseCommand),
        typeof(ICommand),
        typeof(QuantityStepper),
        new PropertyMetadata(null));

    /// <summary>
    /// Binding or clearing the commit command switches the box between typeable and read-only.
    /// </summary>
    public static readonly DependencyProperty CommitCommandProperty = DependencyProperty.Register(
        nameof(CommitCommand),
        typeof(ICommand),
        typeof(QuantityStepper),
        new PropertyMetadata(null, (d, _) => ((QuantityStepper)d).UpdateEditable()));

    public static readonly DependencyProperty CommandParameterProperty = DependencyProperty.Register(
        nameof(CommandParameter),
        typeof(object),
        typeof(QuantityStepper),
        new PropertyMetadata(null));

    public static readonly DependencyProperty EmptyMeansZeroProperty = DependencyProperty.Register(
        nameof(EmptyMeansZero),
        typeof(bool),
        typeof(QuantityStepper),
        new PropertyMetadata(false));

    /// <summary>
    /// Set in QuantityBox_GotFocus and cleared in Commit, so a commit happens only after a typing
    /// session has started.
    /// </summary>
    private bool _editing;

    public QuantityStepper()
    {
        this.InitializeComponent();
        // Property callbacks run only on changes, so the initial read-only state and text are
        // applied here.
        this.UpdateEditable();
        this.ShowQuantity();
    }

    public object Quantity
    {
        get => this.GetValue(QuantityProperty);
        set => this.SetValue(QuantityProperty, value);
    }

    public ICommand DecreaseCommand
    {
        get => (ICommand)this.GetValue(DecreaseCommandProperty);
        set => this.SetValue(DecreaseCommandProperty, value);
    }

    public ICommand IncreaseCommand
    {
        get => (ICommand)this.GetValue(IncreaseCommandProperty);
        set => this.SetValue(IncreaseCommandProperty, value);
    }

    public ICommand CommitCommand
    {
        get => (ICommand)this.GetValue(CommitCommandProperty);
        set => this.SetValue(CommitCommandProperty, value);
    }

    public object CommandParameter
    {
        get => this.GetValue(CommandParameterProperty);
        set => this.SetValue(CommandParameterProperty, value);
    }

    /// <summary>
    /// When true, an empty field is committed as zero.
    /// </summary>
    public bool EmptyMeansZero
    {
        get => (bool)this.GetValue(EmptyMeansZeroProperty);
        set => this.SetValue(EmptyMeansZeroProperty, value);
    }

    /// <summary>
    /// A decimal is formatted with the current culture, any other non-null value uses ToString, and
    /// null gives an empty string.
    /// </summary>
    public string QuantityText(object quantity)
    {
        if (quantity is decimal value)
            return CatalogTextFormat.Quantity(value, CultureInfo.CurrentCulture);

        return quantity?.ToString() ?? string.Empty;
    }

    private void UpdateEditable()
    {
        if (this.QuantityBox is null)
            return;

        // Without a commit command the box cannot be edited or reached with Tab.
        this.QuantityBox.IsReadOnly = this.CommitCommand is null;
        this.QuantityBox.IsTabStop = this.CommitCommand is not null;
    }

    private void OnQuantityChanged()
    {
        if (!this._editing)
            this.ShowQuantity();
    }

    private void ShowQuantity()
    {
        if (this.QuantityBox is not null)
            this.QuantityBox.Text = this.QuantityText(this.Quantity);
    }

    private void QuantityBox_GotFocus(object sender, RoutedEventArgs e)
    {
        // A read-only box never starts a session, so losing focus later commits nothing.
        if (this.QuantityBox.IsReadOnly)
            return;

        this._editing = true;
        this.QuantityBox.SelectAll();
    }

    private void QuantityBox_LostFocus(object sender, RoutedEventArgs e)
    {
        this.Commit();
    }

    private void QuantityBox_KeyDown(object sender, KeyRoutedEventArgs e)
    {
        if (this.QuantityBox.IsReadOnly)
            return;

        if (e.Key == VirtualKey.Enter)
        {
            e.Handled = true;
            this.Commit();
            this.QuantityBox.SelectAll();
            // Commit has just cleared the flag, so it is set again if the box still has focus,
            // allowing a second Enter or a blur to commit more typing.
            this._editing = this.QuantityBox.FocusState != FocusState.Unfocused;
            return;
        }

        if (e.Key == VirtualKey.Escape)
        {
            e.Handled = true;
            // Discards the typed text. The session stays open, but if Quantity is a decimal, a
            // later commit of the restored text finds no change.
            this.ShowQuantity();
            this.QuantityBox.SelectAll();
        }
    }

    private void Commit()
    {
        if (!this._editing)
            return;

        this._editing = false;
        var value = 0m;
        // With EmptyMeansZero true and text "  ", TryParse is skipped and value stays 0.
        // Unparsable text sends nothing, and the old Quantity is shown again below.
        if ((this.EmptyMeansZero && string.IsNullOrWhiteSpace(this.QuantityBox.Text)) || DecimalInput.TryParse(this.QuantityBox.Text, out value))
        {
            // For example, a Quantity of 3m and typed "3" send no command. A null or non-decimal
            // Quantity always counts as changed.
            if (!(this.Quantity is decimal current && current == value))
            {
                var change = new QuantityChange(this.CommandParameter, value);
                // Nothing runs when no command is bound or CanExecute refuses the change.
                if (this.CommitCommand?.CanExecute(change) ?? false)
                    this.CommitCommand.Execute(change);
            }
        }

        // Always replaces the typed text with the current Quantity, whether or not the command
        // changed it.
        this.ShowQuantity();
    }
}
