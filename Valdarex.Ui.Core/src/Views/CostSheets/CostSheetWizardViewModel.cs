using System.Collections.ObjectModel;
using System.ComponentModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Valdarex.Ui.Core.Localization;
using System.Globalization;

namespace Valdarex.Ui.Core.Views.CostSheets;

/// <summary>
/// Guía de alta/edición de un costeo (<see cref="CostSheet"/>). Ordena los cuatro
/// apartados —materia prima, mano de obra, gastos y revisión— con el "canasto" visible
/// todo el tiempo, y hace que el costeo se vea como lo que es: un plan construido por
/// partes. Es un envoltorio de la pantalla completa: no pregunta, no calcula aparte y no
/// guarda hasta el final.
/// </summary>
public sealed partial class CostSheetWizardViewModel : ObservableObject, IDisposable
{
    private const string NotAvailable = "—";

    private readonly Func<NewSheetSetup, Task<CostSheetEditorViewModel>> _openEditor;
    private readonly ILocalizationService _loc;

    /// <summary>
    /// Creación: el editor aún no existe y su primera hoja sale de los cuatro datos
    /// básicos, que <see cref="Basics"/> recoge antes de abrirlo.
    /// </summary>
    public CostSheetWizardViewModel(
        NewCostSheetViewModel basics,
        Func<NewSheetSetup, Task<CostSheetEditorViewModel>> openEditor,
        ILocalizationService loc)
    {
        Basics = basics;
        _openEditor = openEditor;
        _loc = loc;
        RebuildSteps();
        basics.RequestClose += OnBasicsClosed;
        basics.PropertyChanged += OnBasicsPropertyChanged;
    }

    /// <summary>
    /// Edición: el costeo ya está abierto y la guía empieza en la materia prima.
    /// </summary>
    public CostSheetWizardViewModel(CostSheetEditorViewModel editor, ILocalizationService loc)
    {
        _loc = loc;
        Editor = editor;
        RebuildSteps();
        editor.IsGuided = true;
        editor.PropertyChanged += OnEditorPropertyChanged;
        GoTo(CostSheetWizardStep.Material);
    }

    /// <summary>
    /// Los apartados del anillo. Hay uno por <see cref="CostSheetWizardStep"/>; un
    /// complemento no conoce los apartados de MO ni gastos.
    /// </summary>
    public ObservableCollection<CostSheetWizardStepItem> Steps { get; } = [];

    /// <summary>
    /// Recoge y construye los <see cref="Steps"/> según <see cref="IsComplement"/>, y
    /// enciende el que corresponde a <see cref="Step"/>.
    /// </summary>
    private void RebuildSteps()
    {
        Steps.Clear();
        var n = 1;
        foreach (var step in Enum.GetValues<CostSheetWizardStep>())
        {
            if (IsComplement && step is CostSheetWizardStep.Labor or CostSheetWizardStep.Expenses)
            {
                continue;
            }
            Steps.Add(new CostSheetWizardStepItem(step,
                _loc.Get("Str_CostSheet_Wizard_Step" + ((int)step + 1).ToString(CultureInfo.InvariantCulture)),
                item => GoToStep(item), n));
            n++;
        }
        RefreshSteps();
        OnPropertyChanged(nameof(StepTitle));
    }

