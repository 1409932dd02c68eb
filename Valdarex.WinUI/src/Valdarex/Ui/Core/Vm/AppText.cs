/*
 * Supplies localized label text to XAML through static, get-only group properties, each returning
 * a nested label object. Every label property is computed on each read by passing its fixed key to
 * Get, so no text is cached. A binding evaluated after a language change reads the new language.
 * The label objects raise no change notification, though, so text already on screen stays as it is
 * until its binding is evaluated again, for example when its page is created anew.
 */
using Valdarex.WinUI.Localization;

namespace Valdarex.Ui.Core.Vm;

/// <summary>
/// The labels SettingsPage.xaml binds (<c>{x:Bind core:AppText.Settings.Theme}</c>). Each reads its
/// <c>Str_Group_Name</c> text from the string table through the process-wide localization service
/// that <see cref="StrExtension"/> holds; without one the key itself is shown.
/// </summary>
public static class AppText
{
    /// <summary>
    /// The six groups are created once, when AppText is first used, and every binding shares them.
    /// They carry no fields, so sharing them holds no language or other state.
    /// </summary>
    public static ActionLabels Action { get; } = new();
    public static AuthLabels Auth { get; } = new();
    public static CostLabels Cost { get; } = new();
    public static SettingsLabels Settings { get; } = new();
    public static SyncLabels Sync { get; } = new();
    public static UpdateLabels Update { get; } = new();

    /// <summary>
    /// Reads through whichever service StrExtension holds at the moment of the call, so a service
    /// set later takes effect on the next read. A missing service and a null result from Get both
    /// fall back to the key: before the service is set, AppText.Settings.Theme yields
    /// Str_Settings_Theme.
    /// </summary>
    private static string Get(string key) => StrExtension.Localization?.Get(key) ?? key;

    /// <summary>
    /// Each key is Str_, the group name, an underscore and the property name as spelled, so
    /// Receivelabel reads Str_Action_Receivelabel. The key is a separate literal, so renaming a
    /// property does not change the entry it reads.
    /// </summary>
    public sealed class ActionLabels
    {
        public string Copy => Get("Str_Action_Copy");
        public string Receivelabel => Get("Str_Action_Receivelabel");
        public string Select => Get("Str_Action_Select");
    }

    public sealed class AuthLabels
    {
        public string Reauthblock => Get("Str_Auth_Reauthblock");
        public string Reauthcall => Get("Str_Auth_Reauthcall");
        public string Reauthexplain => Get("Str_Auth_Reauthexplain");
    }

    public sealed class CostLabels
    {
        public string Priceorder => Get("Str_Cost_Priceorder");
        public string Priceordercaption => Get("Str_Cost_Priceordercaption");
        public string Suggestedpricecaption => Get("Str_Cost_Suggestedpricecaption");
        public string Suggestedpricecaption2 => Get("Str_Cost_Suggestedpricecaption2");
    }

    /// <summary>
    /// Trailing underscores and digits are part of the keys too. Applicationsettings and
    /// Applicationsettings_ read two different entries, Str_Settings_Applicationsettings and
    /// Str_Settings_Applicationsettings_, and Servercon and Servercon2 likewise.
    /// </summary>
    public sealed class SettingsLabels
    {
        public string Allowfreeorl => Get("Str_Settings_Allowfreeorl");
        public string Allowfreeorl_exp => Get("Str_Settings_Allowfreeorl_exp");
        public string Applicationsettings => Get("Str_Settings_Applicationsettings");
        public string Applicationsettings_ => Get("Str_Settings_Applicationsettings_");
        public string Cashbill => Get("Str_Settings_Cashbill");
        public string Cashbillexpl => Get("Str_Settings_Cashbillexpl");
        public string Decimalnumber => Get("Str_Settings_Decimalnumber");
        public string Default_activity => Get("Str_Settings_Default_activity");
        public string Default_target => Get("Str_Settings_Default_target");
        public string Defaultprice => Get("Str_Settings_Defaultprice");
        public string Devicesearchforup => Get("Str_Settings_Devicesearchforup");
        public string Email => Get("Str_Settings_Email");
        public string Filesource => Get("Str_Settings_Filesource");
        public string Finally => Get("Str_Settings_Finally");
        public string First => Get("Str_Settings_First");
        public string Forcesync => Get("Str_Settings_Forcesync");
        public string Installhow => Get("Str_Settings_Installhow");
        public string Language => Get("Str_Settings_Language");
        public string Move => Get("Str_Settings_Move");
        public string Organisation => Get("Str_Settings_Organisation");
        public string Outofstockexplain => Get("Str_Settings_Outofstockexplain");
        public string Password => Get("Str_Settings_Password");
        public string Poscustomer => Get("Str_Settings_Poscustomer");
        public string Poscustomerexp => Get("Str_Settings_Poscustomerexp");
        public string Positemsarecli => Get("Str_Settings_Positemsarecli");
        public string Positemsarecli_exp => Get("Str_Settings_Positemsarecli_exp");
        public string Posorders => Get("Str_Settings_Posorders");
        public string Posordersexp => Get("Str_Settings_Posordersexp");
        public string Posoutofstock => Get("Str_Settings_Posoutofstock");
        public string Priceorder_priority => Get("Str_Settings_Priceorder_priority");
        public string Purchasedestination_tex => Get("Str_Settings_Purchasedestination_tex");
        public string Purchaseprices => Get("Str_Settings_Purchaseprices");
        public string Purchasepricesexpl => Get("Str_Settings_Purchasepricesexpl");
        public string Reauth => Get("Str_Settings_Reauth");
        public string Registrationcode => Get("Str_Settings_Registrationcode");
        public string Selling_sec_exp => Get("Str_Settings_Selling_sec_exp");
        public string Sellingbeforeafter => Get("Str_Settings_Sellingbeforeafter");
        public string Sellingicon => Get("Str_Settings_Sellingicon");
        public string Sellingicon_exp => Get("Str_Settings_Sellingicon_exp");
        public string Sellinginvoicelabel => Get("Str_Settings_Sellinginvoicelabel");
        public string Sellingname => Get("Str_Settings_Sellingname");
        public string Sellingopensoptions => Get("Str_Settings_Sellingopensoptions");
        public string Sellingsection => Get("Str_Settings_Sellingsection");
        public string Serveraddress => Get("Str_Settings_Serveraddress");
        public string Servercha => Get("Str_Settings_Servercha");
        public string Servercon => Get("Str_Settings_Servercon");
        public string Servercon2 => Get("Str_Settings_Servercon2");
        public string Status_Connected => Get("Str_Settings_Status_Connected");
        public string Status_NotConnected => Get("Str_Settings_Status_NotConnected");
        public string Syncservice => Get("Str_Settings_Syncservice");
        public string Theme => Get("Str_Settings_Theme");
        public string Theme_explanation => Get("Str_Settings_Theme_explanation");
        public string Then => Get("Str_Settings_Then");
        public string Verifyscope => Get("Str_Settings_Verifyscope");
        public string Verifysynce => Get("Str_Settings_Verifysynce");
    }

    public sealed class SyncLabels
    {
        public string Serverconnectionstatu => Get("Str_Sync_Serverconnectionstatu");
        public string notconnectedexplained => Get("Str_Sync_notconnectedexplained");
    }

    /// <summary>
    /// A group with a single label still needs its own class and static property, because a path of
    /// the form AppText.Update.Searchupdates names the group before the label.
    /// </summary>
    public sealed class UpdateLabels
    {
        public string Searchupdates => Get("Str_Update_Searchupdates");
    }
}
