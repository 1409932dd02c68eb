/*
 * Pairs a localized report title and description with the command that opens it.
 */
using CommunityToolkit.Mvvm.Input;

namespace Valdarex.Ui.Core.Views.Reports;

public sealed record ReportCard(string Title, string Description, IRelayCommand OpenCommand);
