using Valdarex.Auth.Abstractions;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Security.Cryptography;

namespace Valdarex.Auth.Constants
{
    // Los permission keys son el vocabulario cerrado compartido entre backend y desktop: el
    // catálogo inicial, agrupado por módulo (el prefijo
    // hasta el primer '.'). Se escriben en minúsculas con puntos; no se usa lowerCamelCase aquí
    // porque son identificadores estables en BD, no nombres de código.
    public static class PermissionKeys
    {
        // ── Sales ──────────────────────────────────────────────────────
        public const string SalesCreate = "sales.create";                 // crear venta
        public const string SalesViewAll = "sales.view_all";              // ver ventas de otros usuarios, no solo las propias
        public const string SalesCancel = "sales.cancel";                 // anular una venta ya confirmada
        public const string SalesAddFreeLine = "sales.add_free_line";     // línea libre no anclada a catálogo
        public const string SalesEditLine = "sales.edit_line";            // editar línea sin cantidad/precio

        // ── Payments ────────────────────────────────────────────────────────
        public const string PaymentsConfirm = "payments.confirm";         // confirmar un pago (sin esto solo queda CashPending)

        // ── Orders (ventas en mesa) ─────────────────────────────────
        public const string OrdersView = "orders.view";                   // ver mesas, comandas y cuentas en marcha
        public const string OrdersManage = "orders.manage";               // enviar pedidos a cocina, contar, cerrar, cancelar

        // ── Customers ───────────────────────────────────────────────────────
        public const string CustomersView = "customers.view";
        public const string CustomersManage = "customers.manage";
        public const string CustomersDirectory = "customers.directory";   // directorio con saldos de crédito/bolsa fiado filtrable por morosidad

        // ── Cash shifts (caja) ──────────────────────────────────────────────
        public const string ShiftsOpen = "shifts.open";
        public const string ShiftsClose = "shifts.close";
        public const string ShiftsView = "shifts.view";
        public const string ShiftsWithdraw = "shifts.withdraw";           // sacar o ingresar efectivo en el turno abierto

        // ── Expenses ────────────────────────────────────────────────────────
        public const string ExpensesView = "expenses.view";
        public const string ExpensesCreate = "expenses.create";
        public const string ExpensesManage = "expenses.manage";

        // ── Catalog (referencias de producto) ───────────────────────────────
        public const string CatalogView = "catalog.view";
        public const string CatalogManage = "catalog.manage";

        // ── Costs / cost sheets ──────────────────────────────────────────────
        public const string CostsView = "costs.view";
        public const string CostSheetsManage = "costsheets.manage";

        // ── Inventory ───────────────────────────────────────────────────────
        public const string InventoryView = "inventory.view";
        public const string InventoryAdjust = "inventory.adjust";
        public const string InventoryTransfer = "inventory.transfer";
        public const string InventoryCount = "inventory.count";
        public const string InventoryWriteOff = "inventory.writeoff";
        public const string InventoryProduce = "inventory.produce";       // vale de elaboración (producción)

        // ── Purchasing (compras) ────────────────────────────────────────────
        public const string PurchasingView = "purchasing.view";
        public const string PurchasingCreate = "purchasing.create";
        public const string PurchasingConfirm = "purchasing.confirm";

        // ── Finance (cierre mensual, tope de cierre, periodos) ────
        public const string FinanceManage = "finance.manage";

        // ── Reports ─────────────────────────────────────────────────────────
        public const string ReportsView = "reports.view";
        public const string ReportsExport = "reports.export";

        // ── Administration ──────────────────────────────────────────────────
        public const string UsersView = "users.view";
        public const string UsersManage = "users.manage";
        public const string SettingsManage = "settings.manage";
        public const string BackupManage = "backup.manage";
        public const string DevicesManage = "devices.manage";             // sync pair / register / revoke / set-current
        public const string LicensingView = "licensing.view";             // backflog de licensing: leer estado, edición, terminales
        public const string LicensingManage = "licensing.manage";         // aplicar/activar clave, cambio de edición, liberar terminal
        public const string AuditView = "audit.view";