    private void OnBasicsPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(NewCostSheetViewModel.IsComplement))
        {
            RebuildSteps();
        }
    }

    public NewCostSheetViewModel? Basics { get; }

    /// <summary>Verdadero cuando el paso de datos básicos está activo.</summary>
    public bool IsBasics => Step == CostSheetWizardStep.Basics;
    public bool IsMaterial => Step == CostSheetWizardStep.Material;
    public bool IsLabor => Step == CostSheetWizardStep.Labor;
    public bool IsExpenses => Step == CostSheetWizardStep.Expenses;
    public bool IsReview => Step == CostSheetWizardStep.Review;
    public bool ShowFooter => Step != CostSheetWizardStep.Basics && Editor != null;
    public bool IsNotBasics => Step != CostSheetWizardStep.Basics;
    public bool IsNotReview => Step != CostSheetWizardStep.Review;

    /// <summary>Verdadero en el paso de datos básicos al crear un costeo.</summary>
    public bool IsNewBasics => IsBasics && Basics != null;
    public bool IsEditingBasics => IsBasics && Basics == null && Editor != null;

    /// <summary>El editor del costeo en curso; <see langword="null"/> mientras se elige.</summary>
    public CostSheetEditorViewModel? Editor { get; private set;  }

    /// <remarks>Aviso de que ya hay editor abierto.</remarks>
    public event Action<CostSheetEditorViewModel>? EditorOpened;

    /// <param name="sheetId">Hoja que quedó abierta; <see langword="null"/> si se desistió.</param>
    /// <remarks>Aviso para que la ventana se cierre al terminar.</remarks>
    public event Action<Guid?>? Finished;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsBasics), nameof(IsMaterial), nameof(IsLabor),
        nameof(IsExpenses), nameof(IsReview), nameof(IsNewBasics), nameof(IsEditingBasics), nameof(IsNotBasics), nameof(IsNotReview),
        nameof(ShowFooter), nameof(CanGoBack), nameof(CanGoNext), nameof(Hint), nameof(HasHint), nameof(CloseText), nameof(StepTitle))]
    public partial CostSheetWizardStep Step { get; set; }
    [ObservableProperty]
    public partial bool IsBusy { get; set; }

    public bool CanGoBack => Step > CostSheetWizardStep.Material
                             || (Step == CostSheetWizardStep.Material && Basics == null);
    public bool IsComplement => Editor?.IsComplement ?? Basics?.IsComplement ?? false;
    
    public bool CanGoNext => Step < CostSheetWizardStep.Review;
    public string Title => _loc.Get(Basics == null ? "Str_CostSheet_Wizard_TitleReview" : "Str_CostSheet_Wizard_Title");

    /// <summary>Nombre del apartado activo, para el cartel del anillo.</summary>
    public string StepTitle => Steps.FirstOrDefault(s => s.Step == Step)?.Label ?? string.Empty;

    /// <remarks>Un cartel breve en cada apartado explica qué se hace allí.</remarks>
    public string Hint => Step switch
    {
        CostSheetWizardStep.Material => _loc.Get("Str_CostSheet_Wizard_MaterialHint"),
        CostSheetWizardStep.Labor => _loc.Get("Str_CostSheet_Wizard_LaborHint"),
        CostSheetWizardStep.Expenses => _loc.Get("Str_CostSheet_Wizard_ExpensesHint"),
        CostSheetWizardStep.Review => _loc.Get("Str_CostSheet_Wizard_ReviewHint"),
        _ => string.Empty,
    };

    public bool HasHint => Hint.Length > 0;

    /// <summary>Sin editor se cancela; con un borrador abierto se cierra conservándolo.</summary>
    public string CloseText => _loc.Get(Editor == null ? "Str_Common_Cancel"
        : Editor.IsDraft ? "Str_CostSheet_Wizard_CloseKeepDraft" : "Str_Common_Close");

    public string FooterCostText => string.Format(CultureInfo.CurrentCulture, _loc.Get("Str_CostSheet_Wizard_FooterCost"), Money(Editor?.TotalCostText));

    /// <summary>Un complemento no tiene precio propio, así que no se muestra.</summary>
    public string FooterPriceText => IsComplement ? string.Empty
        : string.Format(CultureInfo.CurrentCulture, _loc.Get("Str_CostSheet_Wizard_FooterPrice"), Money(Editor?.CalculatedPriceText));

    /// <summary>Un monto de <see cref="CostSheetEditorViewModel"/> con su moneda, o un guion si aún no hay nada que mostrar.</summary>
    private string Money(string? figure) => string.IsNullOrEmpty(figure) || figure == NotAvailable
        ? NotAvailable
        : figure + " " + Editor?.BaseCurrencyCode;

    private CostSheetWizardStep NextStep(int direction)
    {
        var step = Step + direction;
        while (IsComplement && (step == CostSheetWizardStep.Labor || step == CostSheetWizardStep.Expenses))
        {
            step += direction;
        }
        return step;
    }

    [RelayCommand]
    private async Task Next()
    {
        if (IsBusy) return;
        if (Step == CostSheetWizardStep.Basics && Basics != null)
        {
            await AcceptBasicsAsync();
            return;
        }
        if (CanGoNext) GoTo(NextStep(1));
    }

    [RelayCommand]
    private void Back()
    {
        if (CanGoBack) GoTo(NextStep(-1));
    }

    [RelayCommand]
    private void GoToStep(CostSheetWizardStepItem? item)
    {
        if (item != null && item.IsReachable)
        {
            GoTo(item.Step);
        }
    }

    /// <summary>
    /// Confirma los datos básicos; el editor se abre cuando
    /// <see cref="NewCostSheetViewModel"/> avisa su cierre.
    /// </summary>
    private async Task AcceptBasicsAsync()
    {
        Basics!.ConfirmCommand.Execute(null);
        await Task.CompletedTask;
    }

    private async void OnBasicsClosed(bool accepted)
    {
        if (!accepted)
        {
            // "Más tarde" no crea nada.
            Finished?.Invoke(null);
            return;
        }
        if (Basics?.Result is { } setup && Editor == null)
        {
            // A failed open stays on the basics step and shows its error there.
            try
            {
                await OpenAsync(setup);
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                Basics.ErrorMessage = ex.Message;
            }
        }
    }

    private async Task OpenAsync(NewSheetSetup setup)
    {
        if (IsBusy) return;
        IsBusy = true;
        try
        {
            var editor = await _openEditor(setup);
            editor.IsGuided = true;
            Editor = editor;
            RebuildSteps();
            editor.PropertyChanged += OnEditorPropertyChanged;
            EditorOpened?.Invoke(editor);
            OnPropertyChanged(nameof(Editor));
            OnPropertyChanged(nameof(CloseText));
            RaiseFooter();
            GoTo(CostSheetWizardStep.Material);
        }
        finally
        {
            IsBusy = false;
        }
    }

    private void GoTo(CostSheetWizardStep step)
    {
        Step = step;
        if (Editor is { } editor)
        {
            editor.IsGuidedBasics = step == CostSheetWizardStep.Basics;
            // En los datos básicos el bloque de datos generales queda abierto; al salir se libera.
            if (step == CostSheetWizardStep.Basics)
            {
                editor.ForceGeneralDataOpen();
            }
            else if (_wasOnBasics)
            {
                editor.ReleaseGeneralDataOpen();
            }
            _wasOnBasics = step == CostSheetWizardStep.Basics;
            editor.CurrentTab = step switch
            {
                CostSheetWizardStep.Material => CostSheetTab.Material,
                CostSheetWizardStep.Labor => CostSheetTab.Salary,
                CostSheetWizardStep.Expenses => CostSheetTab.Expenses,
                _ => editor.IsComplement ? CostSheetTab.Material : CostSheetTab.Sheet,
            };
        }
        RefreshSteps();
    }

    private bool _wasOnBasics;
    private void RefreshSteps()
    {
        foreach (var item in Steps)
        {
            item.IsCurrent = item.Step == Step;
            item.IsReachable = Editor != null && (item.Step != CostSheetWizardStep.Basics || Basics == null);
        }
    }

    private void OnEditorPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName is nameof(CostSheetEditorViewModel.TotalCostText)
            or nameof(CostSheetEditorViewModel.CalculatedPriceText))
        {
            RaiseFooter();
        }
    }

    private void RaiseFooter()
    {
        OnPropertyChanged(nameof(FooterCostText));
        OnPropertyChanged(nameof(FooterPriceText));
        OnPropertyChanged(nameof(ShowFooter));
    }

    /// <remarks>Guarda con el comando del editor y termina sólo si no hubo error.</remarks>
    [RelayCommand]
    private async Task Finish()
    {
        if (Editor == null || IsBusy) return;
        IsBusy = true;
        try
        {
            await Editor.SaveCommand.ExecuteAsync(null);
            if (Editor.ErrorMessage.Length == 0 && Editor.OpenSheetId is { } id)
            {
                Finished?.Invoke(id);
            }
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand] private void Close() => Finished?.Invoke(null);

    public void Dispose()
    {
        if (Basics != null)
        {
            Basics.RequestClose -= OnBasicsClosed;
            Basics.PropertyChanged -= OnBasicsPropertyChanged;
        }
        if (Editor is { } editor)
        {
            editor.PropertyChanged -= OnEditorPropertyChanged;
            editor.IsGuidedBasics = false;
            if (_wasOnBasics)
            {
                editor.ReleaseGeneralDataOpen();
            }
        }
    }
}
