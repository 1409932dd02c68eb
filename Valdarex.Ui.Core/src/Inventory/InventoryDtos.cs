namespace Valdarex.Ui.Core.Inventory;
