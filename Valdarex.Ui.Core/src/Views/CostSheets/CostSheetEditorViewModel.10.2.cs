using System.Diagnostics.CodeAnalysis;
using Valdarex.Catalog.Entities;
using Valdarex.Recipes.Enums;
using Valdarex.Recipes.Pricing;
using Valdarex.Ui.Core.Controls;
using Valdarex.Ui.Core.Formatting;
using Valdarex.Ui.Core.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Valdarex.Ui.Core.Views.CostSheets;

public partial class CostSheetEditorViewModel : ObservableObject, ICostSheetRowHost, IDisposable, ICostSheetLineEditorSource
{
	[ObservableProperty]
	private string _productSalePriceText = "0";

	// Volúmenes de origen para mostrar vs confirmados.
	[ObservableProperty] private string _volumeOriginText = "0.00 / 0.00";
	[ObservableProperty] private bool _isVolumeAdjusted;
	[ObservableProperty] private bool _volumeNeedsEstimate;
	[ObservableProperty] private bool _volumeNeedsReview;

	// Detección de cambios del sistema.
	[ObservableProperty]
	[NotifyPropertyChangedFor(nameof(SystemUpdatesText))]
	private bool _hasSystemUpdates;

	[ObservableProperty]
	private CostSheetTab _currentTab = CostSheetTab.Sheet;

	// El desplegable "Datos generales" arranca plegado por defecto.
	// Persistimos por usuario (GeneralDataFoldedByUser) para que se recuerde
	// entre sesiones igual que la pestaña activa.
	[ObservableProperty]
	[NotifyPropertyChangedFor(nameof(IsGeneralDataExpanded))]
	private bool _isGeneralDataFolded = true;

	// El panel "Faltan por definir" es colapsable y arranca
	// plegado; persistimos por usuario, igual que el desplegable de datos
	// generales, para que se recuerde entre sesiones.
	[ObservableProperty]
	private bool _missingExpanded;

	// Totales de mano de obra / vacaciones mostrados en el resumen.
	[ObservableProperty]
	private string _laborSubtotalText = "0.00";

	[ObservableProperty]
	private string _vacationsText = "0.00";

	[ObservableProperty]
	private string _laborTotalText = "0.00";

	// Personal que prepara y aprueba la ficha de costos.
	[ObservableProperty]
	private SigningUser? _selectedPreparedBy;

	[ObservableProperty]
	private SigningUser? _selectedApprovedBy;

	partial void OnNameChanged(string value)
	{
		OnPropertyChanged(nameof(GeneralDataSummaryText));
	}

	partial void OnMarginPercentInputChanged(string value)
	{
		if (_syncingMoney)
		{
			return;
		}

		RequestRecalculation();
	}

	partial void OnTotalCostTextChanged(string value)
	{
		OnPropertyChanged(nameof(ComplementCostText));
	}

	partial void OnSuggestedPriceInputChanged(string value)
	{
		if (_syncingMoney)
		{
			return;
		}

		if (string.IsNullOrWhiteSpace(value))
		{
			Write(() =>
			{
				MarginPercentInput = string.Empty;
			});
			return;
		}

		if (!DecimalInput.TryParse(value, out var suggested))
		{
			return;
		}

		var margin = _calculator.DeriveMarginPercent(_totalUnitCost, suggested, _formula);
		if (margin is null)
		{
			return;
		}

		Write(() =>
		{
			MarginPercentInput = margin.Value.ToString("0.##");
		});
	}

	partial void OnIsLoadingChanged(bool value)
	{
		// Un recálculo que llego durante la carga se dispara al terminar ésta.
		if (value || !_recalculationDeferred)
		{
			return;
		}

		_recalculationDeferred = false;
		Track(RecalculateAsync());
	}

	// Los controles de la ficha dependen de IsEditable; notificar
	// el cambio fuerza la re-evaluación de todos esos bindings y comandos.
	partial void OnIsReadOnlyChanged(bool value)
	{
		OnPropertyChanged(nameof(IsEditable));
		UpdatePricesFromPurchasesCommand.NotifyCanExecuteChanged();
		UpdateFromSystemCommand.NotifyCanExecuteChanged();
		SaveCommand.NotifyCanExecuteChanged();
		PublishCommand.NotifyCanExecuteChanged();
		DiscardDraftCommand.NotifyCanExecuteChanged();
		// Los textos de firma también se refrescan al cambiar
		// el modo de edición.
		OnPropertyChanged(nameof(PreparedByText));
		OnPropertyChanged(nameof(ApprovedByText));
	}

