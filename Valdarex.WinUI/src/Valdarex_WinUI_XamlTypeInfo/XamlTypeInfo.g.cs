namespace Valdarex.WinUI.Valdarex_WinUI_XamlTypeInfo
{
    using global::Microsoft.UI.Xaml.Markup;
    using global::Microsoft.UI.Xaml;
    using global::Microsoft.UI.Xaml.Data;
    using global::Microsoft.UI.Xaml.Controls;
    using global::Microsoft.UI.Xaml.Controls.Primitives;
    using global::Microsoft.UI.Xaml.Automation;
    using global::Microsoft.UI.Xaml.Media;
    using global::Microsoft.UI.Xaml.Media.Imaging;
    using global::Microsoft.UI.Xaml.Shapes;
    using global::Microsoft.UI.Xaml.Media.Animation;
    using global::System;
    using global::System.Runtime.CompilerServices;
    using global::System.Reflection;
    using global::System.Windows.Input;
    using global::WinRT;
    using global::System.Collections;
    using global::Microsoft.UI.Xaml.Interop;
    using global::System.Collections.Generic;
    using global::System.Runtime.InteropServices;
}
namespace Valdarex.WinUI.Valdarex_WinUI_XamlTypeInfo
{
    internal partial class XamlTypeInfoProvider
    {
        private global::Microsoft.UI.Xaml.Markup.IXamlType CreateXamlType(int typeIndex)
        {
            global::Microsoft.UI.Xaml.Markup.IXamlType xamlType = null;
            string typeName = _typeNameTable[typeIndex];
            global::System.Type userType = _typeTable[typeIndex];
            switch (typeIndex)
            {
                case 0:
                    { // Microsoft.UI.Xaml.Controls.XamlControlsResources
                        XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.ResourceDictionary"));
                        userTypeInfo.Activator = new Activator(
                            
                            Activate_0_XamlControlsResources);
                        userTypeInfo.StaticInitializer = new StaticInitializer(
                            StaticInitializer_0_XamlControlsResources);
                        userTypeInfo.DictionaryAdd = new AddToDictionary(
                            MapAdd_0_XamlControlsResources);
                        userTypeInfo.AddMemberName("UseCompactResources");
                        xamlType = userTypeInfo;
                    }
                    break; // Microsoft.UI.Xaml.Controls.XamlControlsResources
                case 1:
                    { // Microsoft.UI.Xaml.Controls.IAddChild
                        XamlSystemBaseType baseTypeInfo = new XamlSystemBaseType(typeName, userType);
                        xamlType = baseTypeInfo;
                    }
                    break; // Microsoft.UI.Xaml.Controls.IAddChild
                case 2:
                    { // Microsoft.UI.Xaml.Markup.IComponentConnector
                        XamlSystemBaseType baseTypeInfo = new XamlSystemBaseType(typeName, userType);
                        xamlType = baseTypeInfo;
                    }
                    break; // Microsoft.UI.Xaml.Markup.IComponentConnector
                case 3:
                    { // Microsoft.UI.Xaml.Markup.IComponentConnector2
                        XamlSystemBaseType baseTypeInfo = new XamlSystemBaseType(typeName, userType);
                        xamlType = baseTypeInfo;
                    }
                    break; // Microsoft.UI.Xaml.Markup.IComponentConnector2
                case 4:
                    { // SymbolBadge
                        XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                        userTypeInfo.Activator = new Activator(
                            
                            Activate_4_SymbolBadge);
                        userTypeInfo.StaticInitializer = new StaticInitializer(
                            StaticInitializer_4_SymbolBadge);
                        userTypeInfo.AddMemberName("BadgeSize");
                        userTypeInfo.AddMemberName("CornerRadius");
                        userTypeInfo.AddMemberName("BadgeBackground");
                        userTypeInfo.AddMemberName("BadgeForeground");
                        userTypeInfo.AddMemberName("TextFontSize");
                        userTypeInfo.AddMemberName("Text");
                        userTypeInfo.SetIsLocalType();
                        xamlType = userTypeInfo;
                    }
                    break; // SymbolBadge
                case 5:
                    { // Microsoft.UI.Xaml.Controls.Primitives.IGenerator
                        XamlSystemBaseType baseTypeInfo = new XamlSystemBaseType(typeName, userType);
                        xamlType = baseTypeInfo;
                    }
                    break; // Microsoft.UI.Xaml.Controls.Primitives.IGenerator
                case 6:
                    { // Microsoft.UI.Xaml.Controls.ItemCollection
                        XamlSystemBaseType baseTypeInfo = new XamlSystemBaseType(typeName, userType);
                        xamlType = baseTypeInfo;
                    }
                    break; // Microsoft.UI.Xaml.Controls.ItemCollection
                case 7:
                    { // Microsoft.UI.Xaml.CornerRadius
                        XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("System.ValueType"));
                        userTypeInfo.StaticInitializer = new StaticInitializer(
                            StaticInitializer_7_CornerRadius);
                        userTypeInfo.AddMemberName("TopLeft");
                        userTypeInfo.AddMemberName("TopRight");
                        userTypeInfo.AddMemberName("BottomRight");
                        userTypeInfo.AddMemberName("BottomLeft");
                        xamlType = userTypeInfo;
                    }
                    break; // Microsoft.UI.Xaml.CornerRadius
                case 8:
                    { // System.ValueType
                        XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Object"));
                        userTypeInfo.StaticInitializer = new StaticInitializer(
                            StaticInitializer_8_ValueType);
                        xamlType = userTypeInfo;
                    }
                    break; // System.ValueType
                case 9:
                    { // Microsoft.UI.Xaml.Controls.Primitives.IItemContainerGenerator
                        XamlSystemBaseType baseTypeInfo = new XamlSystemBaseType(typeName, userType);
                        xamlType = baseTypeInfo;
                    }
                    break; // Microsoft.UI.Xaml.Controls.Primitives.IItemContainerGenerator
                case 10:
                    { // System.Nullable<Double>
                        XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("System.ValueType"));
                        userTypeInfo.SetBoxedType(GetXamlTypeByName("Double"));
                        userTypeInfo.BoxInstance = userTypeInfo.BoxType<double>;
                        userTypeInfo.StaticInitializer = new StaticInitializer(
                            StaticInitializer_10_Nullable);
                        userTypeInfo.SetIsReturnTypeStub();
                        xamlType = userTypeInfo;
                    }
                    break; // System.Nullable<Double>
                case 11:
                    { // Microsoft.UI.Xaml.Markup.IComponentConnector3
                        XamlSystemBaseType baseTypeInfo = new XamlSystemBaseType(typeName, userType);
                        xamlType = baseTypeInfo;
                    }
                    break; // Microsoft.UI.Xaml.Markup.IComponentConnector3
                case 12:
                    { // AvatarCircle
                        XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                        userTypeInfo.Activator = new Activator(
                            
                            Activate_12_AvatarCircle);
                        userTypeInfo.StaticInitializer = new StaticInitializer(
                            StaticInitializer_12_AvatarCircle);
                        userTypeInfo.AddMemberName("FullName");
                        userTypeInfo.SetIsLocalType();
                        xamlType = userTypeInfo;
                    }
                    break; // AvatarCircle
                case 13:
                    { // FloatingLabel
                        XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                        userTypeInfo.Activator = new Activator(
                            
                            Activate_13_FloatingLabel);
                        userTypeInfo.StaticInitializer = new StaticInitializer(
                            StaticInitializer_13_FloatingLabel);
                        userTypeInfo.AddMemberName("Text");
                        userTypeInfo.AddMemberName("IsFloating");
                        userTypeInfo.AddMemberName("IsActive");
                        userTypeInfo.AddMemberName("AnchorTop");
                        userTypeInfo.AddMemberName("LeftInset");
                        userTypeInfo.SetIsLocalType();
                        xamlType = userTypeInfo;
                    }
                    break; // FloatingLabel
                case 14:
                    { // BarcodeInput
                        XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                        userTypeInfo.Activator = new Activator(
                            
                            Activate_14_BarcodeInput);
                        userTypeInfo.StaticInitializer = new StaticInitializer(
                            StaticInitializer_14_BarcodeInput);
                        userTypeInfo.AddMemberName("Label");
                        userTypeInfo.AddMemberName("Text");
                        userTypeInfo.AddMemberName("ScanCommand");
                        userTypeInfo.AddMemberName("ScanTooltip");
                        userTypeInfo.AddMemberName("IsScanEnabled");
                        userTypeInfo.AddMemberName("ScanDisabledReason");
                        userTypeInfo.AddMemberName("SelectAllOnFocus");
                        userTypeInfo.AddMemberName("ValidationMessage");
                        userTypeInfo.AddMemberName("IsFloating");
                        userTypeInfo.AddMemberName("IsFocused");
                        userTypeInfo.SetIsLocalType();
                        xamlType = userTypeInfo;
                    }
                    break; // BarcodeInput
                case 15:
                    { // System.Windows.Input.ICommand
                        XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, null);
                        userTypeInfo.StaticInitializer = new StaticInitializer(
                            StaticInitializer_15_ICommand);
                        userTypeInfo.SetIsReturnTypeStub();
                        xamlType = userTypeInfo;
                    }
                    break; // System.Windows.Input.ICommand
                case 16:
                    { // Microsoft.UI.Xaml.Markup.IComponentConnector4
                        XamlSystemBaseType baseTypeInfo = new XamlSystemBaseType(typeName, userType);
                        xamlType = baseTypeInfo;
                    }
                    break; // Microsoft.UI.Xaml.Markup.IComponentConnector4
                case 17:
                    { // Microsoft.UI.Xaml.Data.IValueConverter
                        XamlSystemBaseType baseTypeInfo = new XamlSystemBaseType(typeName, userType);
                        xamlType = baseTypeInfo;
                    }
                    break; // Microsoft.UI.Xaml.Data.IValueConverter
                case 18:
                    { // Valdarex.WinUI.Converters.BoolToVisibilityConverter
                        XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Object"));
                        userTypeInfo.Activator = new Activator(
                            
                            Activate_18_BoolToVisibilityConverter);
                        userTypeInfo.StaticInitializer = new StaticInitializer(
                            StaticInitializer_18_BoolToVisibilityConverter);
                        userTypeInfo.SetIsLocalType();
                        xamlType = userTypeInfo;
                    }
                    break; // Valdarex.WinUI.Converters.BoolToVisibilityConverter
                case 19:
                    { // SectionHeader
                        XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                        userTypeInfo.Activator = new Activator(
                            
                            Activate_19_SectionHeader);
                        userTypeInfo.StaticInitializer = new StaticInitializer(
                            StaticInitializer_19_SectionHeader);
                        userTypeInfo.AddMemberName("Title");
                        userTypeInfo.AddMemberName("ActionText");
                        userTypeInfo.AddMemberName("ActionCommand");
                        userTypeInfo.AddMemberName("ActionEnabled");
                        userTypeInfo.AddMemberName("ActionToolTip");
                        userTypeInfo.AddMemberName("ShowAddIcon");
                        userTypeInfo.AddMemberName("ActionVisibility");
                        userTypeInfo.SetIsLocalType();
                        xamlType = userTypeInfo;
                    }
                    break; // SectionHeader
                case 20:
                    { // Microsoft.UI.Xaml.Controls.IItemsRangeInfo
                        XamlSystemBaseType baseTypeInfo = new XamlSystemBaseType(typeName, userType);
                        xamlType = baseTypeInfo;
                    }
                    break; // Microsoft.UI.Xaml.Controls.IItemsRangeInfo
                case 21:
                    { // Microsoft.UI.Xaml.Controls.ItemsRepeater
                        XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.FrameworkElement"));
                        userTypeInfo.Activator = new Activator(
                            
                            Activate_21_ItemsRepeater);
                        userTypeInfo.StaticInitializer = new StaticInitializer(
                            StaticInitializer_21_ItemsRepeater);
                        userTypeInfo.SetContentPropertyName("Microsoft.UI.Xaml.Controls.ItemsRepeater.ItemTemplate");
                        userTypeInfo.AddMemberName("ItemTemplate");
                        userTypeInfo.AddMemberName("ItemsSource");
                        userTypeInfo.AddMemberName("Background");
                        userTypeInfo.AddMemberName("HorizontalCacheLength");
                        userTypeInfo.AddMemberName("ItemTransitionProvider");
                        userTypeInfo.AddMemberName("ItemsSourceView");
                        userTypeInfo.AddMemberName("Layout");
                        userTypeInfo.AddMemberName("VerticalCacheLength");
                        xamlType = userTypeInfo;
                    }
                    break; // Microsoft.UI.Xaml.Controls.ItemsRepeater
                case 22:
                    { // Microsoft.UI.Xaml.Markup.IComponentConnector5
                        XamlSystemBaseType baseTypeInfo = new XamlSystemBaseType(typeName, userType);
                        xamlType = baseTypeInfo;
                    }
                    break; // Microsoft.UI.Xaml.Markup.IComponentConnector5
                case 23:
                    { // Microsoft.UI.Xaml.Controls.ItemCollectionTransitionProvider
                        XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Object"));
                        userTypeInfo.StaticInitializer = new StaticInitializer(
                            StaticInitializer_23_ItemCollectionTransitionProvider);
                        userTypeInfo.SetIsReturnTypeStub();
                        xamlType = userTypeInfo;
                    }
                    break; // Microsoft.UI.Xaml.Controls.ItemCollectionTransitionProvider
                case 24:
                    { // Microsoft.UI.Xaml.Controls.ItemsSourceView
                        XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Object"));
                        userTypeInfo.StaticInitializer = new StaticInitializer(
                            StaticInitializer_24_ItemsSourceView);
                        userTypeInfo.SetIsReturnTypeStub();
                        xamlType = userTypeInfo;
                    }
                    break; // Microsoft.UI.Xaml.Controls.ItemsSourceView
                case 25:
                    { // Microsoft.UI.Xaml.Controls.Layout
                        XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.DependencyObject"));
                        userTypeInfo.StaticInitializer = new StaticInitializer(
                            StaticInitializer_25_Layout);
                        userTypeInfo.AddMemberName("IndexBasedLayoutOrientation");
                        xamlType = userTypeInfo;
                    }
                    break; // Microsoft.UI.Xaml.Controls.Layout
                case 26:
                    { // Microsoft.UI.Xaml.Controls.Primitives.ISelectionInfo
                        XamlSystemBaseType baseTypeInfo = new XamlSystemBaseType(typeName, userType);
                        xamlType = baseTypeInfo;
                    }
                    break; // Microsoft.UI.Xaml.Controls.Primitives.ISelectionInfo
                case 27:
                    { // Valdarex.WinUI.StrExtension
                        XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Markup.MarkupExtension"));
                        userTypeInfo.Activator = new Activator(
                            
                            Activate_27_StrExtension);
                        userTypeInfo.StaticInitializer = new StaticInitializer(
                            StaticInitializer_27_StrExtension);
                        userTypeInfo.AddMemberName("Key");
                        userTypeInfo.SetIsMarkupExtension();
                        userTypeInfo.SetIsLocalType();
                        xamlType = userTypeInfo;
                    }
                    break; // Valdarex.WinUI.StrExtension
                case 28:
                    { // Microsoft.UI.Xaml.Markup.IComponentConnector6
                        XamlSystemBaseType baseTypeInfo = new XamlSystemBaseType(typeName, userType);
                        xamlType = baseTypeInfo;
                    }
                    break; // Microsoft.UI.Xaml.Markup.IComponentConnector6
                case 29:
                    { // RowOverflowMenu
                        XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                        userTypeInfo.Activator = new Activator(
                            
                            Activate_29_RowOverflowMenu);
                        userTypeInfo.StaticInitializer = new StaticInitializer(
                            StaticInitializer_29_RowOverflowMenu);
                        userTypeInfo.AddMemberName("MenuContent");
                        userTypeInfo.AddMemberName("MenuContext");
                        userTypeInfo.AddMemberName("ButtonSize");
                        userTypeInfo.SetIsLocalType();
                        xamlType = userTypeInfo;
                    }
                    break; // RowOverflowMenu
                case 30:
                    { // Valdarex.WinUI.Controls.RowOverflowContext
                        XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Object"));
                        userTypeInfo.StaticInitializer = new StaticInitializer(
                            StaticInitializer_30_RowOverflowContext);
                        userTypeInfo.SetIsReturnTypeStub();
                        userTypeInfo.SetIsLocalType();
                        xamlType = userTypeInfo;
                    }
                    break; // Valdarex.WinUI.Controls.RowOverflowContext
                case 31:
                    { // StatusPill
                        XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                        userTypeInfo.Activator = new Activator(
                            
                            Activate_31_StatusPill);
                        userTypeInfo.StaticInitializer = new StaticInitializer(
                            StaticInitializer_31_StatusPill);
                        userTypeInfo.AddMemberName("Text");
                        userTypeInfo.AddMemberName("TextFontSize");
                        userTypeInfo.AddMemberName("Background");
                        userTypeInfo.AddMemberName("Foreground");
                        userTypeInfo.AddMemberName("DotBrush");
                        userTypeInfo.AddMemberName("ShowDot");
                        userTypeInfo.AddMemberName("DotVisibility");
                        userTypeInfo.SetIsLocalType();
                        xamlType = userTypeInfo;
                    }
                    break; // StatusPill
                case 32:
                    { // CashRegisterTable
                        XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                        userTypeInfo.Activator = new Activator(
                            
                            Activate_32_CashRegisterTable);
                        userTypeInfo.StaticInitializer = new StaticInitializer(
                            StaticInitializer_32_CashRegisterTable);
                        userTypeInfo.AddMemberName("IsCompact");
                        userTypeInfo.AddMemberName("ItemsSource");
                        userTypeInfo.AddMemberName("Title");
                        userTypeInfo.AddMemberName("ActionText");
                        userTypeInfo.AddMemberName("ActionCommand");
                        userTypeInfo.AddMemberName("ActionEnabled");
                        userTypeInfo.AddMemberName("ActionToolTip");
                        userTypeInfo.AddMemberName("ShowActionIcon");
                        userTypeInfo.AddMemberName("RowCommand");
                        userTypeInfo.AddMemberName("OpenShiftCommand");
                        userTypeInfo.AddMemberName("CloseShiftCommand");
                        userTypeInfo.AddMemberName("EmptyVisibility");
                        userTypeInfo.SetIsLocalType();
                        xamlType = userTypeInfo;
                    }
                    break; // CashRegisterTable
                case 33:
                    { // System.Collections.Generic.IEnumerable<Object>
                        XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, null);
                        userTypeInfo.StaticInitializer = new StaticInitializer(
                            StaticInitializer_33_IEnumerable);
                        userTypeInfo.SetIsReturnTypeStub();
                        xamlType = userTypeInfo;
                    }
                    break; // System.Collections.Generic.IEnumerable<Object>
                case 34:
                    { // Valdarex.WinUI.Controls.ButtonWrapPanel
                        XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Panel"));
                        userTypeInfo.Activator = new Activator(
                            
                            Activate_34_ButtonWrapPanel);
                        userTypeInfo.StaticInitializer = new StaticInitializer(
                            StaticInitializer_34_ButtonWrapPanel);
                        userTypeInfo.AddMemberName("HorizontalSpacing");
                        userTypeInfo.AddMemberName("VerticalSpacing");
                        userTypeInfo.SetIsLocalType();
                        xamlType = userTypeInfo;
                    }
                    break; // Valdarex.WinUI.Controls.ButtonWrapPanel
                case 35:
                    { // Microsoft.UI.Xaml.Markup.IComponentConnector7
                        XamlSystemBaseType baseTypeInfo = new XamlSystemBaseType(typeName, userType);
                        xamlType = baseTypeInfo;
                    }
                    break; // Microsoft.UI.Xaml.Markup.IComponentConnector7
                case 36:
                    { // CategoryChipBar
                        XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                        userTypeInfo.Activator = new Activator(
                            
                            Activate_36_CategoryChipBar);
                        userTypeInfo.StaticInitializer = new StaticInitializer(
                            StaticInitializer_36_CategoryChipBar);
                        userTypeInfo.AddMemberName("SelectedItem");
                        userTypeInfo.AddMemberName("Categories");
                        userTypeInfo.AddMemberName("SelectCommand");
                        userTypeInfo.AddMemberName("ShowAll");
                        userTypeInfo.AddMemberName("AllLabel");
                        userTypeInfo.AddMemberName("Wraps");
                        userTypeInfo.SetIsLocalType();
                        xamlType = userTypeInfo;
                    }
                    break; // CategoryChipBar
                case 37:
                    { // CollapsibleCard
                        XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                        userTypeInfo.Activator = new Activator(
                            
                            Activate_37_CollapsibleCard);
                        userTypeInfo.StaticInitializer = new StaticInitializer(
                            StaticInitializer_37_CollapsibleCard);
                        userTypeInfo.AddMemberName("Title");
                        userTypeInfo.AddMemberName("Summary");
                        userTypeInfo.AddMemberName("ToggleName");
                        userTypeInfo.AddMemberName("IsExpanded");
                        userTypeInfo.AddMemberName("HeaderActions");
                        userTypeInfo.AddMemberName("Body");
                        userTypeInfo.AddMemberName("IsFlat");
                        userTypeInfo.AddMemberName("IsFolded");
                        userTypeInfo.SetIsLocalType();
                        xamlType = userTypeInfo;
                    }
                    break; // CollapsibleCard
                case 38:
                    { // FormTextBox
                        XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                        userTypeInfo.Activator = new Activator(
                            
                            Activate_38_FormTextBox);
                        userTypeInfo.StaticInitializer = new StaticInitializer(
                            StaticInitializer_38_FormTextBox);
                        userTypeInfo.AddMemberName("Text");
                        userTypeInfo.AddMemberName("TextFontSize");
                        userTypeInfo.AddMemberName("TextForeground");
                        userTypeInfo.AddMemberName("InnerTextBox");
                        userTypeInfo.AddMemberName("Label");
                        userTypeInfo.AddMemberName("IsMultiline");
                        userTypeInfo.AddMemberName("MaxLength");
                        userTypeInfo.AddMemberName("CharacterCasing");
                        userTypeInfo.AddMemberName("SelectAllOnFocus");
                        userTypeInfo.AddMemberName("IsReadOnly");
                        userTypeInfo.AddMemberName("TextBoxHeight");
                        userTypeInfo.AddMemberName("HasLabel");
                        userTypeInfo.AddMemberName("IsFloating");
                        userTypeInfo.AddMemberName("IsFocused");
                        userTypeInfo.SetIsLocalType();
                        xamlType = userTypeInfo;
                    }
                    break; // FormTextBox
                case 39:
                    { // Microsoft.UI.Xaml.Markup.IComponentConnector8
                        XamlSystemBaseType baseTypeInfo = new XamlSystemBaseType(typeName, userType);
                        xamlType = baseTypeInfo;
                    }
                    break; // Microsoft.UI.Xaml.Markup.IComponentConnector8
                case 40:
                    { // Microsoft.UI.Xaml.Markup.IDataTemplateComponent
                        XamlSystemBaseType baseTypeInfo = new XamlSystemBaseType(typeName, userType);
                        xamlType = baseTypeInfo;
                    }
                    break; // Microsoft.UI.Xaml.Markup.IDataTemplateComponent
                case 41:
                    { // Microsoft.UI.Xaml.Markup.IComponentConnector9
                        XamlSystemBaseType baseTypeInfo = new XamlSystemBaseType(typeName, userType);
                        xamlType = baseTypeInfo;
                    }
                    break; // Microsoft.UI.Xaml.Markup.IComponentConnector9
                case 42:
                    { // Valdarex.WinUI.Controls.ConversionRateInput
                        XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                        userTypeInfo.Activator = new Activator(
                            
                            Activate_42_ConversionRateInput);
                        userTypeInfo.StaticInitializer = new StaticInitializer(
                            StaticInitializer_42_ConversionRateInput);
                        userTypeInfo.AddMemberName("CurrencyCode");
                        userTypeInfo.AddMemberName("BaseCurrencyCode");
                        userTypeInfo.AddMemberName("Rate");
                        userTypeInfo.AddMemberName("IsReadOnly");
                        userTypeInfo.AddMemberName("CurrentRateText");
                        userTypeInfo.SetIsLocalType();
                        xamlType = userTypeInfo;
                    }
                    break; // Valdarex.WinUI.Controls.ConversionRateInput
                case 43:
                    { // CurrencyAmountInput
                        XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                        userTypeInfo.Activator = new Activator(
                            
                            Activate_43_CurrencyAmountInput);
                        userTypeInfo.StaticInitializer = new StaticInitializer(
                            StaticInitializer_43_CurrencyAmountInput);
                        userTypeInfo.AddMemberName("CurrencyLabel");
                        userTypeInfo.AddMemberName("Amount");
                        userTypeInfo.AddMemberName("IsFocused");
                        userTypeInfo.SetIsLocalType();
                        xamlType = userTypeInfo;
                    }
                    break; // CurrencyAmountInput
                case 44:
                    { // System.Decimal
                        XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("System.ValueType"));
                        userTypeInfo.StaticInitializer = new StaticInitializer(
                            StaticInitializer_44_Decimal);
                        userTypeInfo.SetIsReturnTypeStub();
                        xamlType = userTypeInfo;
                    }
                    break; // System.Decimal
                case 45:
                    { // Pager
                        XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                        userTypeInfo.Activator = new Activator(
                            
                            Activate_45_Pager);
                        userTypeInfo.StaticInitializer = new StaticInitializer(
                            StaticInitializer_45_Pager);
                        userTypeInfo.AddMemberName("CurrentPage");
                        userTypeInfo.AddMemberName("PageCount");
                        userTypeInfo.AddMemberName("RangeText");
                        userTypeInfo.AddMemberName("GoToPageCommand");
                        userTypeInfo.AddMemberName("Pages");
                        userTypeInfo.AddMemberName("ShowPager");
                        userTypeInfo.AddMemberName("CanGoPrev");
                        userTypeInfo.AddMemberName("CanGoNext");
                        userTypeInfo.AddMemberName("PrevPage");
                        userTypeInfo.AddMemberName("NextPage");
                        userTypeInfo.SetIsLocalType();
                        xamlType = userTypeInfo;
                    }
                    break; // Pager
                case 46:
                    { // System.Collections.ObjectModel.ObservableCollection<Valdarex.WinUI.Controls.PagerEntry>
                        XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("System.Collections.ObjectModel.Collection`1<Valdarex.WinUI.Controls.PagerEntry>"));
                        userTypeInfo.StaticInitializer = new StaticInitializer(
                            StaticInitializer_46_ObservableCollection);
                        userTypeInfo.CollectionAdd = new AddToCollection(
                            VectorAdd_46_ObservableCollection);
                        userTypeInfo.SetIsReturnTypeStub();
                        xamlType = userTypeInfo;
                    }
                    break; // System.Collections.ObjectModel.ObservableCollection<Valdarex.WinUI.Controls.PagerEntry>
                case 47:
                    { // System.Collections.ObjectModel.Collection<Valdarex.WinUI.Controls.PagerEntry>
                        XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Object"));
                        userTypeInfo.Activator = new Activator(
                            
                            Activate_47_Collection);
                        userTypeInfo.StaticInitializer = new StaticInitializer(
                            StaticInitializer_47_Collection);
                        userTypeInfo.CollectionAdd = new AddToCollection(
                            VectorAdd_47_Collection);
                        xamlType = userTypeInfo;
                    }
                    break; // System.Collections.ObjectModel.Collection<Valdarex.WinUI.Controls.PagerEntry>
                case 48:
                    { // Valdarex.WinUI.Controls.PagerEntry
                        XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Object"));
                        userTypeInfo.StaticInitializer = new StaticInitializer(
                            StaticInitializer_48_PagerEntry);
                        userTypeInfo.AddMemberName("Number");
                        userTypeInfo.AddMemberName("IsCurrent");
                        userTypeInfo.AddMemberName("Background");
                        userTypeInfo.AddMemberName("Foreground");
                        userTypeInfo.SetIsLocalType();
                        xamlType = userTypeInfo;
                    }
                    break; // Valdarex.WinUI.Controls.PagerEntry
                case 49:
                    { // EmptyState
                        XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                        userTypeInfo.Activator = new Activator(
                            
                            Activate_49_EmptyState);
                        userTypeInfo.StaticInitializer = new StaticInitializer(
                            StaticInitializer_49_EmptyState);
                        userTypeInfo.AddMemberName("Message");
                        userTypeInfo.AddMemberName("ItemCount");
                        userTypeInfo.AddMemberName("IsLoading");
                        userTypeInfo.AddMemberName("Icon");
                        userTypeInfo.AddMemberName("SubMessage");
                        userTypeInfo.SetIsLocalType();
                        xamlType = userTypeInfo;
                    }
                    break; // EmptyState
                case 50:
                    { // System.Nullable<Int32>
                        XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("System.ValueType"));
                        userTypeInfo.SetBoxedType(GetXamlTypeByName("Int32"));
                        userTypeInfo.BoxInstance = userTypeInfo.BoxType<int>;
                        userTypeInfo.StaticInitializer = new StaticInitializer(
                            StaticInitializer_50_Nullable);
                        userTypeInfo.SetIsReturnTypeStub();
                        xamlType = userTypeInfo;
                    }
                    break; // System.Nullable<Int32>
                case 51:
                    { // Microsoft.UI.Xaml.Controls.StackLayout
                        XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.VirtualizingLayout"));
                        userTypeInfo.Activator = new Activator(
                            
                            Activate_51_StackLayout);
                        userTypeInfo.StaticInitializer = new StaticInitializer(
                            StaticInitializer_51_StackLayout);
                        userTypeInfo.AddMemberName("Orientation");
                        userTypeInfo.AddMemberName("Spacing");
                        xamlType = userTypeInfo;
                    }
                    break; // Microsoft.UI.Xaml.Controls.StackLayout
                case 52:
                    { // Microsoft.UI.Xaml.Controls.VirtualizingLayout
                        XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Layout"));
                        userTypeInfo.Activator = new Activator(
                            
                            Activate_52_VirtualizingLayout);
                        userTypeInfo.StaticInitializer = new StaticInitializer(
                            StaticInitializer_52_VirtualizingLayout);
                        xamlType = userTypeInfo;
                    }
                    break; // Microsoft.UI.Xaml.Controls.VirtualizingLayout
                case 53:
                    { // Microsoft.UI.Xaml.Markup.IComponentConnector10
                        XamlSystemBaseType baseTypeInfo = new XamlSystemBaseType(typeName, userType);
                        xamlType = baseTypeInfo;
                    }
                    break; // Microsoft.UI.Xaml.Markup.IComponentConnector10
                case 54:
                    { // Microsoft.UI.Xaml.Controls.IndexBasedLayoutOrientation
                        XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("System.Enum"));
                        userTypeInfo.StaticInitializer = new StaticInitializer(
                            StaticInitializer_54_IndexBasedLayoutOrientation);
                        userTypeInfo.AddEnumValue("None", global::Microsoft.UI.Xaml.Controls.IndexBasedLayoutOrientation.None);
                        userTypeInfo.AddEnumValue("TopToBottom", global::Microsoft.UI.Xaml.Controls.IndexBasedLayoutOrientation.TopToBottom);
                        userTypeInfo.AddEnumValue("LeftToRight", global::Microsoft.UI.Xaml.Controls.IndexBasedLayoutOrientation.LeftToRight);;
                        xamlType = userTypeInfo;
                    }
                    break; // Microsoft.UI.Xaml.Controls.IndexBasedLayoutOrientation
                case 55:
                    { // System.Enum
                        XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("System.ValueType"));
                        userTypeInfo.StaticInitializer = new StaticInitializer(
                            StaticInitializer_55_Enum);
                        xamlType = userTypeInfo;
                    }
                    break; // System.Enum
                case 56:
                    { // SortMenuButton
                        XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                        userTypeInfo.Activator = new Activator(
                            
                            Activate_56_SortMenuButton);
                        userTypeInfo.StaticInitializer = new StaticInitializer(
                            StaticInitializer_56_SortMenuButton);
                        userTypeInfo.AddMemberName("SortOptions");
                        userTypeInfo.AddMemberName("SelectedSort");
                        userTypeInfo.AddMemberName("ButtonAutomationId");
                        userTypeInfo.SetIsLocalType();
                        xamlType = userTypeInfo;
                    }
                    break; // SortMenuButton
                case 57:
                    { // DataTableShell
                        XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                        userTypeInfo.Activator = new Activator(
                            
                            Activate_57_DataTableShell);
                        userTypeInfo.StaticInitializer = new StaticInitializer(
                            StaticInitializer_57_DataTableShell);
                        userTypeInfo.AddMemberName("FiltersContent");
                        userTypeInfo.AddMemberName("FilterBarVisibility");
                        userTypeInfo.AddMemberName("ColumnHeaderContent");
                        userTypeInfo.AddMemberName("ItemsSource");
                        userTypeInfo.AddMemberName("ItemTemplate");
                        userTypeInfo.AddMemberName("ShowSort");
                        userTypeInfo.AddMemberName("SortOptions");
                        userTypeInfo.AddMemberName("SelectedSort");
                        userTypeInfo.AddMemberName("IsLoading");
                        userTypeInfo.AddMemberName("ErrorMessage");
                        userTypeInfo.AddMemberName("EmptyMessage");
                        userTypeInfo.AddMemberName("ItemCount");
                        userTypeInfo.AddMemberName("CurrentPage");
                        userTypeInfo.AddMemberName("PageCount");
                        userTypeInfo.AddMemberName("RangeText");
                        userTypeInfo.AddMemberName("GoToPageCommand");
                        userTypeInfo.AddMemberName("RowCommand");
                        userTypeInfo.AddMemberName("ScrollsRows");
                        userTypeInfo.AddMemberName("InCard");
                        userTypeInfo.AddMemberName("ReorderCommand");
                        userTypeInfo.AddMemberName("IsReorderEnabled");
                        userTypeInfo.SetIsLocalType();
                        xamlType = userTypeInfo;
                    }
                    break; // DataTableShell
                case 58:
                    { // Microsoft.UI.Xaml.Markup.IComponentConnector11
                        XamlSystemBaseType baseTypeInfo = new XamlSystemBaseType(typeName, userType);
                        xamlType = baseTypeInfo;
                    }
                    break; // Microsoft.UI.Xaml.Markup.IComponentConnector11
                case 59:
                    { // FormDatePicker
                        XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                        userTypeInfo.Activator = new Activator(
                            
                            Activate_59_FormDatePicker);
                        userTypeInfo.StaticInitializer = new StaticInitializer(
                            StaticInitializer_59_FormDatePicker);
                        userTypeInfo.AddMemberName("Label");
                        userTypeInfo.AddMemberName("SelectedDate");
                        userTypeInfo.AddMemberName("HasLabel");
                        userTypeInfo.AddMemberName("IsFloating");
                        userTypeInfo.AddMemberName("IsFocused");
                        userTypeInfo.SetIsLocalType();
                        xamlType = userTypeInfo;
                    }
                    break; // FormDatePicker
                case 60:
                    { // System.Nullable<System.DateTime>
                        XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("System.ValueType"));
                        userTypeInfo.SetBoxedType(GetXamlTypeByName("System.DateTime"));
                        userTypeInfo.BoxInstance = userTypeInfo.BoxType<global::System.DateTime>;
                        userTypeInfo.StaticInitializer = new StaticInitializer(
                            StaticInitializer_60_Nullable);
                        userTypeInfo.SetIsReturnTypeStub();
                        xamlType = userTypeInfo;
                    }
                    break; // System.Nullable<System.DateTime>
                case 61:
                    { // System.DateTime
                        XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("System.ValueType"));
                        userTypeInfo.StaticInitializer = new StaticInitializer(
                            StaticInitializer_61_DateTime);
                        xamlType = userTypeInfo;
                    }
                    break; // System.DateTime
                case 62:
                    { // DateRangeFilterBar
                        XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                        userTypeInfo.Activator = new Activator(
                            
                            Activate_62_DateRangeFilterBar);
                        userTypeInfo.StaticInitializer = new StaticInitializer(
                            StaticInitializer_62_DateRangeFilterBar);
                        userTypeInfo.AddMemberName("FromLabel");
                        userTypeInfo.AddMemberName("ToLabel");
                        userTypeInfo.AddMemberName("FromDate");
                        userTypeInfo.AddMemberName("ToDate");
                        userTypeInfo.AddMemberName("DateWidth");
                        userTypeInfo.SetIsLocalType();
                        xamlType = userTypeInfo;
                    }
                    break; // DateRangeFilterBar
                case 63:
                    { // DialogActionRow
                        XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                        userTypeInfo.Activator = new Activator(
                            
                            Activate_63_DialogActionRow);
                        userTypeInfo.StaticInitializer = new StaticInitializer(
                            StaticInitializer_63_DialogActionRow);
                        userTypeInfo.AddMemberName("FillWidth");
                        userTypeInfo.AddMemberName("CancelCommand");
                        userTypeInfo.AddMemberName("ConfirmCommand");
                        userTypeInfo.AddMemberName("CancelLabel");
                        userTypeInfo.AddMemberName("ConfirmLabel");
                        userTypeInfo.AddMemberName("IsConfirmEnabled");
                        userTypeInfo.AddMemberName("IsDanger");
                        userTypeInfo.SetIsLocalType();
                        xamlType = userTypeInfo;
                    }
                    break; // DialogActionRow
                case 64:
                    { // DismissibleChip
                        XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                        userTypeInfo.Activator = new Activator(
                            
                            Activate_64_DismissibleChip);
                        userTypeInfo.StaticInitializer = new StaticInitializer(
                            StaticInitializer_64_DismissibleChip);
                        userTypeInfo.AddMemberName("Text");
                        userTypeInfo.AddMemberName("DotBrush");
                        userTypeInfo.AddMemberName("Command");
                        userTypeInfo.AddMemberName("CommandParameter");
                        userTypeInfo.SetIsLocalType();
                        xamlType = userTypeInfo;
                    }
                    break; // DismissibleChip
                case 65:
                    { // DrawerResizeGrip
                        XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Grid"));
                        userTypeInfo.Activator = new Activator(
                            
                            Activate_65_DrawerResizeGrip);
                        userTypeInfo.StaticInitializer = new StaticInitializer(
                            StaticInitializer_65_DrawerResizeGrip);
                        userTypeInfo.SetIsLocalType();
                        xamlType = userTypeInfo;
                    }
                    break; // DrawerResizeGrip
                case 66:
                    {
                        XamlSystemBaseType baseTypeInfo = new XamlSystemBaseType(typeName, userType);
                        xamlType = baseTypeInfo;
                    }
                    break;
                case 67:
                    { // DrawerHost
                        XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                        userTypeInfo.Activator = new Activator(
                            
                            Activate_67_DrawerHost);
                        userTypeInfo.StaticInitializer = new StaticInitializer(
                            StaticInitializer_67_DrawerHost);
                        userTypeInfo.AddMemberName("ActiveKey");
                        userTypeInfo.AddMemberName("Stack");
                        userTypeInfo.AddMemberName("IsOpen");
                        userTypeInfo.AddMemberName("IsWide");
                        userTypeInfo.AddMemberName("AvailableWidth");
                        userTypeInfo.AddMemberName("IsOverlay");
                        userTypeInfo.AddMemberName("IsFloating");
                        userTypeInfo.AddMemberName("ActiveTitle");
                        userTypeInfo.AddMemberName("CloseCommand");
                        userTypeInfo.AddMemberName("OwnsScroll");
                        userTypeInfo.SetIsLocalType();
                        xamlType = userTypeInfo;
                    }
                    break; // DrawerHost
                case 68:
                    { // ItemDisplayTextConverter
                        XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Object"));
                        userTypeInfo.Activator = new Activator(
                            
                            Activate_68_ItemDisplayTextConverter);
                        userTypeInfo.StaticInitializer = new StaticInitializer(
                            StaticInitializer_68_ItemDisplayTextConverter);
                        userTypeInfo.AddMemberName("Path");
                        userTypeInfo.SetIsLocalType();
                        xamlType = userTypeInfo;
                    }
                    break; // ItemDisplayTextConverter
                case 69:
                    { // FormComboBox
                        XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                        userTypeInfo.Activator = new Activator(
                            
                            Activate_69_FormComboBox);
                        userTypeInfo.StaticInitializer = new StaticInitializer(
                            StaticInitializer_69_FormComboBox);
                        userTypeInfo.AddMemberName("Label");
                        userTypeInfo.AddMemberName("ItemsSource");
                        userTypeInfo.AddMemberName("SelectedItem");
                        userTypeInfo.AddMemberName("SelectedValue");
                        userTypeInfo.AddMemberName("SelectedValuePath");
                        userTypeInfo.AddMemberName("DisplayMemberPath");
                        userTypeInfo.AddMemberName("ItemTemplate");
                        userTypeInfo.AddMemberName("ItemContainerStyle");
                        userTypeInfo.AddMemberName("AddCommand");
                        userTypeInfo.AddMemberName("AddTitle");
                        userTypeInfo.AddMemberName("IsSearchable");
                        userTypeInfo.AddMemberName("IsPlain");
                        userTypeInfo.AddMemberName("CreateOptionFormat");
                        userTypeInfo.AddMemberName("SearchText");
                        userTypeInfo.AddMemberName("HasLabel");
                        userTypeInfo.AddMemberName("IsFloating");
                        userTypeInfo.AddMemberName("IsFocused");
                        userTypeInfo.AddMemberName("IsDropDownOpen");
                        userTypeInfo.AddMemberName("ComboBoxHeight");
                        userTypeInfo.AddMemberName("FilteredItems");
                        userTypeInfo.SetIsLocalType();
                        xamlType = userTypeInfo;
                    }
                    break; // FormComboBox
                case 70:
                    { // Microsoft.UI.Xaml.Markup.IComponentConnector12
                        XamlSystemBaseType baseTypeInfo = new XamlSystemBaseType(typeName, userType);
                        xamlType = baseTypeInfo;
                    }
                    break; // Microsoft.UI.Xaml.Markup.IComponentConnector12
                case 71:
                    { // FormErrorBanner
                        XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                        userTypeInfo.Activator = new Activator(
                            
                            Activate_71_FormErrorBanner);
                        userTypeInfo.StaticInitializer = new StaticInitializer(
                            StaticInitializer_71_FormErrorBanner);
                        userTypeInfo.AddMemberName("ErrorMessage");
                        userTypeInfo.SetIsLocalType();
                        xamlType = userTypeInfo;
                    }
                    break; // FormErrorBanner
                case 72:
                    { // FormPasswordBox
                        XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                        userTypeInfo.Activator = new Activator(
                            
                            Activate_72_FormPasswordBox);
                        userTypeInfo.StaticInitializer = new StaticInitializer(
                            StaticInitializer_72_FormPasswordBox);
                        userTypeInfo.AddMemberName("InnerPasswordBox");
                        userTypeInfo.AddMemberName("Label");
                        userTypeInfo.AddMemberName("Password");
                        userTypeInfo.AddMemberName("MaxLength");
                        userTypeInfo.AddMemberName("IsFloating");
                        userTypeInfo.AddMemberName("IsFocused");
                        userTypeInfo.AddMemberName("IsRevealed");
                        userTypeInfo.SetIsLocalType();
                        xamlType = userTypeInfo;
                    }
                    break; // FormPasswordBox
                case 73:
                    { // Microsoft.UI.Xaml.Markup.IComponentConnector13
                        XamlSystemBaseType baseTypeInfo = new XamlSystemBaseType(typeName, userType);
                        xamlType = baseTypeInfo;
                    }
                    break; // Microsoft.UI.Xaml.Markup.IComponentConnector13
                case 74:
                    { // InfoIcon
                        XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                        userTypeInfo.Activator = new Activator(
                            
                            Activate_74_InfoIcon);
                        userTypeInfo.StaticInitializer = new StaticInitializer(
                            StaticInitializer_74_InfoIcon);
                        userTypeInfo.AddMemberName("Text");
                        userTypeInfo.SetIsLocalType();
                        xamlType = userTypeInfo;
                    }
                    break; // InfoIcon
                case 75:
                    { // FormToggleRow
                        XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                        userTypeInfo.Activator = new Activator(
                            
                            Activate_75_FormToggleRow);
                        userTypeInfo.StaticInitializer = new StaticInitializer(
                            StaticInitializer_75_FormToggleRow);
                        userTypeInfo.AddMemberName("Label");
                        userTypeInfo.AddMemberName("Info");
                        userTypeInfo.AddMemberName("IsOn");
                        userTypeInfo.SetIsLocalType();
                        xamlType = userTypeInfo;
                    }
                    break; // FormToggleRow
                case 76:
                    { // GrantEditor
                        XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                        userTypeInfo.Activator = new Activator(
                            
                            Activate_76_GrantEditor);
                        userTypeInfo.StaticInitializer = new StaticInitializer(
                            StaticInitializer_76_GrantEditor);
                        userTypeInfo.AddMemberName("Editor");
                        userTypeInfo.SetIsLocalType();
                        xamlType = userTypeInfo;
                    }
                    break; // GrantEditor
                case 77:
                    { // Valdarex.WinUI.Controls.GrantEditorViewModel
                        XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Object"));
                        userTypeInfo.StaticInitializer = new StaticInitializer(
                            StaticInitializer_77_GrantEditorViewModel);
                        userTypeInfo.SetIsReturnTypeStub();
                        xamlType = userTypeInfo;
                    }
                    break; // Valdarex.WinUI.Controls.GrantEditorViewModel
                case 78:
                    { // InlineFormPanel
                        XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                        userTypeInfo.Activator = new Activator(
                            
                            Activate_78_InlineFormPanel);
                        userTypeInfo.StaticInitializer = new StaticInitializer(
                            StaticInitializer_78_InlineFormPanel);
                        userTypeInfo.AddMemberName("Title");
                        userTypeInfo.AddMemberName("IsOpen");
                        userTypeInfo.AddMemberName("FormContent");
                        userTypeInfo.AddMemberName("ConfirmLabel");
                        userTypeInfo.AddMemberName("CancelLabel");
                        userTypeInfo.AddMemberName("ConfirmCommand");
                        userTypeInfo.AddMemberName("CancelCommand");
                        userTypeInfo.AddMemberName("IsBusy");
                        userTypeInfo.AddMemberName("IsConfirmEnabled");
                        userTypeInfo.SetIsLocalType();
                        xamlType = userTypeInfo;
                    }
                    break; // InlineFormPanel
                case 79:
                    { // KeyValueRow
                        XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                        userTypeInfo.Activator = new Activator(
                            
                            Activate_79_KeyValueRow);
                        userTypeInfo.StaticInitializer = new StaticInitializer(
                            StaticInitializer_79_KeyValueRow);
                        userTypeInfo.AddMemberName("Label");
                        userTypeInfo.AddMemberName("Value");
                        userTypeInfo.AddMemberName("IsMono");
                        userTypeInfo.AddMemberName("ShowSeparator");
                        userTypeInfo.SetIsLocalType();
                        xamlType = userTypeInfo;
                    }
                    break; // KeyValueRow
                case 80:
                    { // KpiCard
                        XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                        userTypeInfo.Activator = new Activator(
                            
                            Activate_80_KpiCard);
                        userTypeInfo.StaticInitializer = new StaticInitializer(
                            StaticInitializer_80_KpiCard);
                        userTypeInfo.AddMemberName("Value");
                        userTypeInfo.AddMemberName("Caption");
                        userTypeInfo.AddMemberName("Label");
                        userTypeInfo.AddMemberName("Accent");
                        userTypeInfo.AddMemberName("ValueFontSize");
                        userTypeInfo.AddMemberName("Centered");
                        userTypeInfo.AddMemberName("Tinted");
                        userTypeInfo.AddMemberName("TintBackground");
                        userTypeInfo.AddMemberName("Command");
                        userTypeInfo.AddMemberName("CommandParameter");
                        userTypeInfo.AddMemberName("Hint");
                        userTypeInfo.AddMemberName("IsNavigation");
                        userTypeInfo.AddMemberName("Action");
                        userTypeInfo.SetIsLocalType();
                        xamlType = userTypeInfo;
                    }
                    break; // KpiCard
                case 81:
                    { // LowStockCard
                        XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                        userTypeInfo.Activator = new Activator(
                            
                            Activate_81_LowStockCard);
                        userTypeInfo.StaticInitializer = new StaticInitializer(
                            StaticInitializer_81_LowStockCard);
                        userTypeInfo.AddMemberName("ItemsSource");
                        userTypeInfo.AddMemberName("LinkText");
                        userTypeInfo.AddMemberName("LinkCommand");
                        userTypeInfo.AddMemberName("LinkEnabled");
                        userTypeInfo.AddMemberName("LinkToolTip");
                        userTypeInfo.AddMemberName("EmptyVisibility");
                        userTypeInfo.SetIsLocalType();
                        xamlType = userTypeInfo;
                    }
                    break; // LowStockCard
                case 82:
                    { // NotificationMuteToggles
                        XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                        userTypeInfo.Activator = new Activator(
                            
                            Activate_82_NotificationMuteToggles);
                        userTypeInfo.StaticInitializer = new StaticInitializer(
                            StaticInitializer_82_NotificationMuteToggles);
                        userTypeInfo.AddMemberName("Title");
                        userTypeInfo.AddMemberName("ItemsSource");
                        userTypeInfo.SetIsLocalType();
                        xamlType = userTypeInfo;
                    }
                    break; // NotificationMuteToggles
                case 83:
                    { // PageHeader
                        XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                        userTypeInfo.Activator = new Activator(
                            
                            Activate_83_PageHeader);
                        userTypeInfo.StaticInitializer = new StaticInitializer(
                            StaticInitializer_83_PageHeader);
                        userTypeInfo.AddMemberName("Title");
                        userTypeInfo.AddMemberName("Subtitle");
                        userTypeInfo.AddMemberName("CountPrefix");
                        userTypeInfo.AddMemberName("Count");
                        userTypeInfo.AddMemberName("CountSuffix");
                        userTypeInfo.AddMemberName("CountSuffixSingular");
                        userTypeInfo.AddMemberName("Actions");
                        userTypeInfo.AddMemberName("BackCommand");
                        userTypeInfo.SetIsLocalType();
                        xamlType = userTypeInfo;
                    }
                    break; // PageHeader
                case 84:
                    { // PlusIcon
                        XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                        userTypeInfo.Activator = new Activator(
                            
                            Activate_84_PlusIcon);
                        userTypeInfo.StaticInitializer = new StaticInitializer(
                            StaticInitializer_84_PlusIcon);
                        userTypeInfo.AddMemberName("IconSize");
                        userTypeInfo.AddMemberName("StrokeWeight");
                        userTypeInfo.SetIsLocalType();
                        xamlType = userTypeInfo;
                    }
                    break; // PlusIcon
                case 85:
                    { // PaymentMethodLine
                        XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                        userTypeInfo.Activator = new Activator(
                            
                            Activate_85_PaymentMethodLine);
                        userTypeInfo.StaticInitializer = new StaticInitializer(
                            StaticInitializer_85_PaymentMethodLine);
                        userTypeInfo.AddMemberName("MethodSelector");
                        userTypeInfo.AddMemberName("CurrencySelector");
                        userTypeInfo.AddMemberName("AmountField");
                        userTypeInfo.AddMemberName("AccountSelector");
                        userTypeInfo.AddMemberName("RemoveControl");
                        userTypeInfo.AddMemberName("DetailSection");
                        userTypeInfo.AddMemberName("QrPart");
                        userTypeInfo.AddMemberName("Card");
                        userTypeInfo.SetIsLocalType();
                        xamlType = userTypeInfo;
                    }
                    break; // PaymentMethodLine
                case 86:
                    { // PaymentComposer
                        XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                        userTypeInfo.Activator = new Activator(
                            
                            Activate_86_PaymentComposer);
                        userTypeInfo.StaticInitializer = new StaticInitializer(
                            StaticInitializer_86_PaymentComposer);
                        userTypeInfo.AddMemberName("LinesHost");
                        userTypeInfo.AddMemberName("AddButton");
                        userTypeInfo.SetIsLocalType();
                        xamlType = userTypeInfo;
                    }
                    break; // PaymentComposer
                case 87:
                    { // DecimalTextConverter
                        XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Object"));
                        userTypeInfo.Activator = new Activator(
                            
                            Activate_87_DecimalTextConverter);
                        userTypeInfo.StaticInitializer = new StaticInitializer(
                            StaticInitializer_87_DecimalTextConverter);
                        userTypeInfo.SetIsLocalType();
                        xamlType = userTypeInfo;
                    }
                    break; // DecimalTextConverter
                case 88:
                    { // StringToVisibilityConverter
                        XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Object"));
                        userTypeInfo.Activator = new Activator(
                            
                            Activate_88_StringToVisibilityConverter);
                        userTypeInfo.StaticInitializer = new StaticInitializer(
                            StaticInitializer_88_StringToVisibilityConverter);
                        userTypeInfo.SetIsLocalType();
                        xamlType = userTypeInfo;
                    }
                    break; // StringToVisibilityConverter
                case 89:
                    { // PaymentQrCard
                        XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                        userTypeInfo.Activator = new Activator(
                            
                            Activate_89_PaymentQrCard);
                        userTypeInfo.StaticInitializer = new StaticInitializer(
                            StaticInitializer_89_PaymentQrCard);
                        userTypeInfo.AddMemberName("QrSource");
                        userTypeInfo.AddMemberName("QrSize");
                        userTypeInfo.SetIsLocalType();
                        xamlType = userTypeInfo;
                    }
                    break; // PaymentQrCard
                case 90:
                    { // SegmentedSelector
                        XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                        userTypeInfo.Activator = new Activator(
                            
                            Activate_90_SegmentedSelector);
                        userTypeInfo.StaticInitializer = new StaticInitializer(
                            StaticInitializer_90_SegmentedSelector);
                        userTypeInfo.AddMemberName("ItemsSource");
                        userTypeInfo.AddMemberName("SelectedItem");
                        userTypeInfo.AddMemberName("ItemLabelConverter");
                        userTypeInfo.AddMemberName("Segments");
                        userTypeInfo.SetIsLocalType();
                        xamlType = userTypeInfo;
                    }
                    break; // SegmentedSelector
                case 91:
                    { // System.Collections.Generic.IReadOnlyList<Valdarex.WinUI.Controls.SegmentOption>
                        XamlSystemBaseType baseTypeInfo = new XamlSystemBaseType(typeName, userType);
                        xamlType = baseTypeInfo;
                    }
                    break; // System.Collections.Generic.IReadOnlyList<Valdarex.WinUI.Controls.SegmentOption>
                case 92:
                    { // System.Collections.Generic.IReadOnlyList<Object>
                        XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, null);
                        userTypeInfo.StaticInitializer = new StaticInitializer(
                            StaticInitializer_92_IReadOnlyList);
                        userTypeInfo.SetIsReturnTypeStub();
                        xamlType = userTypeInfo;
                    }
                    break; // System.Collections.Generic.IReadOnlyList<Object>
                case 93:
                    { // PaymentSummary
                        XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                        userTypeInfo.Activator = new Activator(
                            
                            Activate_93_PaymentSummary);
                        userTypeInfo.StaticInitializer = new StaticInitializer(
                            StaticInitializer_93_PaymentSummary);
                        userTypeInfo.SetIsLocalType();
                        xamlType = userTypeInfo;
                    }
                    break; // PaymentSummary
                case 94:
                    { // PrimaryActionTile
                        XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                        userTypeInfo.Activator = new Activator(
                            
                            Activate_94_PrimaryActionTile);
                        userTypeInfo.StaticInitializer = new StaticInitializer(
                            StaticInitializer_94_PrimaryActionTile);
                        userTypeInfo.AddMemberName("Title");
                        userTypeInfo.AddMemberName("Subtitle");
                        userTypeInfo.AddMemberName("Glyph");
                        userTypeInfo.AddMemberName("Command");
                        userTypeInfo.AddMemberName("CommandParameter");
                        userTypeInfo.SetIsLocalType();
                        xamlType = userTypeInfo;
                    }
                    break; // PrimaryActionTile
                case 95:
                    { // BoolToLocalizedTextConverter
                        XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Object"));
                        userTypeInfo.Activator = new Activator(
                            
                            Activate_95_BoolToLocalizedTextConverter);
                        userTypeInfo.StaticInitializer = new StaticInitializer(
                            StaticInitializer_95_BoolToLocalizedTextConverter);
                        userTypeInfo.SetIsLocalType();
                        xamlType = userTypeInfo;
                    }
                    break; // BoolToLocalizedTextConverter
                case 96:
                    { // PointerReorderBehavior
                        XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Object"));
                        userTypeInfo.StaticInitializer = new StaticInitializer(
                            StaticInitializer_96_PointerReorderBehavior);
                        userTypeInfo.AddMemberName("IsDragHandle");
                        userTypeInfo.AddMemberName("IsDragExcluded");
                        userTypeInfo.AddMemberName("IsEnabled");
                        userTypeInfo.AddMemberName("ReorderCommand");
                        userTypeInfo.AddMemberName("GhostShape");
                        userTypeInfo.AddMemberName("GhostLayer");
                        userTypeInfo.SetIsLocalType();
                        xamlType = userTypeInfo;
                    }
                    break; // PointerReorderBehavior
                case 97:
                    { // Valdarex.WinUI.Controls.ReorderGhostShape
                        XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("System.Enum"));
                        userTypeInfo.StaticInitializer = new StaticInitializer(
                            StaticInitializer_97_ReorderGhostShape);
                        userTypeInfo.AddEnumValue("Rows", Valdarex.WinUI.Controls.ReorderGhostShape.Rows);
                        userTypeInfo.AddEnumValue("Tiles", Valdarex.WinUI.Controls.ReorderGhostShape.Tiles);;
                        userTypeInfo.SetIsLocalType();
                        xamlType = userTypeInfo;
                    }
                    break; // Valdarex.WinUI.Controls.ReorderGhostShape
                case 98:
                    { // System.Windows.Input.IInputElement
                        XamlSystemBaseType baseTypeInfo = new XamlSystemBaseType(typeName, userType);
                        xamlType = baseTypeInfo;
                    }
                    break; // System.Windows.Input.IInputElement
                case 99:
                    { // ProductPhoto
                        XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                        userTypeInfo.Activator = new Activator(
                            
                            Activate_99_ProductPhoto);
                        userTypeInfo.StaticInitializer = new StaticInitializer(
                            StaticInitializer_99_ProductPhoto);
                        userTypeInfo.AddMemberName("PhotoStretch");
                        userTypeInfo.AddMemberName("Source");
                        userTypeInfo.AddMemberName("ShowsPhoto");
                        userTypeInfo.SetIsLocalType();
                        xamlType = userTypeInfo;
                    }
                    break; // ProductPhoto
                case 100:
                    { // Microsoft.UI.Xaml.Markup.IComponentConnector14
                        XamlSystemBaseType baseTypeInfo = new XamlSystemBaseType(typeName, userType);
                        xamlType = baseTypeInfo;
                    }
                    break; // Microsoft.UI.Xaml.Markup.IComponentConnector14
                case 101:
                    { // ProductCard
                        XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                        userTypeInfo.Activator = new Activator(
                            
                            Activate_101_ProductCard);
                        userTypeInfo.StaticInitializer = new StaticInitializer(
                            StaticInitializer_101_ProductCard);
                        userTypeInfo.AddMemberName("ProductName");
                        userTypeInfo.AddMemberName("Photo");
                        userTypeInfo.AddMemberName("CategoryName");
                        userTypeInfo.AddMemberName("Price");
                        userTypeInfo.AddMemberName("CurrencyCode");
                        userTypeInfo.AddMemberName("ReferenceNote");
                        userTypeInfo.AddMemberName("IsOutOfStock");
                        userTypeInfo.AddMemberName("CanSell");
                        userTypeInfo.AddMemberName("IsPinned");
                        userTypeInfo.AddMemberName("PriceVisible");
                        userTypeInfo.AddMemberName("BringLabel");
                        userTypeInfo.AddMemberName("BringCommand");
                        userTypeInfo.AddMemberName("AlternateCommand");
                        userTypeInfo.AddMemberName("AddToCartCommand");
                        userTypeInfo.AddMemberName("CommandParameter");
                        userTypeInfo.AddMemberName("TogglePinCommand");
                        userTypeInfo.AddMemberName("AdjustPriceCommand");
                        userTypeInfo.AddMemberName("IsArranging");
                        userTypeInfo.AddMemberName("MoveToTopCommand");
                        userTypeInfo.AddMemberName("MoveToEndCommand");
                        userTypeInfo.AddMemberName("MenuContext");
                        userTypeInfo.SetIsLocalType();
                        xamlType = userTypeInfo;
                    }
                    break; // ProductCard
                case 102:
                    { // ProductImagePicker
                        XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                        userTypeInfo.Activator = new Activator(
                            
                            Activate_102_ProductImagePicker);
                        userTypeInfo.StaticInitializer = new StaticInitializer(
                            StaticInitializer_102_ProductImagePicker);
                        userTypeInfo.AddMemberName("Image");
                        userTypeInfo.AddMemberName("HasImage");
                        userTypeInfo.AddMemberName("ChooseCommand");
                        userTypeInfo.AddMemberName("CaptureCommand");
                        userTypeInfo.AddMemberName("RemoveCommand");
                        userTypeInfo.AddMemberName("IsCaptureEnabled");
                        userTypeInfo.AddMemberName("CaptureDisabledReason");
                        userTypeInfo.SetIsLocalType();
                        xamlType = userTypeInfo;
                    }
                    break; // ProductImagePicker
                case 103:
                    { // QuantityStepper
                        XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                        userTypeInfo.Activator = new Activator(
                            
                            Activate_103_QuantityStepper);
                        userTypeInfo.StaticInitializer = new StaticInitializer(
                            StaticInitializer_103_QuantityStepper);
                        userTypeInfo.AddMemberName("Quantity");
                        userTypeInfo.AddMemberName("DecreaseCommand");
                        userTypeInfo.AddMemberName("IncreaseCommand");
                        userTypeInfo.AddMemberName("CommitCommand");
                        userTypeInfo.AddMemberName("CommandParameter");
                        userTypeInfo.AddMemberName("EmptyMeansZero");
                        userTypeInfo.SetIsLocalType();
                        xamlType = userTypeInfo;
                    }
                    break; // QuantityStepper
                case 104:
                    { // RateChip
                        XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                        userTypeInfo.Activator = new Activator(
                            
                            Activate_104_RateChip);
                        userTypeInfo.StaticInitializer = new StaticInitializer(
                            StaticInitializer_104_RateChip);
                        userTypeInfo.AddMemberName("Text");
                        userTypeInfo.AddMemberName("Command");
                        userTypeInfo.SetIsLocalType();
                        xamlType = userTypeInfo;
                    }
                    break; // RateChip
                case 105:
                    { // RecoveryCodePanel
                        XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                        userTypeInfo.Activator = new Activator(
                            
                            Activate_105_RecoveryCodePanel);
                        userTypeInfo.StaticInitializer = new StaticInitializer(
                            StaticInitializer_105_RecoveryCodePanel);
                        userTypeInfo.AddMemberName("Code");
                        userTypeInfo.AddMemberName("Saved");
                        userTypeInfo.AddMemberName("CopyCommand");
                        userTypeInfo.SetIsLocalType();
                        xamlType = userTypeInfo;
                    }
                    break; // RecoveryCodePanel
                case 106:
                    { // RowActionButtons
                        XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                        userTypeInfo.Activator = new Activator(
                            
                            Activate_106_RowActionButtons);
                        userTypeInfo.StaticInitializer = new StaticInitializer(
                            StaticInitializer_106_RowActionButtons);
                        userTypeInfo.AddMemberName("EditCommand");
                        userTypeInfo.AddMemberName("ViewCommand");
                        userTypeInfo.AddMemberName("DeleteCommand");
                        userTypeInfo.AddMemberName("CommandParameter");
                        userTypeInfo.AddMemberName("ShowEdit");
                        userTypeInfo.AddMemberName("ShowDelete");
                        userTypeInfo.AddMemberName("OverflowContent");
                        userTypeInfo.AddMemberName("Page");
                        userTypeInfo.AddMemberName("OverflowContext");
                        userTypeInfo.AddMemberName("TrailingContent");
                        userTypeInfo.AddMemberName("ShowInlineDelete");
                        userTypeInfo.AddMemberName("ShowOverflow");
                        userTypeInfo.SetIsLocalType();
                        xamlType = userTypeInfo;
                    }
                    break; // RowActionButtons
                case 107:
                    { // SaveStatusRow
                        XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                        userTypeInfo.Activator = new Activator(
                            
                            Activate_107_SaveStatusRow);
                        userTypeInfo.StaticInitializer = new StaticInitializer(
                            StaticInitializer_107_SaveStatusRow);
                        userTypeInfo.AddMemberName("Label");
                        userTypeInfo.AddMemberName("Command");
                        userTypeInfo.AddMemberName("Message");
                        userTypeInfo.SetIsLocalType();
                        xamlType = userTypeInfo;
                    }
                    break; // SaveStatusRow
                case 108:
                    { // SearchBar
                        XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                        userTypeInfo.Activator = new Activator(
                            
                            Activate_108_SearchBar);
                        userTypeInfo.StaticInitializer = new StaticInitializer(
                            StaticInitializer_108_SearchBar);
                        userTypeInfo.AddMemberName("Text");
                        userTypeInfo.AddMemberName("Label");
                        userTypeInfo.AddMemberName("BoxHeight");
                        userTypeInfo.AddMemberName("HasLabel");
                        userTypeInfo.AddMemberName("IsFloating");
                        userTypeInfo.AddMemberName("IsFocused");
                        userTypeInfo.SetIsLocalType();
                        xamlType = userTypeInfo;
                    }
                    break; // SearchBar
                case 109:
                    { // SelectableField
                        XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                        userTypeInfo.Activator = new Activator(
                            
                            Activate_109_SelectableField);
                        userTypeInfo.StaticInitializer = new StaticInitializer(
                            StaticInitializer_109_SelectableField);
                        userTypeInfo.AddMemberName("Field");
                        userTypeInfo.AddMemberName("IsSelected");
                        userTypeInfo.AddMemberName("SelectorLabel");
                        userTypeInfo.SetIsLocalType();
                        xamlType = userTypeInfo;
                    }
                    break; // SelectableField
                case 110:
                    { // SettingsTabButton
                        XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                        userTypeInfo.Activator = new Activator(
                            
                            Activate_110_SettingsTabButton);
                        userTypeInfo.StaticInitializer = new StaticInitializer(
                            StaticInitializer_110_SettingsTabButton);
                        userTypeInfo.AddMemberName("Label");
                        userTypeInfo.AddMemberName("IsActive");
                        userTypeInfo.AddMemberName("Command");
                        userTypeInfo.AddMemberName("CommandParameter");
                        userTypeInfo.AddMemberName("Badge");
                        userTypeInfo.AddMemberName("BadgeIsMissing");
                        userTypeInfo.SetIsLocalType();
                        xamlType = userTypeInfo;
                    }
                    break; // SettingsTabButton
                case 111:
                    { // ShiftStatusPill
                        XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                        userTypeInfo.Activator = new Activator(
                            
                            Activate_111_ShiftStatusPill);
                        userTypeInfo.StaticInitializer = new StaticInitializer(
                            StaticInitializer_111_ShiftStatusPill);
                        userTypeInfo.AddMemberName("HasActiveShift");
                        userTypeInfo.AddMemberName("TextFontSize");
                        userTypeInfo.SetIsLocalType();
                        xamlType = userTypeInfo;
                    }
                    break; // ShiftStatusPill
                case 112:
                    { // StockShortageNote
                        XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                        userTypeInfo.Activator = new Activator(
                            
                            Activate_112_StockShortageNote);
                        userTypeInfo.StaticInitializer = new StaticInitializer(
                            StaticInitializer_112_StockShortageNote);
                        userTypeInfo.AddMemberName("Note");
                        userTypeInfo.SetIsLocalType();
                        xamlType = userTypeInfo;
                    }
                    break; // StockShortageNote
                case 113:
                    { // Valdarex.WinUI.Converters.LeftInsetToMarginConverter
                        XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Object"));
                        userTypeInfo.Activator = new Activator(
                            
                            Activate_113_LeftInsetToMarginConverter);
                        userTypeInfo.StaticInitializer = new StaticInitializer(
                            StaticInitializer_113_LeftInsetToMarginConverter);
                        userTypeInfo.SetIsLocalType();
                        xamlType = userTypeInfo;
                    }
                    break; // Valdarex.WinUI.Converters.LeftInsetToMarginConverter
                case 114:
                    { // Microsoft.UI.Xaml.Markup.INonBindable
                        XamlSystemBaseType baseTypeInfo = new XamlSystemBaseType(typeName, userType);
                        xamlType = baseTypeInfo;
                    }
                    break; // Microsoft.UI.Xaml.Markup.INonBindable
                case 115:
                    { // Microsoft.UI.Xaml.Markup.ICompXamlConstructPhase2
                        XamlSystemBaseType baseTypeInfo = new XamlSystemBaseType(typeName, userType);
                        xamlType = baseTypeInfo;
                    }
                    break; // Microsoft.UI.Xaml.Markup.ICompXamlConstructPhase2
                case 116:
                    { // Microsoft.UI.Xaml.Markup.ICompBindingScaleContext
                        XamlSystemBaseType baseTypeInfo = new XamlSystemBaseType(typeName, userType);
                        xamlType = baseTypeInfo;
                    }
                    break; // Microsoft.UI.Xaml.Markup.ICompBindingScaleContext
                case 117:
                    { // Microsoft.UI.Xaml.Controls.AnimatedIcon
                        XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.IconElement"));
                        userTypeInfo.Activator = new Activator(
                            
                            Activate_117_AnimatedIcon);
                        userTypeInfo.StaticInitializer = new StaticInitializer(
                            StaticInitializer_117_AnimatedIcon);
                        userTypeInfo.SetContentPropertyName("Microsoft.UI.Xaml.Controls.AnimatedIcon.Source");
                        userTypeInfo.AddMemberName("Source");
                        userTypeInfo.AddMemberName("FallbackIconSource");
                        userTypeInfo.AddMemberName("MirroredWhenRightToLeft");
                        userTypeInfo.AddMemberName("State");
                        xamlType = userTypeInfo;
                    }
                    break; // Microsoft.UI.Xaml.Controls.AnimatedIcon
                case 118:
                    { // Microsoft.UI.Xaml.Controls.IconSource
                        XamlSystemBaseType baseTypeInfo = new XamlSystemBaseType(typeName, userType);
                        xamlType = baseTypeInfo;
                    }
                    break; // Microsoft.UI.Xaml.Controls.IconSource
                case 119:
                    { // Microsoft.UI.Xaml.Controls.IAnimatedVisualSource2
                        XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, null);
                        userTypeInfo.StaticInitializer = new StaticInitializer(
                            StaticInitializer_119_IAnimatedVisualSource2);
                        userTypeInfo.SetIsReturnTypeStub();
                        xamlType = userTypeInfo;
                    }
                    break; // Microsoft.UI.Xaml.Controls.IAnimatedVisualSource2
                case 120:
                    { // System.ObsoleteAttribute
                        XamlSystemBaseType baseTypeInfo = new XamlSystemBaseType(typeName, userType);
                        xamlType = baseTypeInfo;
                    }
                    break; // System.ObsoleteAttribute
                case 121:
                    { // AnimatedChevronDownSmallVisualSource
                        XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Object"));
                        userTypeInfo.Activator = new Activator(
                            
                            Activate_121_AnimatedChevronDownSmallVisualSource);
                        userTypeInfo.StaticInitializer = new StaticInitializer(
                            StaticInitializer_121_AnimatedChevronDownSmallVisualSource);
                        userTypeInfo.AddMemberName("Markers");
                        xamlType = userTypeInfo;
                    }
                    break; // AnimatedChevronDownSmallVisualSource
                case 122:
                    { // IReadOnlyDictionary
                        XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, null);
                        userTypeInfo.StaticInitializer = new StaticInitializer(
                            StaticInitializer_122_IReadOnlyDictionary);
                        userTypeInfo.SetIsReturnTypeStub();
                        xamlType = userTypeInfo;
                    }
                    break; // IReadOnlyDictionary
                case 123:
                    { // Valdarex.WinUI.Controls.TabStrip
                        XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                        userTypeInfo.Activator = new Activator(
                            
                            Activate_123_TabStrip);
                        userTypeInfo.StaticInitializer = new StaticInitializer(
                            StaticInitializer_123_TabStrip);
                        userTypeInfo.SetContentPropertyName("Valdarex.WinUI.Controls.TabStrip.Strip");
                        userTypeInfo.AddMemberName("Strip");
                        userTypeInfo.AddMemberName("HasMoreBefore");
                        userTypeInfo.AddMemberName("HasMoreAfter");
                        userTypeInfo.AddMemberName("Overflows");
                        userTypeInfo.SetIsLocalType();
                        xamlType = userTypeInfo;
                    }
                    break; // Valdarex.WinUI.Controls.TabStrip
                case 124:
                    { // Microsoft.UI.Xaml.Controls.IconSourceElement
                        XamlSystemBaseType baseTypeInfo = new XamlSystemBaseType(typeName, userType);
                        xamlType = baseTypeInfo;
                    }
                    break; // Microsoft.UI.Xaml.Controls.IconSourceElement
                case 125:
                    { // Microsoft.UI.Xaml.Controls.UniformGridLayout
                        XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.VirtualizingLayout"));
                        userTypeInfo.Activator = new Activator(
                            
                            Activate_125_UniformGridLayout);
                        userTypeInfo.StaticInitializer = new StaticInitializer(
                            StaticInitializer_125_UniformGridLayout);
                        userTypeInfo.AddMemberName("MinItemWidth");
                        userTypeInfo.AddMemberName("MinColumnSpacing");
                        userTypeInfo.AddMemberName("MaximumRowsOrColumns");
                        userTypeInfo.AddMemberName("ItemsStretch");
                        userTypeInfo.AddMemberName("Orientation");
                        userTypeInfo.AddMemberName("ItemsJustification");
                        userTypeInfo.AddMemberName("MinItemHeight");
                        userTypeInfo.AddMemberName("MinRowSpacing");
                        xamlType = userTypeInfo;
                    }
                    break; // Microsoft.UI.Xaml.Controls.UniformGridLayout
                case 126:
                    { // Microsoft.UI.Xaml.Controls.UniformGridLayoutItemsStretch
                        XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("System.Enum"));
                        userTypeInfo.StaticInitializer = new StaticInitializer(
                            StaticInitializer_126_UniformGridLayoutItemsStretch);
                        userTypeInfo.AddEnumValue("None", global::Microsoft.UI.Xaml.Controls.UniformGridLayoutItemsStretch.None);
                        userTypeInfo.AddEnumValue("Fill", global::Microsoft.UI.Xaml.Controls.UniformGridLayoutItemsStretch.Fill);
                        userTypeInfo.AddEnumValue("Uniform", global::Microsoft.UI.Xaml.Controls.UniformGridLayoutItemsStretch.Uniform);;
                        xamlType = userTypeInfo;
                    }
                    break; // Microsoft.UI.Xaml.Controls.UniformGridLayoutItemsStretch
                case 127:
                    { // Microsoft.UI.Xaml.Controls.UniformGridLayoutItemsJustification
                        XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("System.Enum"));
                        userTypeInfo.StaticInitializer = new StaticInitializer(
                            StaticInitializer_127_UniformGridLayoutItemsJustification);
                        userTypeInfo.AddEnumValue("Start", global::Microsoft.UI.Xaml.Controls.UniformGridLayoutItemsJustification.Start);
                        userTypeInfo.AddEnumValue("Center", global::Microsoft.UI.Xaml.Controls.UniformGridLayoutItemsJustification.Center);
                        userTypeInfo.AddEnumValue("End", global::Microsoft.UI.Xaml.Controls.UniformGridLayoutItemsJustification.End);
                        userTypeInfo.AddEnumValue("SpaceAround", global::Microsoft.UI.Xaml.Controls.UniformGridLayoutItemsJustification.SpaceAround);
                        userTypeInfo.AddEnumValue("SpaceBetween", global::Microsoft.UI.Xaml.Controls.UniformGridLayoutItemsJustification.SpaceBetween);
                        userTypeInfo.AddEnumValue("SpaceEvenly", global::Microsoft.UI.Xaml.Controls.UniformGridLayoutItemsJustification.SpaceEvenly);;
                        xamlType = userTypeInfo;
                    }
                    break; // Microsoft.UI.Xaml.Controls.UniformGridLayoutItemsJustification
                case 128:
                    { // WeekSalesChart
                        XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                        userTypeInfo.Activator = new Activator(
                            
                            Activate_128_WeekSalesChart);
                        userTypeInfo.StaticInitializer = new StaticInitializer(
                            StaticInitializer_128_WeekSalesChart);
                        userTypeInfo.AddMemberName("ItemsSource");
                        userTypeInfo.AddMemberName("Scrollable");
                        userTypeInfo.SetIsLocalType();
                        xamlType = userTypeInfo;
                    }
                    break; // WeekSalesChart
                case 129:
                    { // Valdarex.WinUI.GalleryWindow
                        XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Window"));
                        userTypeInfo.StaticInitializer = new StaticInitializer(
                            StaticInitializer_129_GalleryWindow);
                        userTypeInfo.SetIsLocalType();
                        xamlType = userTypeInfo;
                    }
                    break; // Valdarex.WinUI.GalleryWindow
                case 130:
                    { // Microsoft.UI.Xaml.Markup.IComponentConnector15
                        XamlSystemBaseType baseTypeInfo = new XamlSystemBaseType(typeName, userType);
                        xamlType = baseTypeInfo;
                    }
                    break; // Microsoft.UI.Xaml.Markup.IComponentConnector15
                case 131:
                    { // Valdarex.WinUI.Controls.GlobalSearchBox
                        XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                        userTypeInfo.Activator = new Activator(
                            
                            Activate_131_GlobalSearchBox);
                        userTypeInfo.StaticInitializer = new StaticInitializer(
                            StaticInitializer_131_GlobalSearchBox);
                        userTypeInfo.SetIsLocalType();
                        xamlType = userTypeInfo;
                    }
                    break; // Valdarex.WinUI.Controls.GlobalSearchBox
                case 132:
                    { // Valdarex.WinUI.Hosting.InstallWizardContent
                        XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                        userTypeInfo.Activator = new Activator(
                            
                            Activate_132_InstallWizardContent);
                        userTypeInfo.StaticInitializer = new StaticInitializer(
                            StaticInitializer_132_InstallWizardContent);
                        userTypeInfo.AddMemberName("ViewModel");
                        userTypeInfo.SetIsLocalType();
                        xamlType = userTypeInfo;
                    }
                    break; // Valdarex.WinUI.Hosting.InstallWizardContent
                case 133:
                    { // InstallWizardViewModel
                        XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("CommunityToolkit.Mvvm.ComponentModel.ObservableObject"));
                        userTypeInfo.StaticInitializer = new StaticInitializer(
                            StaticInitializer_133_InstallWizardViewModel);
                        userTypeInfo.SetIsReturnTypeStub();
                        xamlType = userTypeInfo;
                    }
                    break; // InstallWizardViewModel
                case 134:
                    { // CommunityToolkit.Mvvm.ComponentModel.ObservableObject
                        XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Object"));
                        userTypeInfo.StaticInitializer = new StaticInitializer(
                            StaticInitializer_134_ObservableObject);
                        xamlType = userTypeInfo;
                    }
                    break; // CommunityToolkit.Mvvm.ComponentModel.ObservableObject
                case 135:
                    { // Valdarex.WinUI.InstallWizardSetupWindow
                        XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Window"));
                        userTypeInfo.StaticInitializer = new StaticInitializer(
                            StaticInitializer_135_InstallWizardSetupWindow);
                        userTypeInfo.SetIsLocalType();
                        xamlType = userTypeInfo;
                    }
                    break; // Valdarex.WinUI.InstallWizardSetupWindow
                case 136:
                    { // Valdarex.WinUI.Controls.BusinessSwitcherButton
                        XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                        userTypeInfo.Activator = new Activator(
                            
                            Activate_136_BusinessSwitcherButton);
                        userTypeInfo.StaticInitializer = new StaticInitializer(
                            StaticInitializer_136_BusinessSwitcherButton);
                        userTypeInfo.AddMemberName("Switcher");
                        userTypeInfo.SetIsLocalType();
                        xamlType = userTypeInfo;
                    }
                    break; // Valdarex.WinUI.Controls.BusinessSwitcherButton
                case 137:
                    { // Valdarex.WinUI.Controls.BusinessSwitcherViewModel
                        XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("CommunityToolkit.Mvvm.ComponentModel.ObservableObject"));
                        userTypeInfo.StaticInitializer = new StaticInitializer(
                            StaticInitializer_137_BusinessSwitcherViewModel);
                        userTypeInfo.SetIsReturnTypeStub();
                        xamlType = userTypeInfo;
                    }
                    break; // Valdarex.WinUI.Controls.BusinessSwitcherViewModel
                case 138:
                    { // Valdarex.WinUI.Hosting.LicenseContent
                        XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                        userTypeInfo.Activator = new Activator(
                            
                            Activate_138_LicenseContent);
                        userTypeInfo.StaticInitializer = new StaticInitializer(
                            StaticInitializer_138_LicenseContent);
                        userTypeInfo.AddMemberName("ViewModel");
                        userTypeInfo.AddMemberName("Clipboard");
                        userTypeInfo.AddMemberName("ShowDetails");
                        userTypeInfo.AddMemberName("IsInitialized");
                        userTypeInfo.SetIsLocalType();
                        xamlType = userTypeInfo;
                    }
                    break; // Valdarex.WinUI.Hosting.LicenseContent
                case 139:
                    { // Valdarex.WinUI.Hosting.LicenseViewModel
                        XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("CommunityToolkit.Mvvm.ComponentModel.ObservableObject"));
                        userTypeInfo.StaticInitializer = new StaticInitializer(
                            StaticInitializer_139_LicenseViewModel);
                        userTypeInfo.SetIsReturnTypeStub();
                        xamlType = userTypeInfo;
                    }
                    break; // Valdarex.WinUI.Hosting.LicenseViewModel
                case 140:
                    { // Valdarex.WinUI.Hosting.IApplicationHost
                        XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, null);
                        userTypeInfo.StaticInitializer = new StaticInitializer(
                            StaticInitializer_140_IApplicationHost);
                        userTypeInfo.SetIsReturnTypeStub();
                        xamlType = userTypeInfo;
                    }
                    break; // Valdarex.WinUI.Hosting.IApplicationHost
                case 141:
                    { // Valdarex.WinUI.LicenseActivationWindow
                        XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Window"));
                        userTypeInfo.StaticInitializer = new StaticInitializer(
                            StaticInitializer_141_LicenseActivationWindow);
                        userTypeInfo.SetIsLocalType();
                        xamlType = userTypeInfo;
                    }
                    break; // Valdarex.WinUI.LicenseActivationWindow
                case 142:
                    { // Valdarex.WinUI.LoginWindow
                        XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Window"));
                        userTypeInfo.StaticInitializer = new StaticInitializer(
                            StaticInitializer_142_LoginWindow);
                        userTypeInfo.SetIsLocalType();
                        xamlType = userTypeInfo;
                    }
                    break; // Valdarex.WinUI.LoginWindow
                case 143:
                    { // Valdarex.WinUI.OperatorConsoleWindow
                        XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Window"));
                        userTypeInfo.StaticInitializer = new StaticInitializer(
                            StaticInitializer_143_OperatorConsoleWindow);
                        userTypeInfo.SetIsLocalType();
                        xamlType = userTypeInfo;
                    }
                    break; // Valdarex.WinUI.OperatorConsoleWindow
                case 144:
                    { // Microsoft.UI.Xaml.Controls.NavigationView
                        XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.ContentControl"));
                        userTypeInfo.Activator = new Activator(
                            
                            Activate_144_NavigationView);
                        userTypeInfo.StaticInitializer = new StaticInitializer(
                            StaticInitializer_144_NavigationView);
                        userTypeInfo.AddMemberName("IsBackButtonVisible");
                        userTypeInfo.AddMemberName("IsSettingsVisible");
                        userTypeInfo.AddMemberName("PaneDisplayMode");
                        userTypeInfo.AddMemberName("MenuItems");
                        userTypeInfo.AddMemberName("FooterMenuItems");
                        userTypeInfo.AddMemberName("PaneFooter");
                        userTypeInfo.AddMemberName("AlwaysShowHeader");
                        userTypeInfo.AddMemberName("AutoSuggestBox");
                        userTypeInfo.AddMemberName("CompactModeThresholdWidth");
                        userTypeInfo.AddMemberName("CompactPaneLength");
                        userTypeInfo.AddMemberName("ContentOverlay");
                        userTypeInfo.AddMemberName("DisplayMode");
                        userTypeInfo.AddMemberName("ExpandedModeThresholdWidth");
                        userTypeInfo.AddMemberName("FooterMenuItemsSource");
                        userTypeInfo.AddMemberName("Header");
                        userTypeInfo.AddMemberName("HeaderTemplate");
                        userTypeInfo.AddMemberName("IsBackEnabled");
                        userTypeInfo.AddMemberName("IsPaneOpen");
                        userTypeInfo.AddMemberName("IsPaneToggleButtonVisible");
                        userTypeInfo.AddMemberName("IsPaneVisible");
                        userTypeInfo.AddMemberName("IsTitleBarAutoPaddingEnabled");
                        userTypeInfo.AddMemberName("MenuItemContainerStyle");
                        userTypeInfo.AddMemberName("MenuItemContainerStyleSelector");
                        userTypeInfo.AddMemberName("MenuItemTemplate");
                        userTypeInfo.AddMemberName("MenuItemTemplateSelector");
                        userTypeInfo.AddMemberName("MenuItemsSource");
                        userTypeInfo.AddMemberName("OpenPaneLength");
                        userTypeInfo.AddMemberName("OverflowLabelMode");
                        userTypeInfo.AddMemberName("PaneCustomContent");
                        userTypeInfo.AddMemberName("PaneHeader");
                        userTypeInfo.AddMemberName("PaneTitle");
                        userTypeInfo.AddMemberName("PaneToggleButtonStyle");
                        userTypeInfo.AddMemberName("SelectedItem");
                        userTypeInfo.AddMemberName("SelectionFollowsFocus");
                        userTypeInfo.AddMemberName("SettingsItem");
                        userTypeInfo.AddMemberName("ShoulderNavigationEnabled");
                        userTypeInfo.AddMemberName("TemplateSettings");
                        xamlType = userTypeInfo;
                    }
                    break; // Microsoft.UI.Xaml.Controls.NavigationView
                case 145:
                    { // Microsoft.UI.Xaml.Markup.ICompBindableCustomProperty
                        XamlSystemBaseType baseTypeInfo = new XamlSystemBaseType(typeName, userType);
                        xamlType = baseTypeInfo;
                    }
                    break; // Microsoft.UI.Xaml.Markup.ICompBindableCustomProperty
                case 146:
                    { // Microsoft.UI.Xaml.Controls.NavigationViewBackButtonVisible
                        XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("System.Enum"));
                        userTypeInfo.StaticInitializer = new StaticInitializer(
                            StaticInitializer_146_NavigationViewBackButtonVisible);
                        userTypeInfo.AddEnumValue("Collapsed", global::Microsoft.UI.Xaml.Controls.NavigationViewBackButtonVisible.Collapsed);
                        userTypeInfo.AddEnumValue("Visible", global::Microsoft.UI.Xaml.Controls.NavigationViewBackButtonVisible.Visible);
                        userTypeInfo.AddEnumValue("Auto", global::Microsoft.UI.Xaml.Controls.NavigationViewBackButtonVisible.Auto);;
                        xamlType = userTypeInfo;
                    }
                    break; // Microsoft.UI.Xaml.Controls.NavigationViewBackButtonVisible
                case 147:
                    { // Microsoft.UI.Xaml.Controls.NavigationViewPaneDisplayMode
                        XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("System.Enum"));
                        userTypeInfo.StaticInitializer = new StaticInitializer(
                            StaticInitializer_147_NavigationViewPaneDisplayMode);
                        userTypeInfo.AddEnumValue("Auto", global::Microsoft.UI.Xaml.Controls.NavigationViewPaneDisplayMode.Auto);
                        userTypeInfo.AddEnumValue("Left", global::Microsoft.UI.Xaml.Controls.NavigationViewPaneDisplayMode.Left);
                        userTypeInfo.AddEnumValue("Top", global::Microsoft.UI.Xaml.Controls.NavigationViewPaneDisplayMode.Top);
                        userTypeInfo.AddEnumValue("LeftCompact", global::Microsoft.UI.Xaml.Controls.NavigationViewPaneDisplayMode.LeftCompact);
                        userTypeInfo.AddEnumValue("LeftMinimal", global::Microsoft.UI.Xaml.Controls.NavigationViewPaneDisplayMode.LeftMinimal);;
                        xamlType = userTypeInfo;
                    }
                    break; // Microsoft.UI.Xaml.Controls.NavigationViewPaneDisplayMode
                case 148:
                    { // System.Collections.Generic.IList<Object>
                        XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, null);
                        userTypeInfo.StaticInitializer = new StaticInitializer(
                            StaticInitializer_148_IList);
                        userTypeInfo.CollectionAdd = new AddToCollection(
                            VectorAdd_148_IList);
                        userTypeInfo.SetIsReturnTypeStub();
                        xamlType = userTypeInfo;
                    }
                    break; // System.Collections.Generic.IList<Object>
                case 149:
                    { // Microsoft.UI.Xaml.Markup.ICompBindableIterableProperty
                        XamlSystemBaseType baseTypeInfo = new XamlSystemBaseType(typeName, userType);
                        xamlType = baseTypeInfo;
                    }
                    break; // Microsoft.UI.Xaml.Markup.ICompBindableIterableProperty
                case 150:
                    { // Microsoft.UI.Xaml.Controls.NavigationViewDisplayMode
                        XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("System.Enum"));
                        userTypeInfo.StaticInitializer = new StaticInitializer(
                            StaticInitializer_150_NavigationViewDisplayMode);
                        userTypeInfo.AddEnumValue("Minimal", global::Microsoft.UI.Xaml.Controls.NavigationViewDisplayMode.Minimal);
                        userTypeInfo.AddEnumValue("Compact", global::Microsoft.UI.Xaml.Controls.NavigationViewDisplayMode.Compact);
                        userTypeInfo.AddEnumValue("Expanded", global::Microsoft.UI.Xaml.Controls.NavigationViewDisplayMode.Expanded);;
                        xamlType = userTypeInfo;
                    }
                    break; // Microsoft.UI.Xaml.Controls.NavigationViewDisplayMode
                case 151:
                    { // Microsoft.UI.Xaml.Markup.ICompBindableVectorProperty
                        XamlSystemBaseType baseTypeInfo = new XamlSystemBaseType(typeName, userType);
                        xamlType = baseTypeInfo;
                    }
                    break; // Microsoft.UI.Xaml.Markup.ICompBindableVectorProperty
                case 152:
                    {
                        XamlSystemBaseType baseTypeInfo = new XamlSystemBaseType(typeName, userType);
                        xamlType = baseTypeInfo;
                    }
                    break;
                case 153:
                    { // Microsoft.UI.Xaml.Controls.NavigationViewOverflowLabelMode
                        XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("System.Enum"));
                        userTypeInfo.StaticInitializer = new StaticInitializer(
                            StaticInitializer_153_NavigationViewOverflowLabelMode);
                        userTypeInfo.AddEnumValue("MoreLabel", global::Microsoft.UI.Xaml.Controls.NavigationViewOverflowLabelMode.MoreLabel);
                        userTypeInfo.AddEnumValue("NoLabel", global::Microsoft.UI.Xaml.Controls.NavigationViewOverflowLabelMode.NoLabel);;
                        xamlType = userTypeInfo;
                    }
                    break; // Microsoft.UI.Xaml.Controls.NavigationViewOverflowLabelMode
                case 154:
                    { // Microsoft.UI.Xaml.Controls.NavigationViewSelectionFollowsFocus
                        XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("System.Enum"));
                        userTypeInfo.StaticInitializer = new StaticInitializer(
                            StaticInitializer_154_NavigationViewSelectionFollowsFocus);
                        userTypeInfo.AddEnumValue("Disabled", global::Microsoft.UI.Xaml.Controls.NavigationViewSelectionFollowsFocus.Disabled);
                        userTypeInfo.AddEnumValue("Enabled", global::Microsoft.UI.Xaml.Controls.NavigationViewSelectionFollowsFocus.Enabled);;
                        xamlType = userTypeInfo;
                    }
                    break; // Microsoft.UI.Xaml.Controls.NavigationViewSelectionFollowsFocus
                case 155:
                    { // Microsoft.UI.Xaml.Controls.NavigationViewShoulderNavigationEnabled
                        XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("System.Enum"));
                        userTypeInfo.StaticInitializer = new StaticInitializer(
                            StaticInitializer_155_NavigationViewShoulderNavigationEnabled);
                        userTypeInfo.AddEnumValue("WhenSelectionFollowsFocus", global::Microsoft.UI.Xaml.Controls.NavigationViewShoulderNavigationEnabled.WhenSelectionFollowsFocus);
                        userTypeInfo.AddEnumValue("Always", global::Microsoft.UI.Xaml.Controls.NavigationViewShoulderNavigationEnabled.Always);
                        userTypeInfo.AddEnumValue("Never", global::Microsoft.UI.Xaml.Controls.NavigationViewShoulderNavigationEnabled.Never);;
                        xamlType = userTypeInfo;
                    }
                    break; // Microsoft.UI.Xaml.Controls.NavigationViewShoulderNavigationEnabled
                case 156:
                    { // Microsoft.UI.Xaml.Controls.NavigationViewTemplateSettings
                        XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.DependencyObject"));
                        userTypeInfo.StaticInitializer = new StaticInitializer(
                            StaticInitializer_156_NavigationViewTemplateSettings);
                        userTypeInfo.SetIsReturnTypeStub();
                        xamlType = userTypeInfo;
                    }
                    break; // Microsoft.UI.Xaml.Controls.NavigationViewTemplateSettings
                case 157:
                    { // Microsoft.UI.Xaml.Controls.NavigationViewItem
                        XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NavigationViewItemBase"));
                        userTypeInfo.Activator = new Activator(
                            
                            Activate_157_NavigationViewItem);
                        userTypeInfo.StaticInitializer = new StaticInitializer(
                            StaticInitializer_157_NavigationViewItem);
                        userTypeInfo.AddMemberName("Icon");
                        userTypeInfo.AddMemberName("InfoBadge");
                        userTypeInfo.AddMemberName("CompactPaneLength");
                        userTypeInfo.AddMemberName("HasUnrealizedChildren");
                        userTypeInfo.AddMemberName("IsChildSelected");
                        userTypeInfo.AddMemberName("IsExpanded");
                        userTypeInfo.AddMemberName("MenuItems");
                        userTypeInfo.AddMemberName("MenuItemsSource");
                        userTypeInfo.AddMemberName("SelectsOnInvoked");
                        xamlType = userTypeInfo;
                    }
                    break; // Microsoft.UI.Xaml.Controls.NavigationViewItem
                case 158:
                    { // Microsoft.UI.Xaml.Controls.NavigationViewItemBase
                        XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.ContentControl"));
                        userTypeInfo.StaticInitializer = new StaticInitializer(
                            StaticInitializer_158_NavigationViewItemBase);
                        userTypeInfo.AddMemberName("IsSelected");
                        xamlType = userTypeInfo;
                    }
                    break; // Microsoft.UI.Xaml.Controls.NavigationViewItemBase
                case 159:
                    { // Microsoft.UI.Xaml.Controls.InfoBadge
                        XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Control"));
                        userTypeInfo.Activator = new Activator(
                            
                            Activate_159_InfoBadge);
                        userTypeInfo.StaticInitializer = new StaticInitializer(
                            StaticInitializer_159_InfoBadge);
                        userTypeInfo.AddMemberName("IconSource");
                        userTypeInfo.AddMemberName("TemplateSettings");
                        userTypeInfo.AddMemberName("Value");
                        xamlType = userTypeInfo;
                    }
                    break; // Microsoft.UI.Xaml.Controls.InfoBadge
                case 160:
                    { // Microsoft.UI.Xaml.Input.StandardUICommand
                        XamlSystemBaseType baseTypeInfo = new XamlSystemBaseType(typeName, userType);
                        xamlType = baseTypeInfo;
                    }
                    break; // Microsoft.UI.Xaml.Input.StandardUICommand
                case 161:
                    { // Microsoft.UI.Xaml.Controls.InfoBadgeTemplateSettings
                        XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.DependencyObject"));
                        userTypeInfo.StaticInitializer = new StaticInitializer(
                            StaticInitializer_161_InfoBadgeTemplateSettings);
                        userTypeInfo.SetIsReturnTypeStub();
                        xamlType = userTypeInfo;
                    }
                    break; // Microsoft.UI.Xaml.Controls.InfoBadgeTemplateSettings
                case 162:
                    { // Valdarex.WinUI.ShellWindow
                        XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Window"));
                        userTypeInfo.StaticInitializer = new StaticInitializer(
                            StaticInitializer_162_ShellWindow);
                        userTypeInfo.SetIsLocalType();
                        xamlType = userTypeInfo;
                    }
                    break; // Valdarex.WinUI.ShellWindow
                case 163:
                    { // Microsoft.UI.Xaml.Thickness
                        XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("System.ValueType"));
                        userTypeInfo.StaticInitializer = new StaticInitializer(
                            StaticInitializer_163_Thickness);
                        userTypeInfo.AddMemberName("Left");
                        userTypeInfo.AddMemberName("Top");
                        userTypeInfo.AddMemberName("Right");
                        userTypeInfo.AddMemberName("Bottom");
                        xamlType = userTypeInfo;
                    }
                    break; // Microsoft.UI.Xaml.Thickness
                case 164:
                    { // Windows.UI.Color
                        XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("System.ValueType"));
                        userTypeInfo.StaticInitializer = new StaticInitializer(
                            StaticInitializer_164_Color);
                        userTypeInfo.AddMemberName("A");
                        userTypeInfo.AddMemberName("R");
                        userTypeInfo.AddMemberName("G");
                        userTypeInfo.AddMemberName("B");
                        xamlType = userTypeInfo;
                    }
                    break; // Windows.UI.Color
                case 165:
                    { // System.Byte
                        XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("System.ValueType"));
                        userTypeInfo.StaticInitializer = new StaticInitializer(
                            StaticInitializer_165_Byte);
                        userTypeInfo.SetIsReturnTypeStub();
                        xamlType = userTypeInfo;
                    }
                    break; // System.Byte
                case 166:
                    { // Valdarex.WinUI.Views.AccountDialogView
                        XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                        userTypeInfo.Activator = new Activator(
                            
                            Activate_166_AccountDialogView);
                        userTypeInfo.StaticInitializer = new StaticInitializer(
                            StaticInitializer_166_AccountDialogView);
                        userTypeInfo.SetIsLocalType();
                        xamlType = userTypeInfo;
                    }
                    break; // Valdarex.WinUI.Views.AccountDialogView
                case 167:
                    { // Valdarex.WinUI.Views.SalePriceSectionView
                        XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                        userTypeInfo.Activator = new Activator(
                            
                            Activate_167_SalePriceSectionView);
                        userTypeInfo.StaticInitializer = new StaticInitializer(
                            StaticInitializer_167_SalePriceSectionView);
                        userTypeInfo.SetIsLocalType();
                        xamlType = userTypeInfo;
                    }
                    break; // Valdarex.WinUI.Views.SalePriceSectionView
                case 168:
                    { // Valdarex.WinUI.Views.AdjustPriceDialogView
                        XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                        userTypeInfo.Activator = new Activator(
                            
                            Activate_168_AdjustPriceDialogView);
                        userTypeInfo.StaticInitializer = new StaticInitializer(
                            StaticInitializer_168_AdjustPriceDialogView);
                        userTypeInfo.SetIsLocalType();
                        xamlType = userTypeInfo;
                    }
                    break; // Valdarex.WinUI.Views.AdjustPriceDialogView
                case 169:
                    { // Valdarex.WinUI.Views.AssignCostSheetDialogView
                        XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                        userTypeInfo.Activator = new Activator(
                            
                            Activate_169_AssignCostSheetDialogView);
                        userTypeInfo.StaticInitializer = new StaticInitializer(
                            StaticInitializer_169_AssignCostSheetDialogView);
                        userTypeInfo.SetIsLocalType();
                        xamlType = userTypeInfo;
                    }
                    break; // Valdarex.WinUI.Views.AssignCostSheetDialogView
                case 170:
                    { // Valdarex.WinUI.Views.AuditLogContent
                        XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                        userTypeInfo.Activator = new Activator(
                            
                            Activate_170_AuditLogContent);
                        userTypeInfo.StaticInitializer = new StaticInitializer(
                            StaticInitializer_170_AuditLogContent);
                        userTypeInfo.AddMemberName("ViewModel");
                        userTypeInfo.SetIsLocalType();
                        xamlType = userTypeInfo;
                    }
                    break; // Valdarex.WinUI.Views.AuditLogContent
                case 171:
                    { // AuditLogViewModel
                        XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Valdarex.Ui.Core.Mvvm.PagedListViewModelBase"));
                        userTypeInfo.StaticInitializer = new StaticInitializer(
                            StaticInitializer_171_AuditLogViewModel);
                        userTypeInfo.SetIsReturnTypeStub();
                        xamlType = userTypeInfo;
                    }
                    break; // AuditLogViewModel
                case 172:
                    { // Valdarex.Ui.Core.Mvvm.PagedListViewModelBase
                        XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("CommunityToolkit.Mvvm.ComponentModel.ObservableObject"));
                        userTypeInfo.StaticInitializer = new StaticInitializer(
                            StaticInitializer_172_PagedListViewModelBase);
                        xamlType = userTypeInfo;
                    }
                    break; // Valdarex.Ui.Core.Mvvm.PagedListViewModelBase
                case 173:
                    { // Valdarex.WinUI.Views.InstantTextConverter
                        XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Object"));
                        userTypeInfo.Activator = new Activator(
                            
                            Activate_173_InstantTextConverter);
                        userTypeInfo.StaticInitializer = new StaticInitializer(
                            StaticInitializer_173_InstantTextConverter);
                        userTypeInfo.SetIsLocalType();
                        xamlType = userTypeInfo;
                    }
                    break; // Valdarex.WinUI.Views.InstantTextConverter
                case 174:
                    { // Valdarex.WinUI.Views.AuditLogDetailDialogView
                        XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                        userTypeInfo.Activator = new Activator(
                            
                            Activate_174_AuditLogDetailDialogView);
                        userTypeInfo.StaticInitializer = new StaticInitializer(
                            StaticInitializer_174_AuditLogDetailDialogView);
                        userTypeInfo.SetIsLocalType();
                        xamlType = userTypeInfo;
                    }
                    break; // Valdarex.WinUI.Views.AuditLogDetailDialogView
                case 175:
                    { // Valdarex.WinUI.Views.ViewModelPage
                        XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Page"));
                        userTypeInfo.Activator = new Activator(
                            
                            Activate_175_ViewModelPage);
                        userTypeInfo.StaticInitializer = new StaticInitializer(
                            StaticInitializer_175_ViewModelPage);
                        userTypeInfo.SetIsLocalType();
                        xamlType = userTypeInfo;
                    }
                    break; // Valdarex.WinUI.Views.ViewModelPage
                case 176:
                    { // Windows.UI.Xaml.Markup.IXamlMetadataProvider
                        XamlSystemBaseType baseTypeInfo = new XamlSystemBaseType(typeName, userType);
                        xamlType = baseTypeInfo;
                    }
                    break; // Windows.UI.Xaml.Markup.IXamlMetadataProvider
                case 177:
                    { // Valdarex.WinUI.Views.AvailableProductsPage
                        XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Valdarex.WinUI.Views.ViewModelPage"));
                        userTypeInfo.Activator = new Activator(
                            
                            Activate_177_AvailableProductsPage);
                        userTypeInfo.StaticInitializer = new StaticInitializer(
                            StaticInitializer_177_AvailableProductsPage);
                        userTypeInfo.AddMemberName("ViewModel");
                        userTypeInfo.SetIsLocalType();
                        xamlType = userTypeInfo;
                    }
                    break; // Valdarex.WinUI.Views.AvailableProductsPage
                case 178:
                    { // Valdarex.WinUI.Views.AvailableProductsViewModel
                        XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("CommunityToolkit.Mvvm.ComponentModel.ObservableObject"));
                        userTypeInfo.StaticInitializer = new StaticInitializer(
                            StaticInitializer_178_AvailableProductsViewModel);
                        userTypeInfo.SetIsReturnTypeStub();
                        xamlType = userTypeInfo;
                    }
                    break; // Valdarex.WinUI.Views.AvailableProductsViewModel
                case 179:
                    { // Valdarex.WinUI.Views.BarcodeScanDialogView
                        XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                        userTypeInfo.Activator = new Activator(
                            
                            Activate_179_BarcodeScanDialogView);
                        userTypeInfo.StaticInitializer = new StaticInitializer(
                            StaticInitializer_179_BarcodeScanDialogView);
                        userTypeInfo.SetIsLocalType();
                        xamlType = userTypeInfo;
                    }
                    break; // Valdarex.WinUI.Views.BarcodeScanDialogView
                case 180:
                    { // Valdarex.WinUI.Views.BillCounterView
                        XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                        userTypeInfo.Activator = new Activator(
                            
                            Activate_180_BillCounterView);
                        userTypeInfo.StaticInitializer = new StaticInitializer(
                            StaticInitializer_180_BillCounterView);
                        userTypeInfo.AddMemberName("IsEmbedded");
                        userTypeInfo.SetIsLocalType();
                        xamlType = userTypeInfo;
                    }
                    break; // Valdarex.WinUI.Views.BillCounterView
                case 181:
                    { // Valdarex.WinUI.Views.ReportTableView
                        XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                        userTypeInfo.Activator = new Activator(
                            
                            Activate_181_ReportTableView);
                        userTypeInfo.StaticInitializer = new StaticInitializer(
                            StaticInitializer_181_ReportTableView);
                        userTypeInfo.AddMemberName("ViewModel");
                        userTypeInfo.SetIsLocalType();
                        xamlType = userTypeInfo;
                    }
                    break; // Valdarex.WinUI.Views.ReportTableView
                case 182:
                    { // Valdarex.Ui.Core.Views.Reports.TabularReportViewModel
                        XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("CommunityToolkit.Mvvm.ComponentModel.ObservableObject"));
                        userTypeInfo.StaticInitializer = new StaticInitializer(
                            StaticInitializer_182_TabularReportViewModel);
                        xamlType = userTypeInfo;
                    }
                    break; // Valdarex.Ui.Core.Views.Reports.TabularReportViewModel
                case 183:
                    { // Valdarex.WinUI.Views.BusinessGrowthPage
                        XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Valdarex.WinUI.Views.ViewModelPage"));
                        userTypeInfo.Activator = new Activator(
                            
                            Activate_183_BusinessGrowthPage);
                        userTypeInfo.StaticInitializer = new StaticInitializer(
                            StaticInitializer_183_BusinessGrowthPage);
                        userTypeInfo.AddMemberName("ViewModel");
                        userTypeInfo.SetIsLocalType();
                        xamlType = userTypeInfo;
                    }
                    break; // Valdarex.WinUI.Views.BusinessGrowthPage
                case 184:
                    { // Valdarex.WinUI.Views.BusinessGrowthViewModel
                        XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Valdarex.Ui.Core.Views.Reports.TabularReportViewModel"));
                        userTypeInfo.StaticInitializer = new StaticInitializer(
                            StaticInitializer_184_BusinessGrowthViewModel);
                        userTypeInfo.SetIsReturnTypeStub();
                        xamlType = userTypeInfo;
                    }
                    break; // Valdarex.WinUI.Views.BusinessGrowthViewModel
                case 185:
                    { // Valdarex.WinUI.Views.CartLineDialogView
                        XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                        userTypeInfo.Activator = new Activator(
                            
                            Activate_185_CartLineDialogView);
                        userTypeInfo.StaticInitializer = new StaticInitializer(
                            StaticInitializer_185_CartLineDialogView);
                        userTypeInfo.SetIsLocalType();
                        xamlType = userTypeInfo;
                    }
                    break; // Valdarex.WinUI.Views.CartLineDialogView
                case 186:
                    { // Valdarex.WinUI.Views.CheckoutDialogView
                        XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                        userTypeInfo.Activator = new Activator(
                            
                            Activate_186_CheckoutDialogView);
                        userTypeInfo.StaticInitializer = new StaticInitializer(
                            StaticInitializer_186_CheckoutDialogView);
                        userTypeInfo.SetIsLocalType();
                        xamlType = userTypeInfo;
                    }
                    break; // Valdarex.WinUI.Views.CheckoutDialogView
                case 187:
                    { // Valdarex.WinUI.Views.ChoiceDialogView
                        XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                        userTypeInfo.Activator = new Activator(
                            
                            Activate_187_ChoiceDialogView);
                        userTypeInfo.StaticInitializer = new StaticInitializer(
                            StaticInitializer_187_ChoiceDialogView);
                        userTypeInfo.SetIsLocalType();
                        xamlType = userTypeInfo;
                    }
                    break; // Valdarex.WinUI.Views.ChoiceDialogView
                case 188:
                    { // Valdarex.WinUI.Views.CloseShiftDialogView
                        XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                        userTypeInfo.Activator = new Activator(
                            
                            Activate_188_CloseShiftDialogView);
                        userTypeInfo.StaticInitializer = new StaticInitializer(
                            StaticInitializer_188_CloseShiftDialogView);
                        userTypeInfo.SetIsLocalType();
                        xamlType = userTypeInfo;
                    }
                    break; // Valdarex.WinUI.Views.CloseShiftDialogView
                case 189:
                    { // Valdarex.WinUI.Views.BoolToFontWeightConverter
                        XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Object"));
                        userTypeInfo.Activator = new Activator(
                            
                            Activate_189_BoolToFontWeightConverter);
                        userTypeInfo.StaticInitializer = new StaticInitializer(
                            StaticInitializer_189_BoolToFontWeightConverter);
                        userTypeInfo.SetIsLocalType();
                        xamlType = userTypeInfo;
                    }
                    break; // Valdarex.WinUI.Views.BoolToFontWeightConverter
                case 190:
                    { // Valdarex.WinUI.Views.RowButton
                        XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Button"));
                        userTypeInfo.Activator = new Activator(
                            
                            Activate_190_RowButton);
                        userTypeInfo.StaticInitializer = new StaticInitializer(
                            StaticInitializer_190_RowButton);
                        userTypeInfo.SetIsLocalType();
                        xamlType = userTypeInfo;
                    }
                    break; // Valdarex.WinUI.Views.RowButton
                case 191:
                    { // Valdarex.WinUI.Views.ReflowPanel
                        XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Panel"));
                        userTypeInfo.Activator = new Activator(
                            
                            Activate_191_ReflowPanel);
                        userTypeInfo.StaticInitializer = new StaticInitializer(
                            StaticInitializer_191_ReflowPanel);
                        userTypeInfo.AddMemberName("ColumnSpacing");
                        userTypeInfo.AddMemberName("RowSpacing");
                        userTypeInfo.AddMemberName("Balanced");
                        userTypeInfo.AddMemberName("Star");
                        userTypeInfo.AddMemberName("MinCardWidth");
                        userTypeInfo.AddMemberName("AloneWhenSplit");
                        userTypeInfo.SetIsLocalType();
                        xamlType = userTypeInfo;
                    }
                    break; // Valdarex.WinUI.Views.ReflowPanel
                case 192:
                    { // Valdarex.WinUI.Views.CostSheetTagPicker
                        XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                        userTypeInfo.Activator = new Activator(
                            
                            Activate_192_CostSheetTagPicker);
                        userTypeInfo.StaticInitializer = new StaticInitializer(
                            StaticInitializer_192_CostSheetTagPicker);
                        userTypeInfo.SetIsLocalType();
                        xamlType = userTypeInfo;
                    }
                    break; // Valdarex.WinUI.Views.CostSheetTagPicker
                case 193:
                    { // Valdarex.WinUI.Views.CostSheetEditorView
                        XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                        userTypeInfo.Activator = new Activator(
                            
                            Activate_193_CostSheetEditorView);
                        userTypeInfo.StaticInitializer = new StaticInitializer(
                            StaticInitializer_193_CostSheetEditorView);
                        userTypeInfo.SetIsLocalType();
                        xamlType = userTypeInfo;
                    }
                    break; // Valdarex.WinUI.Views.CostSheetEditorView
                case 194:
                    { // Valdarex.WinUI.Views.CostSheetLineDialogView
                        XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                        userTypeInfo.Activator = new Activator(
                            
                            Activate_194_CostSheetLineDialogView);
                        userTypeInfo.StaticInitializer = new StaticInitializer(
                            StaticInitializer_194_CostSheetLineDialogView);
                        userTypeInfo.SetIsLocalType();
                        xamlType = userTypeInfo;
                    }
                    break; // Valdarex.WinUI.Views.CostSheetLineDialogView
                case 195:
                    { // Valdarex.WinUI.Views.CostSheetParamDialogView
                        XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                        userTypeInfo.Activator = new Activator(
                            
                            Activate_195_CostSheetParamDialogView);
                        userTypeInfo.StaticInitializer = new StaticInitializer(
                            StaticInitializer_195_CostSheetParamDialogView);
                        userTypeInfo.AddMemberName("FocusedBox");
                        userTypeInfo.SetIsLocalType();
                        xamlType = userTypeInfo;
                    }
                    break; // Valdarex.WinUI.Views.CostSheetParamDialogView
                case 196:
                    { // Valdarex.WinUI.Views.TagColorToBrushConverter
                        XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Object"));
                        userTypeInfo.Activator = new Activator(
                            
                            Activate_196_TagColorToBrushConverter);
                        userTypeInfo.StaticInitializer = new StaticInitializer(
                            StaticInitializer_196_TagColorToBrushConverter);
                        userTypeInfo.SetIsLocalType();
                        xamlType = userTypeInfo;
                    }
                    break; // Valdarex.WinUI.Views.TagColorToBrushConverter
                case 197:
                    { // Valdarex.WinUI.Views.NewCostSheetDialogView
                        XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                        userTypeInfo.Activator = new Activator(
                            
                            Activate_197_NewCostSheetDialogView);
                        userTypeInfo.StaticInitializer = new StaticInitializer(
                            StaticInitializer_197_NewCostSheetDialogView);
                        userTypeInfo.SetIsLocalType();
                        xamlType = userTypeInfo;
                    }
                    break; // Valdarex.WinUI.Views.NewCostSheetDialogView
                case 198:
                    { // Valdarex.WinUI.Views.CostSheetsPage
                        XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Valdarex.WinUI.Views.ViewModelPage"));
                        userTypeInfo.Activator = new Activator(
                            
                            Activate_198_CostSheetsPage);
                        userTypeInfo.StaticInitializer = new StaticInitializer(
                            StaticInitializer_198_CostSheetsPage);
                        userTypeInfo.AddMemberName("ViewModel");
                        userTypeInfo.SetIsLocalType();
                        xamlType = userTypeInfo;
                    }
                    break; // Valdarex.WinUI.Views.CostSheetsPage
                case 199:
                    { // Valdarex.WinUI.Views.CostSheetsViewModel
                        XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Valdarex.Ui.Core.Mvvm.PagedListViewModelBase"));
                        userTypeInfo.StaticInitializer = new StaticInitializer(
                            StaticInitializer_199_CostSheetsViewModel);
                        userTypeInfo.SetIsReturnTypeStub();
                        xamlType = userTypeInfo;
                    }
                    break; // Valdarex.WinUI.Views.CostSheetsViewModel
                case 200:
                    { // Valdarex.WinUI.Views.CostSheetTagsManageDialogView
                        XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                        userTypeInfo.Activator = new Activator(
                            
                            Activate_200_CostSheetTagsManageDialogView);
                        userTypeInfo.StaticInitializer = new StaticInitializer(
                            StaticInitializer_200_CostSheetTagsManageDialogView);
                        userTypeInfo.SetIsLocalType();
                        xamlType = userTypeInfo;
                    }
                    break; // Valdarex.WinUI.Views.CostSheetTagsManageDialogView
                case 201:
                    { // Valdarex.WinUI.Views.CurrencyDialogView
                        XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                        userTypeInfo.Activator = new Activator(
                            
                            Activate_201_CurrencyDialogView);
                        userTypeInfo.StaticInitializer = new StaticInitializer(
                            StaticInitializer_201_CurrencyDialogView);
                        userTypeInfo.SetIsLocalType();
                        xamlType = userTypeInfo;
                    }
                    break; // Valdarex.WinUI.Views.CurrencyDialogView
                case 202:
                    { // Valdarex.WinUI.Views.CustomerDialogView
                        XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                        userTypeInfo.Activator = new Activator(
                            
                            Activate_202_CustomerDialogView);
                        userTypeInfo.StaticInitializer = new StaticInitializer(
                            StaticInitializer_202_CustomerDialogView);
                        userTypeInfo.SetIsLocalType();
                        xamlType = userTypeInfo;
                    }
                    break; // Valdarex.WinUI.Views.CustomerDialogView
                case 203:
                    { // Valdarex.WinUI.Views.SaleHistoryNumberConverter
                        XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Object"));
                        userTypeInfo.Activator = new Activator(
                            
                            Activate_203_SaleHistoryNumberConverter);
                        userTypeInfo.StaticInitializer = new StaticInitializer(
                            StaticInitializer_203_SaleHistoryNumberConverter);
                        userTypeInfo.SetIsLocalType();
                        xamlType = userTypeInfo;
                    }
                    break; // Valdarex.WinUI.Views.SaleHistoryNumberConverter
                case 204:
                    { // Valdarex.WinUI.Views.SaleFulfilmentChipConverter
                        XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Object"));
                        userTypeInfo.Activator = new Activator(
                            
                            Activate_204_SaleFulfilmentChipConverter);
                        userTypeInfo.StaticInitializer = new StaticInitializer(
                            StaticInitializer_204_SaleFulfilmentChipConverter);
                        userTypeInfo.SetIsLocalType();
                        xamlType = userTypeInfo;
                    }
                    break; // Valdarex.WinUI.Views.SaleFulfilmentChipConverter
                case 205:
                    { // Valdarex.WinUI.Views.CustomerHistoryView
                        XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                        userTypeInfo.Activator = new Activator(
                            
                            Activate_205_CustomerHistoryView);
                        userTypeInfo.StaticInitializer = new StaticInitializer(
                            StaticInitializer_205_CustomerHistoryView);
                        userTypeInfo.SetIsLocalType();
                        xamlType = userTypeInfo;
                    }
                    break; // Valdarex.WinUI.Views.CustomerHistoryView
                case 206:
                    { // Valdarex.WinUI.Views.CustomersContent
                        XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                        userTypeInfo.Activator = new Activator(
                            
                            Activate_206_CustomersContent);
                        userTypeInfo.StaticInitializer = new StaticInitializer(
                            StaticInitializer_206_CustomersContent);
                        userTypeInfo.AddMemberName("ViewModel");
                        userTypeInfo.SetIsLocalType();
                        xamlType = userTypeInfo;
                    }
                    break; // Valdarex.WinUI.Views.CustomersContent
                case 207:
                    { // Valdarex.WinUI.Views.CustomersViewModel
                        XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Valdarex.Ui.Core.Mvvm.PagedListViewModelBase"));
                        userTypeInfo.StaticInitializer = new StaticInitializer(
                            StaticInitializer_207_CustomersViewModel);
                        userTypeInfo.SetIsReturnTypeStub();
                        xamlType = userTypeInfo;
                    }
                    break; // Valdarex.WinUI.Views.CustomersViewModel
                case 208:
                    { // Valdarex.WinUI.Views.CustomersPage
                        XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Valdarex.WinUI.Views.ViewModelPage"));
                        userTypeInfo.Activator = new Activator(
                            
                            Activate_208_CustomersPage);
                        userTypeInfo.StaticInitializer = new StaticInitializer(
                            StaticInitializer_208_CustomersPage);
                        userTypeInfo.AddMemberName("ViewModel");
                        userTypeInfo.SetIsLocalType();
                        xamlType = userTypeInfo;
                    }
                    break; // Valdarex.WinUI.Views.CustomersPage
                case 209:
                    { // Valdarex.WinUI.Views.DashboardPage
                        XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Valdarex.WinUI.Views.ViewModelPage"));
                        userTypeInfo.Activator = new Activator(
                            
                            Activate_209_DashboardPage);
                        userTypeInfo.StaticInitializer = new StaticInitializer(
                            StaticInitializer_209_DashboardPage);
                        userTypeInfo.AddMemberName("ViewModel");
                        userTypeInfo.AddMemberName("NavigateToPosCommand");
                        userTypeInfo.AddMemberName("NavigateToStockCommand");
                        userTypeInfo.AddMemberName("NavigateToPurchasesCommand");
                        userTypeInfo.AddMemberName("NavigateToCashRegistersCommand");
                        userTypeInfo.AddMemberName("NavigateToUsersCommand");
                        userTypeInfo.AddMemberName("NavigateToReportsCommand");
                        userTypeInfo.SetIsLocalType();
                        xamlType = userTypeInfo;
                    }
                    break; // Valdarex.WinUI.Views.DashboardPage
                case 210:
                    { // Valdarex.WinUI.Views.DashboardViewModel
                        XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("CommunityToolkit.Mvvm.ComponentModel.ObservableObject"));
                        userTypeInfo.StaticInitializer = new StaticInitializer(
                            StaticInitializer_210_DashboardViewModel);
                        userTypeInfo.SetIsReturnTypeStub();
                        xamlType = userTypeInfo;
                    }
                    break; // Valdarex.WinUI.Views.DashboardViewModel
                case 211:
                    { // CommunityToolkit.Mvvm.Input.IRelayCommand
                        XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, null);
                        userTypeInfo.StaticInitializer = new StaticInitializer(
                            StaticInitializer_211_IRelayCommand);
                        userTypeInfo.SetIsReturnTypeStub();
                        xamlType = userTypeInfo;
                    }
                    break; // CommunityToolkit.Mvvm.Input.IRelayCommand
                case 212:
                    { // Valdarex.WinUI.Views.ExchangeRatesDrawerView
                        XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                        userTypeInfo.Activator = new Activator(
                            
                            Activate_212_ExchangeRatesDrawerView);
                        userTypeInfo.StaticInitializer = new StaticInitializer(
                            StaticInitializer_212_ExchangeRatesDrawerView);
                        userTypeInfo.SetIsLocalType();
                        xamlType = userTypeInfo;
                    }
                    break; // Valdarex.WinUI.Views.ExchangeRatesDrawerView
                case 213:
                    { // Valdarex.WinUI.Views.ExpenseDialogView
                        XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                        userTypeInfo.Activator = new Activator(
                            
                            Activate_213_ExpenseDialogView);
                        userTypeInfo.StaticInitializer = new StaticInitializer(
                            StaticInitializer_213_ExpenseDialogView);
                        userTypeInfo.SetIsLocalType();
                        xamlType = userTypeInfo;
                    }
                    break; // Valdarex.WinUI.Views.ExpenseDialogView
                case 214:
                    { // Valdarex.WinUI.Views.ExpensesPage
                        XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Valdarex.WinUI.Views.ViewModelPage"));
                        userTypeInfo.Activator = new Activator(
                            
                            Activate_214_ExpensesPage);
                        userTypeInfo.StaticInitializer = new StaticInitializer(
                            StaticInitializer_214_ExpensesPage);
                        userTypeInfo.AddMemberName("ViewModel");
                        userTypeInfo.SetIsLocalType();
                        xamlType = userTypeInfo;
                    }
                    break; // Valdarex.WinUI.Views.ExpensesPage
                case 215:
                    { // Valdarex.WinUI.Views.ExpensesViewModel
                        XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("CommunityToolkit.Mvvm.ComponentModel.ObservableObject"));
                        userTypeInfo.StaticInitializer = new StaticInitializer(
                            StaticInitializer_215_ExpensesViewModel);
                        userTypeInfo.SetIsReturnTypeStub();
                        xamlType = userTypeInfo;
                    }
                    break; // Valdarex.WinUI.Views.ExpensesViewModel
                case 216:
                    { // Microsoft.UI.Xaml.Controls.ProgressBar
                        XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Primitives.RangeBase"));
                        userTypeInfo.Activator = new Activator(
                            
                            Activate_216_ProgressBar);
                        userTypeInfo.StaticInitializer = new StaticInitializer(
                            StaticInitializer_216_ProgressBar);
                        userTypeInfo.AddMemberName("IsIndeterminate");
                        userTypeInfo.AddMemberName("ShowError");
                        userTypeInfo.AddMemberName("ShowPaused");
                        userTypeInfo.AddMemberName("TemplateSettings");
                        xamlType = userTypeInfo;
                    }
                    break; // Microsoft.UI.Xaml.Controls.ProgressBar
                case 217:
                    { // Microsoft.UI.Xaml.Controls.Primitives.RangeBase
                        XamlSystemBaseType baseTypeInfo = new XamlSystemBaseType(typeName, userType);
                        xamlType = baseTypeInfo;
                    }
                    break; // Microsoft.UI.Xaml.Controls.Primitives.RangeBase
                case 218:
                    { // Microsoft.UI.Xaml.Controls.ProgressBarTemplateSettings
                        XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.DependencyObject"));
                        userTypeInfo.StaticInitializer = new StaticInitializer(
                            StaticInitializer_218_ProgressBarTemplateSettings);
                        userTypeInfo.SetIsReturnTypeStub();
                        xamlType = userTypeInfo;
                    }
                    break; // Microsoft.UI.Xaml.Controls.ProgressBarTemplateSettings
                case 219:
                    { // Valdarex.WinUI.Views.InventoryValuePage
                        XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Valdarex.WinUI.Views.ViewModelPage"));
                        userTypeInfo.Activator = new Activator(
                            
                            Activate_219_InventoryValuePage);
                        userTypeInfo.StaticInitializer = new StaticInitializer(
                            StaticInitializer_219_InventoryValuePage);
                        userTypeInfo.AddMemberName("ViewModel");
                        userTypeInfo.SetIsLocalType();
                        xamlType = userTypeInfo;
                    }
                    break; // Valdarex.WinUI.Views.InventoryValuePage
                case 220:
                    { // Valdarex.WinUI.Views.InventoryValueViewModel
                        XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Valdarex.Ui.Core.Views.Reports.TabularReportViewModel"));
                        userTypeInfo.StaticInitializer = new StaticInitializer(
                            StaticInitializer_220_InventoryValueViewModel);
                        userTypeInfo.SetIsReturnTypeStub();
                        xamlType = userTypeInfo;
                    }
                    break; // Valdarex.WinUI.Views.InventoryValueViewModel
                case 221:
                    { // Valdarex.WinUI.Views.LocationDialogView
                        XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                        userTypeInfo.Activator = new Activator(
                            
                            Activate_221_LocationDialogView);
                        userTypeInfo.StaticInitializer = new StaticInitializer(
                            StaticInitializer_221_LocationDialogView);
                        userTypeInfo.SetIsLocalType();
                        xamlType = userTypeInfo;
                    }
                    break; // Valdarex.WinUI.Views.LocationDialogView
                case 222:
                    { // Valdarex.WinUI.Views.LoginAvatarBrushConverter
                        XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Object"));
                        userTypeInfo.Activator = new Activator(
                            
                            Activate_222_LoginAvatarBrushConverter);
                        userTypeInfo.StaticInitializer = new StaticInitializer(
                            StaticInitializer_222_LoginAvatarBrushConverter);
                        userTypeInfo.SetIsLocalType();
                        xamlType = userTypeInfo;
                    }
                    break; // Valdarex.WinUI.Views.LoginAvatarBrushConverter
                case 223:
                    { // Valdarex.WinUI.Views.LoginPage
                        XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Valdarex.WinUI.Views.ViewModelPage"));
                        userTypeInfo.Activator = new Activator(
                            
                            Activate_223_LoginPage);
                        userTypeInfo.StaticInitializer = new StaticInitializer(
                            StaticInitializer_223_LoginPage);
                        userTypeInfo.SetIsLocalType();
                        xamlType = userTypeInfo;
                    }
                    break; // Valdarex.WinUI.Views.LoginPage
                case 224:
                    { // Valdarex.WinUI.Views.LotDatesDialogView
                        XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                        userTypeInfo.Activator = new Activator(
                            
                            Activate_224_LotDatesDialogView);
                        userTypeInfo.StaticInitializer = new StaticInitializer(
                            StaticInitializer_224_LotDatesDialogView);
                        userTypeInfo.SetIsLocalType();
                        xamlType = userTypeInfo;
                    }
                    break; // Valdarex.WinUI.Views.LotDatesDialogView
                case 225:
                    { // Valdarex.WinUI.Views.DecimalFormatConverter
                        XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Object"));
                        userTypeInfo.Activator = new Activator(
                            
                            Activate_225_DecimalFormatConverter);
                        userTypeInfo.StaticInitializer = new StaticInitializer(
                            StaticInitializer_225_DecimalFormatConverter);
                        userTypeInfo.SetIsLocalType();
                        xamlType = userTypeInfo;
                    }
                    break; // Valdarex.WinUI.Views.DecimalFormatConverter
                case 226:
                    { // Valdarex.WinUI.Views.LotMovementHistoryDialogView
                        XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                        userTypeInfo.Activator = new Activator(
                            
                            Activate_226_LotMovementHistoryDialogView);
                        userTypeInfo.StaticInitializer = new StaticInitializer(
                            StaticInitializer_226_LotMovementHistoryDialogView);
                        userTypeInfo.SetIsLocalType();
                        xamlType = userTypeInfo;
                    }
                    break; // Valdarex.WinUI.Views.LotMovementHistoryDialogView
                case 227:
                    { // Valdarex.WinUI.Views.NomenclatorListContent
                        XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                        userTypeInfo.Activator = new Activator(
                            
                            Activate_227_NomenclatorListContent);
                        userTypeInfo.StaticInitializer = new StaticInitializer(
                            StaticInitializer_227_NomenclatorListContent);
                        userTypeInfo.AddMemberName("CountSuffix");
                        userTypeInfo.AddMemberName("CountSuffixSingular");
                        userTypeInfo.AddMemberName("AddLabel");
                        userTypeInfo.AddMemberName("EmptyMessage");
                        userTypeInfo.AddMemberName("ItemsSource");
                        userTypeInfo.AddMemberName("SearchText");
                        userTypeInfo.AddMemberName("AddCommand");
                        userTypeInfo.AddMemberName("EditCommand");
                        userTypeInfo.AddMemberName("DeleteCommand");
                        userTypeInfo.AddMemberName("ToggleActiveCommand");
                        userTypeInfo.AddMemberName("SortOptions");
                        userTypeInfo.AddMemberName("SelectedSort");
                        userTypeInfo.AddMemberName("ShowDelete");
                        userTypeInfo.AddMemberName("SubtitleTemplate");
                        userTypeInfo.AddMemberName("ExtraColumnsWidth");
                        userTypeInfo.AddMemberName("ExtraHeaderContent");
                        userTypeInfo.AddMemberName("ExtraCellTemplate");
                        userTypeInfo.AddMemberName("SecondaryLabel");
                        userTypeInfo.AddMemberName("SecondaryCommand");
                        userTypeInfo.AddMemberName("LeadingWidth");
                        userTypeInfo.AddMemberName("LeadingTemplate");
                        userTypeInfo.AddMemberName("ItemCount");
                        userTypeInfo.SetIsLocalType();
                        xamlType = userTypeInfo;
                    }
                    break; // Valdarex.WinUI.Views.NomenclatorListContent
                case 228:
                    { // Valdarex.WinUI.Views.NomencladoresPage
                        XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Valdarex.WinUI.Views.ViewModelPage"));
                        userTypeInfo.Activator = new Activator(
                            
                            Activate_228_NomencladoresPage);
                        userTypeInfo.StaticInitializer = new StaticInitializer(
                            StaticInitializer_228_NomencladoresPage);
                        userTypeInfo.AddMemberName("ViewModel");
                        userTypeInfo.SetIsLocalType();
                        xamlType = userTypeInfo;
                    }
                    break; // Valdarex.WinUI.Views.NomencladoresPage
                case 229:
                    { // Valdarex.WinUI.Views.NomencladoresViewModel
                        XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("CommunityToolkit.Mvvm.ComponentModel.ObservableObject"));
                        userTypeInfo.StaticInitializer = new StaticInitializer(
                            StaticInitializer_229_NomencladoresViewModel);
                        userTypeInfo.SetIsReturnTypeStub();
                        xamlType = userTypeInfo;
                    }
                    break; // Valdarex.WinUI.Views.NomencladoresViewModel
                case 230:
                    { // Valdarex.WinUI.Views.OpenShiftDialogView
                        XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                        userTypeInfo.Activator = new Activator(
                            
                            Activate_230_OpenShiftDialogView);
                        userTypeInfo.StaticInitializer = new StaticInitializer(
                            StaticInitializer_230_OpenShiftDialogView);
                        userTypeInfo.SetIsLocalType();
                        xamlType = userTypeInfo;
                    }
                    break; // Valdarex.WinUI.Views.OpenShiftDialogView
                case 231:
                    { // Valdarex.WinUI.Views.DateTextConverter
                        XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Object"));
                        userTypeInfo.Activator = new Activator(
                            
                            Activate_231_DateTextConverter);
                        userTypeInfo.StaticInitializer = new StaticInitializer(
                            StaticInitializer_231_DateTextConverter);
                        userTypeInfo.SetIsLocalType();
                        xamlType = userTypeInfo;
                    }
                    break; // Valdarex.WinUI.Views.DateTextConverter
                case 232:
                    { // Valdarex.WinUI.Views.OrderDetailView
                        XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                        userTypeInfo.Activator = new Activator(
                            
                            Activate_232_OrderDetailView);
                        userTypeInfo.StaticInitializer = new StaticInitializer(
                            StaticInitializer_232_OrderDetailView);
                        userTypeInfo.SetIsLocalType();
                        xamlType = userTypeInfo;
                    }
                    break; // Valdarex.WinUI.Views.OrderDetailView
                case 233:
                    { // Valdarex.WinUI.Views.OrderPaymentDialogView
                        XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                        userTypeInfo.Activator = new Activator(
                            
                            Activate_233_OrderPaymentDialogView);
                        userTypeInfo.StaticInitializer = new StaticInitializer(
                            StaticInitializer_233_OrderPaymentDialogView);
                        userTypeInfo.SetIsLocalType();
                        xamlType = userTypeInfo;
                    }
                    break; // Valdarex.WinUI.Views.OrderPaymentDialogView
                case 234:
                    { // Valdarex.WinUI.Views.OrdersPage
                        XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Valdarex.WinUI.Views.ViewModelPage"));
                        userTypeInfo.Activator = new Activator(
                            
                            Activate_234_OrdersPage);
                        userTypeInfo.StaticInitializer = new StaticInitializer(
                            StaticInitializer_234_OrdersPage);
                        userTypeInfo.AddMemberName("ViewModel");
                        userTypeInfo.SetIsLocalType();
                        xamlType = userTypeInfo;
                    }
                    break; // Valdarex.WinUI.Views.OrdersPage
                case 235:
                    { // Valdarex.WinUI.Views.OrdersViewModel
                        XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Valdarex.Ui.Core.Mvvm.PagedListViewModelBase"));
                        userTypeInfo.StaticInitializer = new StaticInitializer(
                            StaticInitializer_235_OrdersViewModel);
                        userTypeInfo.SetIsReturnTypeStub();
                        xamlType = userTypeInfo;
                    }
                    break; // Valdarex.WinUI.Views.OrdersViewModel
                case 236:
                    { // Valdarex.WinUI.Views.PackageDialogView
                        XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                        userTypeInfo.Activator = new Activator(
                            
                            Activate_236_PackageDialogView);
                        userTypeInfo.StaticInitializer = new StaticInitializer(
                            StaticInitializer_236_PackageDialogView);
                        userTypeInfo.SetIsLocalType();
                        xamlType = userTypeInfo;
                    }
                    break; // Valdarex.WinUI.Views.PackageDialogView
                case 237:
                    { // Valdarex.WinUI.Views.PackageExpenseDialogView
                        XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                        userTypeInfo.Activator = new Activator(
                            
                            Activate_237_PackageExpenseDialogView);
                        userTypeInfo.StaticInitializer = new StaticInitializer(
                            StaticInitializer_237_PackageExpenseDialogView);
                        userTypeInfo.SetIsLocalType();
                        xamlType = userTypeInfo;
                    }
                    break; // Valdarex.WinUI.Views.PackageExpenseDialogView
                case 238:
                    { // Valdarex.WinUI.Views.PackageItemFormDialogView
                        XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                        userTypeInfo.Activator = new Activator(
                            
                            Activate_238_PackageItemFormDialogView);
                        userTypeInfo.StaticInitializer = new StaticInitializer(
                            StaticInitializer_238_PackageItemFormDialogView);
                        userTypeInfo.SetIsLocalType();
                        xamlType = userTypeInfo;
                    }
                    break; // Valdarex.WinUI.Views.PackageItemFormDialogView
                case 239:
                    { // Valdarex.WinUI.Views.CountToVisibilityConverter
                        XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Object"));
                        userTypeInfo.Activator = new Activator(
                            
                            Activate_239_CountToVisibilityConverter);
                        userTypeInfo.StaticInitializer = new StaticInitializer(
                            StaticInitializer_239_CountToVisibilityConverter);
                        userTypeInfo.SetIsLocalType();
                        xamlType = userTypeInfo;
                    }
                    break; // Valdarex.WinUI.Views.CountToVisibilityConverter
                case 240:
                    { // Valdarex.WinUI.Views.PurchaseActionBar
                        XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                        userTypeInfo.Activator = new Activator(
                            
                            Activate_240_PurchaseActionBar);
                        userTypeInfo.StaticInitializer = new StaticInitializer(
                            StaticInitializer_240_PurchaseActionBar);
                        userTypeInfo.SetIsLocalType();
                        xamlType = userTypeInfo;
                    }
                    break; // Valdarex.WinUI.Views.PurchaseActionBar
                case 241:
                    { // Valdarex.WinUI.Views.PackageItemsEditorView
                        XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                        userTypeInfo.Activator = new Activator(
                            
                            Activate_241_PackageItemsEditorView);
                        userTypeInfo.StaticInitializer = new StaticInitializer(
                            StaticInitializer_241_PackageItemsEditorView);
                        userTypeInfo.SetIsLocalType();
                        xamlType = userTypeInfo;
                    }
                    break; // Valdarex.WinUI.Views.PackageItemsEditorView
                case 242:
                    { // Valdarex.WinUI.Views.PaymentAccountDialogView
                        XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                        userTypeInfo.Activator = new Activator(
                            
                            Activate_242_PaymentAccountDialogView);
                        userTypeInfo.StaticInitializer = new StaticInitializer(
                            StaticInitializer_242_PaymentAccountDialogView);
                        userTypeInfo.SetIsLocalType();
                        xamlType = userTypeInfo;
                    }
                    break; // Valdarex.WinUI.Views.PaymentAccountDialogView
                case 243:
                    { // Valdarex.WinUI.Views.PeriodResultPage
                        XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Valdarex.WinUI.Views.ViewModelPage"));
                        userTypeInfo.Activator = new Activator(
                            
                            Activate_243_PeriodResultPage);
                        userTypeInfo.StaticInitializer = new StaticInitializer(
                            StaticInitializer_243_PeriodResultPage);
                        userTypeInfo.AddMemberName("ViewModel");
                        userTypeInfo.SetIsLocalType();
                        xamlType = userTypeInfo;
                    }
                    break; // Valdarex.WinUI.Views.PeriodResultPage
                case 244:
                    { // Valdarex.WinUI.Views.PeriodResultViewModel
                        XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Valdarex.Ui.Core.Views.Reports.TabularReportViewModel"));
                        userTypeInfo.StaticInitializer = new StaticInitializer(
                            StaticInitializer_244_PeriodResultViewModel);
                        userTypeInfo.SetIsReturnTypeStub();
                        xamlType = userTypeInfo;
                    }
                    break; // Valdarex.WinUI.Views.PeriodResultViewModel
                case 245:
                    { // Valdarex.WinUI.Views.PhotoCaptureDialogView
                        XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                        userTypeInfo.Activator = new Activator(
                            
                            Activate_245_PhotoCaptureDialogView);
                        userTypeInfo.StaticInitializer = new StaticInitializer(
                            StaticInitializer_245_PhotoCaptureDialogView);
                        userTypeInfo.SetIsLocalType();
                        xamlType = userTypeInfo;
                    }
                    break; // Valdarex.WinUI.Views.PhotoCaptureDialogView
                case 246:
                    { // Valdarex.WinUI.Views.PosOrdersDrawerView
                        XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                        userTypeInfo.Activator = new Activator(
                            
                            Activate_246_PosOrdersDrawerView);
                        userTypeInfo.StaticInitializer = new StaticInitializer(
                            StaticInitializer_246_PosOrdersDrawerView);
                        userTypeInfo.SetIsLocalType();
                        xamlType = userTypeInfo;
                    }
                    break; // Valdarex.WinUI.Views.PosOrdersDrawerView
                case 247:
                    { // Valdarex.WinUI.Views.DropDownButton
                        XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Button"));
                        userTypeInfo.Activator = new Activator(
                            
                            Activate_247_DropDownButton);
                        userTypeInfo.StaticInitializer = new StaticInitializer(
                            StaticInitializer_247_DropDownButton);
                        xamlType = userTypeInfo;
                    }
                    break; // Valdarex.WinUI.Views.DropDownButton
                case 248:
                    { // Valdarex.WinUI.Views.PosPage
                        XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Valdarex.WinUI.Views.ViewModelPage"));
                        userTypeInfo.Activator = new Activator(
                            
                            Activate_248_PosPage);
                        userTypeInfo.StaticInitializer = new StaticInitializer(
                            StaticInitializer_248_PosPage);
                        userTypeInfo.AddMemberName("ViewModel");
                        userTypeInfo.SetIsLocalType();
                        xamlType = userTypeInfo;
                    }
                    break; // Valdarex.WinUI.Views.PosPage
                case 249:
                    { // Valdarex.WinUI.Views.PosViewModel
                        XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("CommunityToolkit.Mvvm.ComponentModel.ObservableObject"));
                        userTypeInfo.StaticInitializer = new StaticInitializer(
                            StaticInitializer_249_PosViewModel);
                        userTypeInfo.SetIsReturnTypeStub();
                        xamlType = userTypeInfo;
                    }
                    break; // Valdarex.WinUI.Views.PosViewModel
                case 250:
                    { // Valdarex.WinUI.Views.PrintCostSheetsDialogView
                        XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                        userTypeInfo.Activator = new Activator(
                            
                            Activate_250_PrintCostSheetsDialogView);
                        userTypeInfo.StaticInitializer = new StaticInitializer(
                            StaticInitializer_250_PrintCostSheetsDialogView);
                        userTypeInfo.SetIsLocalType();
                        xamlType = userTypeInfo;
                    }
                    break; // Valdarex.WinUI.Views.PrintCostSheetsDialogView
                case 251:
                    { // Valdarex.WinUI.Views.ProductControlPage
                        XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Valdarex.WinUI.Views.ViewModelPage"));
                        userTypeInfo.Activator = new Activator(
                            
                            Activate_251_ProductControlPage);
                        userTypeInfo.StaticInitializer = new StaticInitializer(
                            StaticInitializer_251_ProductControlPage);
                        userTypeInfo.AddMemberName("ViewModel");
                        userTypeInfo.SetIsLocalType();
                        xamlType = userTypeInfo;
                    }
                    break; // Valdarex.WinUI.Views.ProductControlPage
                case 252:
                    { // Valdarex.WinUI.Views.ProductControlViewModel
                        XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("CommunityToolkit.Mvvm.ComponentModel.ObservableObject"));
                        userTypeInfo.StaticInitializer = new StaticInitializer(
                            StaticInitializer_252_ProductControlViewModel);
                        userTypeInfo.SetIsReturnTypeStub();
                        xamlType = userTypeInfo;
                    }
                    break; // Valdarex.WinUI.Views.ProductControlViewModel
                case 253:
                    { // Valdarex.WinUI.Views.ProductPacksSectionView
                        XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                        userTypeInfo.Activator = new Activator(
                            
                            Activate_253_ProductPacksSectionView);
                        userTypeInfo.StaticInitializer = new StaticInitializer(
                            StaticInitializer_253_ProductPacksSectionView);
                        userTypeInfo.SetIsLocalType();
                        xamlType = userTypeInfo;
                    }
                    break; // Valdarex.WinUI.Views.ProductPacksSectionView
                case 254:
                    { // Valdarex.WinUI.Views.ProductDialogView
                        XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                        userTypeInfo.Activator = new Activator(
                            
                            Activate_254_ProductDialogView);
                        userTypeInfo.StaticInitializer = new StaticInitializer(
                            StaticInitializer_254_ProductDialogView);
                        userTypeInfo.SetIsLocalType();
                        xamlType = userTypeInfo;
                    }
                    break; // Valdarex.WinUI.Views.ProductDialogView
                case 255:
                    { // Valdarex.WinUI.Views.ProductsPage
                        XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Valdarex.WinUI.Views.ViewModelPage"));
                        userTypeInfo.Activator = new Activator(
                            
                            Activate_255_ProductsPage);
                        userTypeInfo.StaticInitializer = new StaticInitializer(
                            StaticInitializer_255_ProductsPage);
                        userTypeInfo.AddMemberName("CatalogViewModel");
                        userTypeInfo.AddMemberName("ViewModel");
                        userTypeInfo.AddMemberName("MovementsViewModel");
                        userTypeInfo.AddMemberName("CategoryColumnWidth");
                        userTypeInfo.AddMemberName("BrandColumnWidth");
                        userTypeInfo.AddMemberName("PresentationColumnWidth");
                        userTypeInfo.AddMemberName("CostColumnWidth");
                        userTypeInfo.AddMemberName("ActiveColumnWidth");
                        userTypeInfo.SetIsLocalType();
                        xamlType = userTypeInfo;
                    }
                    break; // Valdarex.WinUI.Views.ProductsPage
                case 256:
                    { // Valdarex.WinUI.Views.ProductCatalogViewModel
                        XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("CommunityToolkit.Mvvm.ComponentModel.ObservableObject"));
                        userTypeInfo.StaticInitializer = new StaticInitializer(
                            StaticInitializer_256_ProductCatalogViewModel);
                        userTypeInfo.SetIsReturnTypeStub();
                        xamlType = userTypeInfo;
                    }
                    break; // Valdarex.WinUI.Views.ProductCatalogViewModel
                case 257:
                    { // Valdarex.WinUI.Views.ProductsViewModel
                        XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Valdarex.Ui.Core.Mvvm.PagedListViewModelBase"));
                        userTypeInfo.StaticInitializer = new StaticInitializer(
                            StaticInitializer_257_ProductsViewModel);
                        userTypeInfo.SetIsReturnTypeStub();
                        xamlType = userTypeInfo;
                    }
                    break; // Valdarex.WinUI.Views.ProductsViewModel
                case 258:
                    { // Valdarex.WinUI.Views.MovementsViewModel
                        XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Valdarex.Ui.Core.Mvvm.PagedListViewModelBase"));
                        userTypeInfo.StaticInitializer = new StaticInitializer(
                            StaticInitializer_258_MovementsViewModel);
                        userTypeInfo.SetIsReturnTypeStub();
                        xamlType = userTypeInfo;
                    }
                    break; // Valdarex.WinUI.Views.MovementsViewModel
                case 259:
                    { // Microsoft.UI.Xaml.GridLength
                        XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("System.ValueType"));
                        userTypeInfo.StaticInitializer = new StaticInitializer(
                            StaticInitializer_259_GridLength);
                        userTypeInfo.SetIsReturnTypeStub();
                        xamlType = userTypeInfo;
                    }
                    break; // Microsoft.UI.Xaml.GridLength
                case 260:
                    { // Valdarex.WinUI.Views.PurchasesPage
                        XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Valdarex.WinUI.Views.ViewModelPage"));
                        userTypeInfo.Activator = new Activator(
                            
                            Activate_260_PurchasesPage);
                        userTypeInfo.StaticInitializer = new StaticInitializer(
                            StaticInitializer_260_PurchasesPage);
                        userTypeInfo.AddMemberName("ViewModel");
                        userTypeInfo.SetIsLocalType();
                        xamlType = userTypeInfo;
                    }
                    break; // Valdarex.WinUI.Views.PurchasesPage
                case 261:
                    { // Valdarex.WinUI.Views.PurchasesViewModel
                        XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Valdarex.Ui.Core.Mvvm.PagedListViewModelBase"));
                        userTypeInfo.StaticInitializer = new StaticInitializer(
                            StaticInitializer_261_PurchasesViewModel);
                        userTypeInfo.SetIsReturnTypeStub();
                        xamlType = userTypeInfo;
                    }
                    break; // Valdarex.WinUI.Views.PurchasesViewModel
                case 262:
                    { // Valdarex.WinUI.Views.ReceiptDialogView
                        XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                        userTypeInfo.Activator = new Activator(
                            
                            Activate_262_ReceiptDialogView);
                        userTypeInfo.StaticInitializer = new StaticInitializer(
                            StaticInitializer_262_ReceiptDialogView);
                        userTypeInfo.SetIsLocalType();
                        xamlType = userTypeInfo;
                    }
                    break; // Valdarex.WinUI.Views.ReceiptDialogView
                case 263:
                    { // Valdarex.WinUI.Views.RecoveryCodeDialogView
                        XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                        userTypeInfo.Activator = new Activator(
                            
                            Activate_263_RecoveryCodeDialogView);
                        userTypeInfo.StaticInitializer = new StaticInitializer(
                            StaticInitializer_263_RecoveryCodeDialogView);
                        userTypeInfo.SetIsLocalType();
                        xamlType = userTypeInfo;
                    }
                    break; // Valdarex.WinUI.Views.RecoveryCodeDialogView
                case 264:
                    { // Valdarex.WinUI.Views.RegisterFixedExpensesDialogView
                        XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                        userTypeInfo.Activator = new Activator(
                            
                            Activate_264_RegisterFixedExpensesDialogView);
                        userTypeInfo.StaticInitializer = new StaticInitializer(
                            StaticInitializer_264_RegisterFixedExpensesDialogView);
                        userTypeInfo.SetIsLocalType();
                        xamlType = userTypeInfo;
                    }
                    break; // Valdarex.WinUI.Views.RegisterFixedExpensesDialogView
                case 265:
                    { // Valdarex.WinUI.Views.ReportsHubPage
                        XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Valdarex.WinUI.Views.ViewModelPage"));
                        userTypeInfo.Activator = new Activator(
                            
                            Activate_265_ReportsHubPage);
                        userTypeInfo.StaticInitializer = new StaticInitializer(
                            StaticInitializer_265_ReportsHubPage);
                        userTypeInfo.AddMemberName("ViewModel");
                        userTypeInfo.SetIsLocalType();
                        xamlType = userTypeInfo;
                    }
                    break; // Valdarex.WinUI.Views.ReportsHubPage
                case 266:
                    { // Valdarex.WinUI.Views.ReportsHubViewModel
                        XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Object"));
                        userTypeInfo.StaticInitializer = new StaticInitializer(
                            StaticInitializer_266_ReportsHubViewModel);
                        userTypeInfo.SetIsReturnTypeStub();
                        xamlType = userTypeInfo;
                    }
                    break; // Valdarex.WinUI.Views.ReportsHubViewModel
                case 267:
                    { // Valdarex.WinUI.Views.ViewportFill
                        XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Object"));
                        userTypeInfo.StaticInitializer = new StaticInitializer(
                            StaticInitializer_267_ViewportFill);
                        userTypeInfo.AddMemberName("MinContentHeight");
                        userTypeInfo.SetIsLocalType();
                        xamlType = userTypeInfo;
                    }
                    break; // Valdarex.WinUI.Views.ViewportFill
                case 268:
                    { // Valdarex.WinUI.Views.ReportsPage
                        XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Valdarex.WinUI.Views.ViewModelPage"));
                        userTypeInfo.Activator = new Activator(
                            
                            Activate_268_ReportsPage);
                        userTypeInfo.StaticInitializer = new StaticInitializer(
                            StaticInitializer_268_ReportsPage);
                        userTypeInfo.AddMemberName("ViewModel");
                        userTypeInfo.SetIsLocalType();
                        xamlType = userTypeInfo;
                    }
                    break; // Valdarex.WinUI.Views.ReportsPage
                case 269:
                    { // Valdarex.WinUI.Views.ReportsViewModel
                        XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("CommunityToolkit.Mvvm.ComponentModel.ObservableObject"));
                        userTypeInfo.StaticInitializer = new StaticInitializer(
                            StaticInitializer_269_ReportsViewModel);
                        userTypeInfo.SetIsReturnTypeStub();
                        xamlType = userTypeInfo;
                    }
                    break; // Valdarex.WinUI.Views.ReportsViewModel
                case 270:
                    { // Valdarex.WinUI.Views.RolesDialogView
                        XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                        userTypeInfo.Activator = new Activator(
                            
                            Activate_270_RolesDialogView);
                        userTypeInfo.StaticInitializer = new StaticInitializer(
                            StaticInitializer_270_RolesDialogView);
                        userTypeInfo.SetIsLocalType();
                        xamlType = userTypeInfo;
                    }
                    break; // Valdarex.WinUI.Views.RolesDialogView
                case 271:
                    { // Valdarex.WinUI.Views.SalesByDayPage
                        XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Valdarex.WinUI.Views.ViewModelPage"));
                        userTypeInfo.Activator = new Activator(
                            
                            Activate_271_SalesByDayPage);
                        userTypeInfo.StaticInitializer = new StaticInitializer(
                            StaticInitializer_271_SalesByDayPage);
                        userTypeInfo.AddMemberName("ViewModel");
                        userTypeInfo.SetIsLocalType();
                        xamlType = userTypeInfo;
                    }
                    break; // Valdarex.WinUI.Views.SalesByDayPage
                case 272:
                    { // Valdarex.WinUI.Views.SalesByDayViewModel
                        XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("CommunityToolkit.Mvvm.ComponentModel.ObservableObject"));
                        userTypeInfo.StaticInitializer = new StaticInitializer(
                            StaticInitializer_272_SalesByDayViewModel);
                        userTypeInfo.SetIsReturnTypeStub();
                        xamlType = userTypeInfo;
                    }
                    break; // Valdarex.WinUI.Views.SalesByDayViewModel
                case 273:
                    { // Valdarex.WinUI.Views.SalesByHourPage
                        XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Valdarex.WinUI.Views.ViewModelPage"));
                        userTypeInfo.Activator = new Activator(
                            
                            Activate_273_SalesByHourPage);
                        userTypeInfo.StaticInitializer = new StaticInitializer(
                            StaticInitializer_273_SalesByHourPage);
                        userTypeInfo.AddMemberName("ViewModel");
                        userTypeInfo.SetIsLocalType();
                        xamlType = userTypeInfo;
                    }
                    break; // Valdarex.WinUI.Views.SalesByHourPage
                case 274:
                    { // Valdarex.WinUI.Views.SalesByHourViewModel
                        XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Valdarex.Ui.Core.Views.Reports.TabularReportViewModel"));
                        userTypeInfo.StaticInitializer = new StaticInitializer(
                            StaticInitializer_274_SalesByHourViewModel);
                        userTypeInfo.SetIsReturnTypeStub();
                        xamlType = userTypeInfo;
                    }
                    break; // Valdarex.WinUI.Views.SalesByHourViewModel
                case 275:
                    { // Valdarex.WinUI.Views.SalesByProductPage
                        XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Valdarex.WinUI.Views.ViewModelPage"));
                        userTypeInfo.Activator = new Activator(
                            
                            Activate_275_SalesByProductPage);
                        userTypeInfo.StaticInitializer = new StaticInitializer(
                            StaticInitializer_275_SalesByProductPage);
                        userTypeInfo.AddMemberName("ViewModel");
                        userTypeInfo.SetIsLocalType();
                        xamlType = userTypeInfo;
                    }
                    break; // Valdarex.WinUI.Views.SalesByProductPage
                case 276:
                    { // Valdarex.WinUI.Views.SalesByProductViewModel
                        XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("CommunityToolkit.Mvvm.ComponentModel.ObservableObject"));
                        userTypeInfo.StaticInitializer = new StaticInitializer(
                            StaticInitializer_276_SalesByProductViewModel);
                        userTypeInfo.SetIsReturnTypeStub();
                        xamlType = userTypeInfo;
                    }
                    break; // Valdarex.WinUI.Views.SalesByProductViewModel
                case 277:
                    { // Valdarex.WinUI.Views.SalesTallySheetPage
                        XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Valdarex.WinUI.Views.ViewModelPage"));
                        userTypeInfo.Activator = new Activator(
                            
                            Activate_277_SalesTallySheetPage);
                        userTypeInfo.StaticInitializer = new StaticInitializer(
                            StaticInitializer_277_SalesTallySheetPage);
                        userTypeInfo.AddMemberName("ViewModel");
                        userTypeInfo.SetIsLocalType();
                        xamlType = userTypeInfo;
                    }
                    break; // Valdarex.WinUI.Views.SalesTallySheetPage
                case 278:
                    { // Valdarex.WinUI.Views.SalesTallySheetViewModel
                        XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("CommunityToolkit.Mvvm.ComponentModel.ObservableObject"));
                        userTypeInfo.StaticInitializer = new StaticInitializer(
                            StaticInitializer_278_SalesTallySheetViewModel);
                        userTypeInfo.SetIsReturnTypeStub();
                        xamlType = userTypeInfo;
                    }
                    break; // Valdarex.WinUI.Views.SalesTallySheetViewModel
                case 279:
                    { // Valdarex.WinUI.Views.SaveAsOrderDialogView
                        XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                        userTypeInfo.Activator = new Activator(
                            
                            Activate_279_SaveAsOrderDialogView);
                        userTypeInfo.StaticInitializer = new StaticInitializer(
                            StaticInitializer_279_SaveAsOrderDialogView);
                        userTypeInfo.SetIsLocalType();
                        xamlType = userTypeInfo;
                    }
                    break; // Valdarex.WinUI.Views.SaveAsOrderDialogView
                case 280:
                    { // Valdarex.WinUI.Views.UsersContent
                        XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                        userTypeInfo.Activator = new Activator(
                            
                            Activate_280_UsersContent);
                        userTypeInfo.StaticInitializer = new StaticInitializer(
                            StaticInitializer_280_UsersContent);
                        userTypeInfo.AddMemberName("ViewModel");
                        userTypeInfo.SetIsLocalType();
                        xamlType = userTypeInfo;
                    }
                    break; // Valdarex.WinUI.Views.UsersContent
                case 281:
                    { // Valdarex.WinUI.Views.UsersViewModel
                        XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("CommunityToolkit.Mvvm.ComponentModel.ObservableObject"));
                        userTypeInfo.StaticInitializer = new StaticInitializer(
                            StaticInitializer_281_UsersViewModel);
                        userTypeInfo.SetIsReturnTypeStub();
                        xamlType = userTypeInfo;
                    }
                    break; // Valdarex.WinUI.Views.UsersViewModel
                case 282:
                    { // Microsoft.UI.Xaml.Controls.ProgressRing
                        XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Control"));
                        userTypeInfo.Activator = new Activator(
                            
                            Activate_282_ProgressRing);
                        userTypeInfo.StaticInitializer = new StaticInitializer(
                            StaticInitializer_282_ProgressRing);
                        userTypeInfo.AddMemberName("IsActive");
                        userTypeInfo.AddMemberName("IsIndeterminate");
                        userTypeInfo.AddMemberName("Maximum");
                        userTypeInfo.AddMemberName("Minimum");
                        userTypeInfo.AddMemberName("TemplateSettings");
                        userTypeInfo.AddMemberName("Value");
                        xamlType = userTypeInfo;
                    }
                    break; // Microsoft.UI.Xaml.Controls.ProgressRing
                case 283:
                    { // Microsoft.UI.Xaml.Controls.ProgressRingTemplateSettings
                        XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.DependencyObject"));
                        userTypeInfo.StaticInitializer = new StaticInitializer(
                            StaticInitializer_283_ProgressRingTemplateSettings);
                        userTypeInfo.SetIsReturnTypeStub();
                        xamlType = userTypeInfo;
                    }
                    break; // Microsoft.UI.Xaml.Controls.ProgressRingTemplateSettings
                case 284:
                    { // Valdarex.WinUI.Views.SettingsPage
                        XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Valdarex.WinUI.Views.ViewModelPage"));
                        userTypeInfo.Activator = new Activator(
                            
                            Activate_284_SettingsPage);
                        userTypeInfo.StaticInitializer = new StaticInitializer(
                            StaticInitializer_284_SettingsPage);
                        userTypeInfo.AddMemberName("ViewModel");
                        userTypeInfo.SetIsLocalType();
                        xamlType = userTypeInfo;
                    }
                    break; // Valdarex.WinUI.Views.SettingsPage
                case 285:
                    { // Valdarex.WinUI.Views.SettingsViewModel
                        XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("CommunityToolkit.Mvvm.ComponentModel.ObservableObject"));
                        userTypeInfo.StaticInitializer = new StaticInitializer(
                            StaticInitializer_285_SettingsViewModel);
                        userTypeInfo.SetIsReturnTypeStub();
                        xamlType = userTypeInfo;
                    }
                    break; // Valdarex.WinUI.Views.SettingsViewModel
                case 286:
                    { // Valdarex.WinUI.Views.ShiftDetailsDialogView
                        XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                        userTypeInfo.Activator = new Activator(
                            
                            Activate_286_ShiftDetailsDialogView);
                        userTypeInfo.StaticInitializer = new StaticInitializer(
                            StaticInitializer_286_ShiftDetailsDialogView);
                        userTypeInfo.SetIsLocalType();
                        xamlType = userTypeInfo;
                    }
                    break; // Valdarex.WinUI.Views.ShiftDetailsDialogView
                case 287:
                    { // Valdarex.WinUI.Views.SimpleNameDialogView
                        XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                        userTypeInfo.Activator = new Activator(
                            
                            Activate_287_SimpleNameDialogView);
                        userTypeInfo.StaticInitializer = new StaticInitializer(
                            StaticInitializer_287_SimpleNameDialogView);
                        userTypeInfo.SetIsLocalType();
                        xamlType = userTypeInfo;
                    }
                    break; // Valdarex.WinUI.Views.SimpleNameDialogView
                case 288:
                    { // Microsoft.UI.Xaml.Controls.NumberBox
                        XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Control"));
                        userTypeInfo.Activator = new Activator(
                            
                            Activate_288_NumberBox);
                        userTypeInfo.StaticInitializer = new StaticInitializer(
                            StaticInitializer_288_NumberBox);
                        userTypeInfo.AddMemberName("Header");
                        userTypeInfo.AddMemberName("Minimum");
                        userTypeInfo.AddMemberName("Maximum");
                        userTypeInfo.AddMemberName("SpinButtonPlacementMode");
                        userTypeInfo.AddMemberName("Value");
                        userTypeInfo.AddMemberName("AcceptsExpression");
                        userTypeInfo.AddMemberName("Description");
                        userTypeInfo.AddMemberName("HeaderTemplate");
                        userTypeInfo.AddMemberName("IsWrapEnabled");
                        userTypeInfo.AddMemberName("LargeChange");
                        userTypeInfo.AddMemberName("NumberFormatter");
                        userTypeInfo.AddMemberName("PlaceholderText");
                        userTypeInfo.AddMemberName("PreventKeyboardDisplayOnProgrammaticFocus");
                        userTypeInfo.AddMemberName("SelectionFlyout");
                        userTypeInfo.AddMemberName("SelectionHighlightColor");
                        userTypeInfo.AddMemberName("SmallChange");
                        userTypeInfo.AddMemberName("Text");
                        userTypeInfo.AddMemberName("TextReadingOrder");
                        userTypeInfo.AddMemberName("ValidationMode");
                        xamlType = userTypeInfo;
                    }
                    break; // Microsoft.UI.Xaml.Controls.NumberBox
                case 289:
                    { // Microsoft.UI.Xaml.Controls.NumberBoxSpinButtonPlacementMode
                        XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("System.Enum"));
                        userTypeInfo.StaticInitializer = new StaticInitializer(
                            StaticInitializer_289_NumberBoxSpinButtonPlacementMode);
                        userTypeInfo.AddEnumValue("Hidden", global::Microsoft.UI.Xaml.Controls.NumberBoxSpinButtonPlacementMode.Hidden);
                        userTypeInfo.AddEnumValue("Compact", global::Microsoft.UI.Xaml.Controls.NumberBoxSpinButtonPlacementMode.Compact);
                        userTypeInfo.AddEnumValue("Inline", global::Microsoft.UI.Xaml.Controls.NumberBoxSpinButtonPlacementMode.Inline);;
                        xamlType = userTypeInfo;
                    }
                    break; // Microsoft.UI.Xaml.Controls.NumberBoxSpinButtonPlacementMode
                case 290:
                    { // Windows.Globalization.NumberFormatting.INumberFormatter2
                        XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, null);
                        userTypeInfo.StaticInitializer = new StaticInitializer(
                            StaticInitializer_290_INumberFormatter2);
                        userTypeInfo.SetIsReturnTypeStub();
                        xamlType = userTypeInfo;
                    }
                    break; // Windows.Globalization.NumberFormatting.INumberFormatter2
                case 291:
                    { // Windows.Globalization.NumberFormatting.INumberFormatter
                        XamlSystemBaseType baseTypeInfo = new XamlSystemBaseType(typeName, userType);
                        xamlType = baseTypeInfo;
                    }
                    break; // Windows.Globalization.NumberFormatting.INumberFormatter
                case 292:
                    { // Microsoft.UI.Xaml.Markup.IXamlBindScopeDiagnostics
                        XamlSystemBaseType baseTypeInfo = new XamlSystemBaseType(typeName, userType);
                        xamlType = baseTypeInfo;
                    }
                    break; // Microsoft.UI.Xaml.Markup.IXamlBindScopeDiagnostics
                case 293:
                    { // System.IFormatProvider
                        XamlSystemBaseType baseTypeInfo = new XamlSystemBaseType(typeName, userType);
                        xamlType = baseTypeInfo;
                    }
                    break; // System.IFormatProvider
                case 294:
                    { // Microsoft.UI.Xaml.Controls.NumberBoxValidationMode
                        XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("System.Enum"));
                        userTypeInfo.StaticInitializer = new StaticInitializer(
                            StaticInitializer_294_NumberBoxValidationMode);
                        userTypeInfo.AddEnumValue("InvalidInputOverwritten", global::Microsoft.UI.Xaml.Controls.NumberBoxValidationMode.InvalidInputOverwritten);
                        userTypeInfo.AddEnumValue("Disabled", global::Microsoft.UI.Xaml.Controls.NumberBoxValidationMode.Disabled);;
                        xamlType = userTypeInfo;
                    }
                    break; // Microsoft.UI.Xaml.Controls.NumberBoxValidationMode
                case 295:
                    { // Valdarex.WinUI.Views.SlowMovingPage
                        XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Valdarex.WinUI.Views.ViewModelPage"));
                        userTypeInfo.Activator = new Activator(
                            
                            Activate_295_SlowMovingPage);
                        userTypeInfo.StaticInitializer = new StaticInitializer(
                            StaticInitializer_295_SlowMovingPage);
                        userTypeInfo.AddMemberName("ViewModel");
                        userTypeInfo.SetIsLocalType();
                        xamlType = userTypeInfo;
                    }
                    break; // Valdarex.WinUI.Views.SlowMovingPage
                case 296:
                    { // Valdarex.WinUI.Views.SlowMovingViewModel
                        XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Valdarex.Ui.Core.Views.Reports.TabularReportViewModel"));
                        userTypeInfo.StaticInitializer = new StaticInitializer(
                            StaticInitializer_296_SlowMovingViewModel);
                        userTypeInfo.SetIsReturnTypeStub();
                        xamlType = userTypeInfo;
                    }
                    break; // Valdarex.WinUI.Views.SlowMovingViewModel
                case 297:
                    { // Valdarex.WinUI.Views.StockAdjustDialogView
                        XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                        userTypeInfo.Activator = new Activator(
                            
                            Activate_297_StockAdjustDialogView);
                        userTypeInfo.StaticInitializer = new StaticInitializer(
                            StaticInitializer_297_StockAdjustDialogView);
                        userTypeInfo.SetIsLocalType();
                        xamlType = userTypeInfo;
                    }
                    break; // Valdarex.WinUI.Views.StockAdjustDialogView
                case 298:
                    { // Valdarex.WinUI.Views.StockCountPage
                        XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Valdarex.WinUI.Views.ViewModelPage"));
                        userTypeInfo.Activator = new Activator(
                            
                            Activate_298_StockCountPage);
                        userTypeInfo.StaticInitializer = new StaticInitializer(
                            StaticInitializer_298_StockCountPage);
                        userTypeInfo.AddMemberName("ViewModel");
                        userTypeInfo.SetIsLocalType();
                        xamlType = userTypeInfo;
                    }
                    break; // Valdarex.WinUI.Views.StockCountPage
                case 299:
                    { // Valdarex.WinUI.Views.StockCountViewModel
                        XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("CommunityToolkit.Mvvm.ComponentModel.ObservableObject"));
                        userTypeInfo.StaticInitializer = new StaticInitializer(
                            StaticInitializer_299_StockCountViewModel);
                        userTypeInfo.SetIsReturnTypeStub();
                        xamlType = userTypeInfo;
                    }
                    break; // Valdarex.WinUI.Views.StockCountViewModel
                case 300:
                    { // Valdarex.WinUI.Views.StockLookupPage
                        XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Valdarex.WinUI.Views.ViewModelPage"));
                        userTypeInfo.Activator = new Activator(
                            
                            Activate_300_StockLookupPage);
                        userTypeInfo.StaticInitializer = new StaticInitializer(
                            StaticInitializer_300_StockLookupPage);
                        userTypeInfo.AddMemberName("ViewModel");
                        userTypeInfo.SetIsLocalType();
                        xamlType = userTypeInfo;
                    }
                    break; // Valdarex.WinUI.Views.StockLookupPage
                case 301:
                    { // Valdarex.WinUI.Views.StockLookupViewModel
                        XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("CommunityToolkit.Mvvm.ComponentModel.ObservableObject"));
                        userTypeInfo.StaticInitializer = new StaticInitializer(
                            StaticInitializer_301_StockLookupViewModel);
                        userTypeInfo.SetIsReturnTypeStub();
                        xamlType = userTypeInfo;
                    }
                    break; // Valdarex.WinUI.Views.StockLookupViewModel
                case 302:
                    { // Valdarex.WinUI.Views.StockWriteOffPage
                        XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Valdarex.WinUI.Views.ViewModelPage"));
                        userTypeInfo.Activator = new Activator(
                            
                            Activate_302_StockWriteOffPage);
                        userTypeInfo.StaticInitializer = new StaticInitializer(
                            StaticInitializer_302_StockWriteOffPage);
                        userTypeInfo.AddMemberName("ViewModel");
                        userTypeInfo.AddMemberName("WriteOff");
                        userTypeInfo.AddMemberName("Production");
                        userTypeInfo.SetIsLocalType();
                        xamlType = userTypeInfo;
                    }
                    break; // Valdarex.WinUI.Views.StockWriteOffPage
                case 303:
                    { // Valdarex.Ui.Core.Views.WriteOffs.StockVoucherViewModel
                        XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("CommunityToolkit.Mvvm.ComponentModel.ObservableObject"));
                        userTypeInfo.StaticInitializer = new StaticInitializer(
                            StaticInitializer_303_StockVoucherViewModel);
                        xamlType = userTypeInfo;
                    }
                    break; // Valdarex.Ui.Core.Views.WriteOffs.StockVoucherViewModel
                case 304:
                    { // Valdarex.WinUI.Views.StockWriteOffViewModel
                        XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Valdarex.Ui.Core.Views.WriteOffs.StockVoucherViewModel"));
                        userTypeInfo.StaticInitializer = new StaticInitializer(
                            StaticInitializer_304_StockWriteOffViewModel);
                        userTypeInfo.SetIsReturnTypeStub();
                        xamlType = userTypeInfo;
                    }
                    break; // Valdarex.WinUI.Views.StockWriteOffViewModel
                case 305:
                    { // Valdarex.WinUI.Views.StockProductionViewModel
                        XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Valdarex.Ui.Core.Views.WriteOffs.StockVoucherViewModel"));
                        userTypeInfo.StaticInitializer = new StaticInitializer(
                            StaticInitializer_305_StockProductionViewModel);
                        userTypeInfo.SetIsReturnTypeStub();
                        xamlType = userTypeInfo;
                    }
                    break; // Valdarex.WinUI.Views.StockProductionViewModel
                case 306:
                    { // Valdarex.WinUI.Views.TransferPaymentsPage
                        XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Valdarex.WinUI.Views.ViewModelPage"));
                        userTypeInfo.Activator = new Activator(
                            
                            Activate_306_TransferPaymentsPage);
                        userTypeInfo.StaticInitializer = new StaticInitializer(
                            StaticInitializer_306_TransferPaymentsPage);
                        userTypeInfo.AddMemberName("ViewModel");
                        userTypeInfo.SetIsLocalType();
                        xamlType = userTypeInfo;
                    }
                    break; // Valdarex.WinUI.Views.TransferPaymentsPage
                case 307:
                    { // Valdarex.WinUI.Views.TransferPaymentsViewModel
                        XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("CommunityToolkit.Mvvm.ComponentModel.ObservableObject"));
                        userTypeInfo.StaticInitializer = new StaticInitializer(
                            StaticInitializer_307_TransferPaymentsViewModel);
                        userTypeInfo.SetIsReturnTypeStub();
                        xamlType = userTypeInfo;
                    }
                    break; // Valdarex.WinUI.Views.TransferPaymentsViewModel
                case 308:
                    { // Valdarex.WinUI.Views.TransfersPage
                        XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Valdarex.WinUI.Views.ViewModelPage"));
                        userTypeInfo.Activator = new Activator(
                            
                            Activate_308_TransfersPage);
                        userTypeInfo.StaticInitializer = new StaticInitializer(
                            StaticInitializer_308_TransfersPage);
                        userTypeInfo.AddMemberName("ViewModel");
                        userTypeInfo.SetIsLocalType();
                        xamlType = userTypeInfo;
                    }
                    break; // Valdarex.WinUI.Views.TransfersPage
                case 309:
                    { // Valdarex.WinUI.Views.TransfersViewModel
                        XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("CommunityToolkit.Mvvm.ComponentModel.ObservableObject"));
                        userTypeInfo.StaticInitializer = new StaticInitializer(
                            StaticInitializer_309_TransfersViewModel);
                        userTypeInfo.SetIsReturnTypeStub();
                        xamlType = userTypeInfo;
                    }
                    break; // Valdarex.WinUI.Views.TransfersViewModel
                case 310:
                    { // Valdarex.WinUI.Views.UnitOfMeasureDialogView
                        XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                        userTypeInfo.Activator = new Activator(
                            
                            Activate_310_UnitOfMeasureDialogView);
                        userTypeInfo.StaticInitializer = new StaticInitializer(
                            StaticInitializer_310_UnitOfMeasureDialogView);
                        userTypeInfo.SetIsLocalType();
                        xamlType = userTypeInfo;
                    }
                    break; // Valdarex.WinUI.Views.UnitOfMeasureDialogView
                case 311:
                    { // Valdarex.WinUI.Views.UserDialogView
                        XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                        userTypeInfo.Activator = new Activator(
                            
                            Activate_311_UserDialogView);
                        userTypeInfo.StaticInitializer = new StaticInitializer(
                            StaticInitializer_311_UserDialogView);
                        userTypeInfo.SetIsLocalType();
                        xamlType = userTypeInfo;
                    }
                    break; // Valdarex.WinUI.Views.UserDialogView
                case 312:
                    { // Valdarex.WinUI.Views.WithdrawCashDialogView
                        XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                        userTypeInfo.Activator = new Activator(
                            
                            Activate_312_WithdrawCashDialogView);
                        userTypeInfo.StaticInitializer = new StaticInitializer(
                            StaticInitializer_312_WithdrawCashDialogView);
                        userTypeInfo.SetIsLocalType();
                        xamlType = userTypeInfo;
                    }
                    break; // Valdarex.WinUI.Views.WithdrawCashDialogView
                case 313:
                    { // Valdarex.WinUI.Views.WriteOffReportPage
                        XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Valdarex.WinUI.Views.ViewModelPage"));
                        userTypeInfo.Activator = new Activator(
                            
                            Activate_313_WriteOffReportPage);
                        userTypeInfo.StaticInitializer = new StaticInitializer(
                            StaticInitializer_313_WriteOffReportPage);
                        userTypeInfo.AddMemberName("ViewModel");
                        userTypeInfo.SetIsLocalType();
                        xamlType = userTypeInfo;
                    }
                    break; // Valdarex.WinUI.Views.WriteOffReportPage
                case 314:
                    { // Valdarex.WinUI.Views.WriteOffReportViewModel
                        XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("CommunityToolkit.Mvvm.ComponentModel.ObservableObject"));
                        userTypeInfo.StaticInitializer = new StaticInitializer(
                            StaticInitializer_314_WriteOffReportViewModel);
                        userTypeInfo.SetIsReturnTypeStub();
                        xamlType = userTypeInfo;
                    }
                    break; // Valdarex.WinUI.Views.WriteOffReportViewModel
                case 315:
                    { // Microsoft.UI.Xaml.Controls.TreeViewNode
                        XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.DependencyObject"));
                        userTypeInfo.Activator = new Activator(
                            
                            Activate_315_TreeViewNode);
                        userTypeInfo.StaticInitializer = new StaticInitializer(
                            StaticInitializer_315_TreeViewNode);
                        userTypeInfo.AddMemberName("Children");
                        userTypeInfo.AddMemberName("Content");
                        userTypeInfo.AddMemberName("Depth");
                        userTypeInfo.AddMemberName("HasChildren");
                        userTypeInfo.AddMemberName("HasUnrealizedChildren");
                        userTypeInfo.AddMemberName("IsExpanded");
                        userTypeInfo.AddMemberName("Parent");
                        userTypeInfo.SetIsBindable();
                        xamlType = userTypeInfo;
                    }
                    break; // Microsoft.UI.Xaml.Controls.TreeViewNode
                case 316:
                    { // System.Collections.Generic.IList<Microsoft.UI.Xaml.Controls.TreeViewNode>
                        XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, null);
                        userTypeInfo.StaticInitializer = new StaticInitializer(
                            StaticInitializer_316_IList);
                        userTypeInfo.CollectionAdd = new AddToCollection(
                            VectorAdd_316_IList);
                        userTypeInfo.SetIsReturnTypeStub();
                        xamlType = userTypeInfo;
                    }
                    break; // System.Collections.Generic.IList<Microsoft.UI.Xaml.Controls.TreeViewNode>
            }
            return xamlType;
        }
    }
}