        public static readonly IReadOnlyList<string> All =
        [
            SalesCreate, SalesViewAll, SalesCancel, SalesAddFreeLine, SalesEditLine, PaymentsConfirm,
            OrdersView, OrdersManage,
            CustomersView, CustomersManage, CustomersDirectory, ShiftsOpen, ShiftsClose, ShiftsView, ShiftsWithdraw,
            ExpensesView, ExpensesCreate, ExpensesManage, CatalogView, CatalogManage, CostsView, CostSheetsManage,
            InventoryView, InventoryAdjust, InventoryTransfer, InventoryCount, InventoryWriteOff, InventoryProduce,
            PurchasingView, PurchasingCreate, PurchasingConfirm, FinanceManage, ReportsView, ReportsExport,
            UsersView, UsersManage, SettingsManage, BackupManage, DevicesManage, LicensingView, LicensingManage, AuditView
        ];

        // Módulo de un permission key: el prefijo hasta el primer '.'. Es solo lectura
        // semántica (la UI para mostrar «muchos permisos de un módulo»), no afecta a la
        // comprobación de permisos ni nada responde a ello.
        public static string ModuleOf(string key)
        {
            int i = key.IndexOf('.', StringComparison.Ordinal);
            return i >= 0 ? key.Substring(0, i) : key;
        }
    }

    // Nombres de los roles predefinidos del sistema y la derivación de su Id determinista.
    // Su Id se puede calcular sin tocar la base de datos: es un Guid derivado del MD5 del
    // nombre combinado con el organizationId, así que el cliente puede asignar el rol predefinido a
    // un usuario recién creado sin esperar al pull de los roles predefinidos.
    public static class SystemRoles
    {
        public const string Administrator = "Administrator";
        public const string Manager = "Manager";
        public const string Cashier = "Cashier";
        public const string WarehouseKeeper = "WarehouseKeeper";

        public static readonly IReadOnlyList<string> All =
        [
            Administrator, Manager, Cashier, WarehouseKeeper
        ];

        // Permisos de Manager: todos menos gestión de usuarios, copias de seguridad, licencia,
        // ajustes y dispositivos.
        private static readonly string[] ManagerExcluded = new[] { PermissionKeys.UsersManage, PermissionKeys.BackupManage, PermissionKeys.LicensingManage, PermissionKeys.SettingsManage, PermissionKeys.DevicesManage };
        private static readonly string[] WarehouseKeeperKeys = new[]
        {
            PermissionKeys.InventoryView, PermissionKeys.InventoryAdjust, PermissionKeys.InventoryTransfer,
            PermissionKeys.InventoryCount, PermissionKeys.InventoryWriteOff, PermissionKeys.CatalogView,
            PermissionKeys.PurchasingView, PermissionKeys.PurchasingCreate, PermissionKeys.PurchasingConfirm
        };
        private static readonly string[] CashierKeys = new[]
        {
            PermissionKeys.SalesCreate, PermissionKeys.SalesCancel, PermissionKeys.PaymentsConfirm,
            PermissionKeys.OrdersView, PermissionKeys.OrdersManage,
            PermissionKeys.CustomersView, PermissionKeys.CustomersManage,
            PermissionKeys.ShiftsOpen, PermissionKeys.ShiftsClose
        };

        // Id del rol predefinido a partir del nombre y la organización: los 16 bytes del MD5 de
        // "system-role|{roleName}|{organizationId}", con el organizationId en formato "D".
        public static Guid DerivedId(Guid organizationId, string roleName)
        {
            var src = $"system-role|{roleName}|{organizationId:D}";
            byte[] hash = MD5.HashData(Encoding.UTF8.GetBytes(src));
            return new Guid(hash);
        }

        // Permisos que corresponden a cada rol predefinido: Administrator todos, Manager todos
        // menos los excluidos arriba, Cashier y WarehouseKeeper los subconjuntos listados
        // aquí. Para un nombre que no sea de los cuatro roles predefinidos, la lista vacía.
        public static IReadOnlyList<string> PermissionsOf(string roleName) => roleName switch
        {
            Administrator => PermissionKeys.All,
            Manager => [.. PermissionKeys.All.Except(ManagerExcluded)],
            Cashier => CashierKeys,
            WarehouseKeeper => WarehouseKeeperKeys,
            _ => Array.Empty<string>()
        };
    }
}