	partial void OnSelectedVersionChanged(CostSheetVersionOption? value)
	{
		if (value is null || _settingVersion)
		{
			return;
		}

		Track(SwitchToVersionAsync(value));
	}

	partial void OnSelectedProductChanged(CostSheetProductOption? value)
	{
		_productId = value?.Id;
		var previousProductName = ProductName;
		ProductName = value?.Name ?? _loc.Get("Str_CostSheets_Unassigned");
		OnPropertyChanged(nameof(HasProduct));

		// El nombre de la ficha debe seguir al producto que se va eligiendo
		// en vivo. Solo si el operador no lo ha escrito ya a mano para no
		// pisarlo. Durante la carga no se toca: el nombre viene de la ficha
		// guardada.
		if (!IsLoading && value?.Id is not null
			&& (string.IsNullOrWhiteSpace(Name) || Name == previousProductName))
		{
			Name = value.Name;
		}

		// Durante la carga no se procesa la elección del producto.
		if (!IsLoading)
		{
			Track(OnProductPickedAsync());
		}
	}

	// Cuando cambia el precio ajustado se reevalúa si se puede ofrecer
	// "Usar precio sugerido".
	partial void OnAdjustedUnitPriceInputChanged(string value)
	{
		OnPropertyChanged(nameof(CanUseSuggestion));
		UseSuggestedPriceCommand.NotifyCanExecuteChanged();
	}

	partial void OnLaborNotApplicableChanged(bool value)
	{
		NotApplicableEdited();
	}

	partial void OnExpensesNotApplicableChanged(bool value)
	{
		NotApplicableEdited();
	}

	partial void OnFuelNotApplicableChanged(bool value)
	{
		NotApplicableEdited();
	}

	partial void OnEnergyNotApplicableChanged(bool value)
	{
		NotApplicableEdited();
	}

	partial void OnWaterNotApplicableChanged(bool value)
	{
		NotApplicableEdited();
	}

	partial void OnKindChanged(CostSheetKind value)
	{
		// En una complementaria, si estaba activa la pestaña de Ficha o de
		// Gastos, se baja a Material.
		if (value == CostSheetKind.Complementary
			&& CurrentTab is CostSheetTab.Sheet or CostSheetTab.Expenses)
		{
			CurrentTab = CostSheetTab.Material;
		}

		OnPropertyChanged(nameof(HasSavedDraft));
		DiscardDraftCommand.NotifyCanExecuteChanged();
	}

	// Al elegir un material nuevo se añade su fila.
	partial void OnNewMaterialChanged(CostSheetMaterialOption? value)
	{
		if (value is null || IsLoading)
		{
			return;
		}

		Track(AddMaterialRowAsync(value));
	}

	partial void OnHasSystemUpdatesChanged(bool value)
	{
		UpdateFromSystemCommand.NotifyCanExecuteChanged();
	}

	// Pestañas: se muestra una sola categoría a la vez y se
	// recuerda la última pestaña por usuario.
	partial void OnCurrentTabChanged(CostSheetTab value)
	{
		OnPropertyChanged(nameof(IsSheetTab));
		OnPropertyChanged(nameof(IsMaterialTab));
		OnPropertyChanged(nameof(IsSalaryTab));
		OnPropertyChanged(nameof(IsExpensesTab));
		if (_session.UserId != Guid.Empty)
		{
			LastTabByUser[_session.UserId] = value;
		}
	}

	partial void OnIsGeneralDataFoldedChanged(bool value)
	{
		if (_session.UserId != Guid.Empty && !_foldIsTemporary)
		{
			GeneralDataFoldedByUser[_session.UserId] = value;
		}
	}

	partial void OnMissingExpandedChanged(bool value)
	{
		OnPropertyChanged(nameof(MissingToggleText));
		if (_session.UserId != Guid.Empty)
		{
			MissingExpandedByUser[_session.UserId] = value;
		}
	}

	// Cambiar el personal en la sección de firma de la ficha debe
	// marcarla como editada.
	partial void OnSelectedPreparedByChanged(SigningUser? value)
	{
		SignerEdited();
	}

	// Idéntico al de arriba para quien aprueba la ficha.
	partial void OnSelectedApprovedByChanged(SigningUser? value)
	{
		SignerEdited();
	}
}
