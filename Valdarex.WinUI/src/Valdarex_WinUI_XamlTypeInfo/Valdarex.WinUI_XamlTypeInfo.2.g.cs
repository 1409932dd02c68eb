namespace Valdarex.WinUI.Valdarex_WinUI_XamlTypeInfo
{
    internal partial class XamlTypeInfoProvider 
    {
        private object get_197_FormPasswordBox_IsRevealed(global::System.Object instance)
        {
            return ((global::Valdarex.WinUI.Controls.FormPasswordBox)instance).IsRevealed;
        }

        private object get_198_InfoIcon_Text(global::System.Object instance)
        {
            return ((global::Valdarex.WinUI.Controls.InfoIcon)instance).Text;
        }
        private void set_198_InfoIcon_Text(global::System.Object instance, object Value)
        {
            (
            (global::Valdarex.WinUI.Controls.InfoIcon)instance).Text = (global::System.String)Value;
        }

        private object get_199_FormToggleRow_Label(global::System.Object instance)
        {
            return ((global::Valdarex.WinUI.Controls.FormToggleRow)instance).Label;
        }
        private void set_199_FormToggleRow_Label(global::System.Object instance, object Value)
        {
            (
            (global::Valdarex.WinUI.Controls.FormToggleRow)instance).Label = (global::System.String)Value;
        }

        private object get_200_FormToggleRow_Info(global::System.Object instance)
        {
            return ((global::Valdarex.WinUI.Controls.FormToggleRow)instance).Info;
        }
        private void set_200_FormToggleRow_Info(global::System.Object instance, object Value)
        {
            (
            (global::Valdarex.WinUI.Controls.FormToggleRow)instance).Info = (global::System.String)Value;
        }

        private object get_201_FormToggleRow_IsOn(global::System.Object instance)
        {
            return ((global::Valdarex.WinUI.Controls.FormToggleRow)instance).IsOn;
        }
        private void set_201_FormToggleRow_IsOn(global::System.Object instance, object Value)
        {
            (
            (global::Valdarex.WinUI.Controls.FormToggleRow)instance).IsOn = (global::System.Boolean)Value;
        }
        private object get_202_GrantEditor_Editor(global::System.Object instance)
        {
            return ((global::Valdarex.WinUI.Controls.GrantEditor)instance).Editor;
        }
        private void set_202_GrantEditor_Editor(global::System.Object instance, object Value)
        {
            (
            (global::Valdarex.WinUI.Controls.GrantEditor)instance).Editor = (global::Valdarex.Ui.Core.Views.License.GrantEditorViewModel)Value;
        }

        private object get_203_InlineFormPanel_Title(global::System.Object instance)
        {
            return ((global::Valdarex.WinUI.Controls.InlineFormPanel)instance).Title;
        }
        private void set_203_InlineFormPanel_Title(global::System.Object instance, object Value)
        {
            (
            (global::Valdarex.WinUI.Controls.InlineFormPanel)instance).Title = (global::System.String)Value;
        }

        private object get_204_InlineFormPanel_IsOpen(global::System.Object instance)
        {
            return ((global::Valdarex.WinUI.Controls.InlineFormPanel)instance).IsOpen;
        }
        private void set_204_InlineFormPanel_IsOpen(global::System.Object instance, object Value)
        {
            (
            (global::Valdarex.WinUI.Controls.InlineFormPanel)instance).IsOpen = (global::System.Boolean)Value;
        }

        private object get_205_InlineFormPanel_FormContent(global::System.Object instance)
        {
            return ((global::Valdarex.WinUI.Controls.InlineFormPanel)instance).FormContent;
        }
        private void set_205_InlineFormPanel_FormContent(global::System.Object instance, object Value)
        {
            (
            (global::Valdarex.WinUI.Controls.InlineFormPanel)instance).FormContent = Value;
        }

        private object get_206_InlineFormPanel_ConfirmLabel(global::System.Object instance)
        {
            return ((global::Valdarex.WinUI.Controls.InlineFormPanel)instance).ConfirmLabel;
        }
        private void set_206_InlineFormPanel_ConfirmLabel(global::System.Object instance, object Value)
        {
            (
            (global::Valdarex.WinUI.Controls.InlineFormPanel)instance).ConfirmLabel = (global::System.String)Value;
        }

        private object get_207_InlineFormPanel_CancelLabel(global::System.Object instance)
        {
            return ((global::Valdarex.WinUI.Controls.InlineFormPanel)instance).CancelLabel;
        }
        private void set_207_InlineFormPanel_CancelLabel(global::System.Object instance, object Value)
        {
            (
            (global::Valdarex.WinUI.Controls.InlineFormPanel)instance).CancelLabel = (global::System.String)Value;
        }

        private object get_208_InlineFormPanel_ConfirmCommand(global::System.Object instance)
        {
            return ((global::Valdarex.WinUI.Controls.InlineFormPanel)instance).ConfirmCommand;
        }
        private void set_208_InlineFormPanel_ConfirmCommand(global::System.Object instance, object Value)
        {
            (
            (global::Valdarex.WinUI.Controls.InlineFormPanel)instance).ConfirmCommand = (global::System.Windows.Input.ICommand)Value;
        }

        private object get_209_InlineFormPanel_CancelCommand(global::System.Object instance)
        {
            return ((global::Valdarex.WinUI.Controls.InlineFormPanel)instance).CancelCommand;
        }
        private void set_209_InlineFormPanel_CancelCommand(global::System.Object instance, object Value)
        {
            (
            (global::Valdarex.WinUI.Controls.InlineFormPanel)instance).CancelCommand = (global::System.Windows.Input.ICommand)Value;
        }

        private object get_210_InlineFormPanel_IsBusy(global::System.Object instance)
        {
            return ((global::Valdarex.WinUI.Controls.InlineFormPanel)instance).IsBusy;
        }
        private void set_210_InlineFormPanel_IsBusy(global::System.Object instance, object Value)
        {
            (
            (global::Valdarex.WinUI.Controls.InlineFormPanel)instance).IsBusy = (global::System.Boolean)Value;
        }

        private object get_211_InlineFormPanel_IsConfirmEnabled(global::System.Object instance)
        {
            return ((global::Valdarex.WinUI.Controls.InlineFormPanel)instance).IsConfirmEnabled;
        }
        private void set_211_InlineFormPanel_IsConfirmEnabled(global::System.Object instance, object Value)
        {
            (
            (global::Valdarex.WinUI.Controls.InlineFormPanel)instance).IsConfirmEnabled = (global::System.Boolean)Value;
        }
        private object get_212_KeyValueRow_Label(global::System.Object instance)
        {
            return ((global::Valdarex.WinUI.Controls.KeyValueRow)instance).Label;
        }
        private void set_212_KeyValueRow_Label(global::System.Object instance, object Value)
        {
            (
            (global::Valdarex.WinUI.Controls.KeyValueRow)instance).Label = (global::System.String)Value;
        }

        private object get_213_KeyValueRow_Value(global::System.Object instance)
        {
            return ((global::Valdarex.WinUI.Controls.KeyValueRow)instance).Value;
        }
        private void set_213_KeyValueRow_Value(global::System.Object instance, object Value)
        {
            (
            (global::Valdarex.WinUI.Controls.KeyValueRow)instance).Value = (global::System.String)Value;
        }

        private object get_214_KeyValueRow_IsMono(global::System.Object instance)
        {
            return ((global::Valdarex.WinUI.Controls.KeyValueRow)instance).IsMono;
        }
        private void set_214_KeyValueRow_IsMono(global::System.Object instance, object Value)
        {
            (
            (global::Valdarex.WinUI.Controls.KeyValueRow)instance).IsMono = (global::System.Boolean)Value;
        }

        private object get_215_KeyValueRow_ShowSeparator(global::System.Object instance)
        {
            return ((global::Valdarex.WinUI.Controls.KeyValueRow)instance).ShowSeparator;
        }
        private void set_215_KeyValueRow_ShowSeparator(global::System.Object instance, object Value)
        {
            (
            (global::Valdarex.WinUI.Controls.KeyValueRow)instance).ShowSeparator = (global::System.Boolean)Value;
        }


        private object get_216_KpiCard_Value(global::System.Object instance)
        {
            return ((global::Valdarex.WinUI.Controls.KpiCard)instance).Value;
        }
        private void set_216_KpiCard_Value(global::System.Object instance, object Value)
        {
            (
            (global::Valdarex.WinUI.Controls.KpiCard)instance).Value = (global::System.String)Value;
        }

        private object get_217_KpiCard_Caption(global::System.Object instance)
        {
            return ((global::Valdarex.WinUI.Controls.KpiCard)instance).Caption;
        }
        private void set_217_KpiCard_Caption(global::System.Object instance, object Value)
        {
            (
            (global::Valdarex.WinUI.Controls.KpiCard)instance).Caption = (global::System.String)Value;
        }

        private object get_218_KpiCard_Label(global::System.Object instance)
        {
            return ((global::Valdarex.WinUI.Controls.KpiCard)instance).Label;
        }
        private void set_218_KpiCard_Label(global::System.Object instance, object Value)
        {
            (
            (global::Valdarex.WinUI.Controls.KpiCard)instance).Label = (global::System.String)Value;
        }

        private object get_219_KpiCard_Accent(global::System.Object instance)
        {
            return ((global::Valdarex.WinUI.Controls.KpiCard)instance).Accent;
        }
        private void set_219_KpiCard_Accent(global::System.Object instance, object Value)
        {
            (
            (global::Valdarex.WinUI.Controls.KpiCard)instance).Accent = (global::Microsoft.UI.Xaml.Media.Brush)Value;
        }

        private object get_220_KpiCard_ValueFontSize(global::System.Object instance)
        {
            return ((global::Valdarex.WinUI.Controls.KpiCard)instance).ValueFontSize;
        }
        private void set_220_KpiCard_ValueFontSize(global::System.Object instance, object Value)
        {
            (
            (global::Valdarex.WinUI.Controls.KpiCard)instance).ValueFontSize = (global::System.Double)Value;
        }

        private object get_221_KpiCard_Centered(global::System.Object instance)
        {
            return ((global::Valdarex.WinUI.Controls.KpiCard)instance).Centered;
        }
        private void set_221_KpiCard_Centered(global::System.Object instance, object Value)
        {
            (
            (global::Valdarex.WinUI.Controls.KpiCard)instance).Centered = (global::System.Boolean)Value;
        }

        private object get_222_KpiCard_Tinted(global::System.Object instance)
        {
            return ((global::Valdarex.WinUI.Controls.KpiCard)instance).Tinted;
        }
        private void set_222_KpiCard_Tinted(global::System.Object instance, object Value)
        {
            (
            (global::Valdarex.WinUI.Controls.KpiCard)instance).Tinted = (global::System.Boolean)Value;
        }

        private object get_223_KpiCard_TintBackground(global::System.Object instance)
        {
            return ((global::Valdarex.WinUI.Controls.KpiCard)instance).TintBackground;
        }
        private void set_223_KpiCard_TintBackground(global::System.Object instance, object Value)
        {
            (
            (global::Valdarex.WinUI.Controls.KpiCard)instance).TintBackground = (global::Microsoft.UI.Xaml.Media.Brush)Value;
        }

        private object get_224_KpiCard_Command(global::System.Object instance)
        {
            return ((global::Valdarex.WinUI.Controls.KpiCard)instance).Command;
        }
        private void set_224_KpiCard_Command(global::System.Object instance, object Value)
        {
            (
            (global::Valdarex.WinUI.Controls.KpiCard)instance).Command = (global::System.Windows.Input.ICommand)Value;
        }

        private object get_225_KpiCard_CommandParameter(global::System.Object instance)
        {
            return ((global::Valdarex.WinUI.Controls.KpiCard)instance).CommandParameter;
        }
        private void set_225_KpiCard_CommandParameter(global::System.Object instance, object Value)
        {
            (
            (global::Valdarex.WinUI.Controls.KpiCard)instance).CommandParameter = Value;
        }

        private object get_226_KpiCard_Hint(global::System.Object instance)
        {
            return ((global::Valdarex.WinUI.Controls.KpiCard)instance).Hint;
        }
        private void set_226_KpiCard_Hint(global::System.Object instance, object Value)
        {
            (
            (global::Valdarex.WinUI.Controls.KpiCard)instance).Hint = (global::System.String)Value;
        }

        private object get_227_KpiCard_Action(global::System.Object instance)
        {
            return ((global::Valdarex.WinUI.Controls.KpiCard)instance).Action;
        }
        private object get_228_LowStockCard_ItemsSource(global::System.Object instance)
        {
            return ((global::Valdarex.WinUI.Controls.LowStockCard)instance).ItemsSource;
        }
        private void set_228_LowStockCard_ItemsSource(global::System.Object instance, object Value)
        {
            (
            (global::Valdarex.WinUI.Controls.LowStockCard)instance).ItemsSource = (global::System.Collections.IEnumerable)Value;
        }

        private object get_229_LowStockCard_LinkText(global::System.Object instance)
        {
            return ((global::Valdarex.WinUI.Controls.LowStockCard)instance).LinkText;
        }
        private void set_229_LowStockCard_LinkText(global::System.Object instance, object Value)
        {
            (
            (global::Valdarex.WinUI.Controls.LowStockCard)instance).LinkText = (global::System.String)Value;
        }

        private object get_230_LowStockCard_LinkCommand(global::System.Object instance)
        {
            return ((global::Valdarex.WinUI.Controls.LowStockCard)instance).LinkCommand;
        }
        private void set_230_LowStockCard_LinkCommand(global::System.Object instance, object Value)
        {
            (
            (global::Valdarex.WinUI.Controls.LowStockCard)instance).LinkCommand = (global::System.Windows.Input.ICommand)Value;
        }

        private object get_231_LowStockCard_LinkEnabled(global::System.Object instance)
        {
            return ((global::Valdarex.WinUI.Controls.LowStockCard)instance).LinkEnabled;
        }
        private void set_231_LowStockCard_LinkEnabled(global::System.Object instance, object Value)
        {
            (
            (global::Valdarex.WinUI.Controls.LowStockCard)instance).LinkEnabled = (global::System.Boolean)Value;
        }

        private object get_232_LowStockCard_LinkToolTip(global::System.Object instance)
        {
            return ((global::Valdarex.WinUI.Controls.LowStockCard)instance).LinkToolTip;
        }
        private void set_232_LowStockCard_LinkToolTip(global::System.Object instance, object Value)
        {
            (
            (global::Valdarex.WinUI.Controls.LowStockCard)instance).LinkToolTip = (global::System.String)Value;
        }

        private object get_233_LowStockCard_EmptyVisibility(global::System.Object instance)
        {
            return ((global::Valdarex.WinUI.Controls.LowStockCard)instance).EmptyVisibility;
        }
        private object get_234_NotificationMuteToggles_Title(global::System.Object instance)
        {
            return ((global::Valdarex.WinUI.Controls.NotificationMuteToggles)instance).Title;
        }
        private void set_234_NotificationMuteToggles_Title(global::System.Object instance, object Value)
        {
            (
            (global::Valdarex.WinUI.Controls.NotificationMuteToggles)instance).Title = (global::System.String)Value;
        }

        private object get_235_NotificationMuteToggles_ItemsSource(global::System.Object instance)
        {
            return ((global::Valdarex.WinUI.Controls.NotificationMuteToggles)instance).ItemsSource;
        }
        private void set_235_NotificationMuteToggles_ItemsSource(global::System.Object instance, object Value)
        {
            (
            (global::Valdarex.WinUI.Controls.NotificationMuteToggles)instance).ItemsSource = (global::System.Collections.IEnumerable)Value;
        }
        
        private object get_236_PageHeader_Title(global::System.Object instance)
        {
            return ((global::Valdarex.WinUI.Controls.PageHeader)instance).Title;
        }
        private void set_236_PageHeader_Title(global::System.Object instance, object Value)
        {
            (
            (global::Valdarex.WinUI.Controls.PageHeader)instance).Title = (global::System.String)Value;
        }

        private object get_237_PageHeader_Subtitle(global::System.Object instance)
        {
            return ((global::Valdarex.WinUI.Controls.PageHeader)instance).Subtitle;
        }
        private void set_237_PageHeader_Subtitle(global::System.Object instance, object Value)
        {
            (
            (global::Valdarex.WinUI.Controls.PageHeader)instance).Subtitle = (global::System.String)Value;
        }

        private object get_238_PageHeader_CountPrefix(global::System.Object instance)
        {
            return ((global::Valdarex.WinUI.Controls.PageHeader)instance).CountPrefix;
        }
        private void set_238_PageHeader_CountPrefix(global::System.Object instance, object Value)
        {
            (
            (global::Valdarex.WinUI.Controls.PageHeader)instance).CountPrefix = (global::System.String)Value;
        }

        private object get_239_PageHeader_Count(global::System.Object instance)
        {
            return ((global::Valdarex.WinUI.Controls.PageHeader)instance).Count;
        }
        private void set_239_PageHeader_Count(global::System.Object instance, object Value)
        {
            (
            (global::Valdarex.WinUI.Controls.PageHeader)instance).Count = (global::System.String)Value;
        }

        private object get_240_PageHeader_CountSuffix(global::System.Object instance)
        {
            return ((global::Valdarex.WinUI.Controls.PageHeader)instance).CountSuffix;
        }
        private void set_240_PageHeader_CountSuffix(global::System.Object instance, object Value)
        {
            (
            (global::Valdarex.WinUI.Controls.PageHeader)instance).CountSuffix = (global::System.String)Value;
        }

        private object get_241_PageHeader_CountSuffixSingular(global::System.Object instance)
        {
            return ((global::Valdarex.WinUI.Controls.PageHeader)instance).CountSuffixSingular;
        }
        private void set_241_PageHeader_CountSuffixSingular(global::System.Object instance, object Value)
        {
            (
            (global::Valdarex.WinUI.Controls.PageHeader)instance).CountSuffixSingular = (global::System.String)Value;
        }

        private object get_242_PageHeader_Actions(global::System.Object instance)
        {
            return ((global::Valdarex.WinUI.Controls.PageHeader)instance).Actions;
        }
        private void set_242_PageHeader_Actions(global::System.Object instance, object Value)
        {
            (
            (global::Valdarex.WinUI.Controls.PageHeader)instance).Actions = Value;
        }
        
        private object get_243_PlusIcon_IconSize(global::System.Object instance)
        {
            return ((global::Valdarex.WinUI.Controls.PlusIcon)instance).IconSize;
        }
        private void set_243_PlusIcon_IconSize(global::System.Object instance, object Value)
        {
            (
            (global::Valdarex.WinUI.Controls.PlusIcon)instance).IconSize = (global::System.Double)Value;
        }

        private object get_244_PlusIcon_StrokeWeight(global::System.Object instance)
        {
            return ((global::Valdarex.WinUI.Controls.PlusIcon)instance).StrokeWeight;
        }
        private void set_244_PlusIcon_StrokeWeight(global::System.Object instance, object Value)
        {
            (
            (global::Valdarex.WinUI.Controls.PlusIcon)instance).StrokeWeight = (global::System.Double)Value;
        }
        private object get_245_PaymentMethodLine_MethodSelector(global::System.Object instance)
        {
            return ((global::Valdarex.WinUI.Controls.PaymentMethodLine)instance).MethodSelector;
        }

        private object get_246_PaymentMethodLine_CurrencySelector(global::System.Object instance)
        {
            return ((global::Valdarex.WinUI.Controls.PaymentMethodLine)instance).CurrencySelector;
        }

        private object get_247_PaymentMethodLine_AmountField(global::System.Object instance)
        {
            return ((global::Valdarex.WinUI.Controls.PaymentMethodLine)instance).AmountField;
        }

        private object get_248_PaymentMethodLine_AccountSelector(global::System.Object instance)
        {
            return ((global::Valdarex.WinUI.Controls.PaymentMethodLine)instance).AccountSelector;
        }

        private object get_249_PaymentMethodLine_RemoveControl(global::System.Object instance)
        {
            return ((global::Valdarex.WinUI.Controls.PaymentMethodLine)instance).RemoveControl;
        }

        private object get_250_PaymentMethodLine_DetailSection(global::System.Object instance)
        {
            return ((global::Valdarex.WinUI.Controls.PaymentMethodLine)instance).DetailSection;
        }

        private object get_251_PaymentMethodLine_QrPart(global::System.Object instance)
        {
            return ((global::Valdarex.WinUI.Controls.PaymentMethodLine)instance).QrPart;
        }

        private object get_252_PaymentMethodLine_Card(global::System.Object instance)
        {
            return ((global::Valdarex.WinUI.Controls.PaymentMethodLine)instance).Card;
        }

        private object get_253_PaymentComposer_LinesHost(global::System.Object instance)
        {
            return ((global::Valdarex.WinUI.Controls.PaymentComposer)instance).LinesHost;
        }

        private object get_254_PaymentComposer_AddButton(global::System.Object instance)
        {
            return ((global::Valdarex.WinUI.Controls.PaymentComposer)instance).AddButton;
        }
        private object get_255_SegmentedSelector_ItemsSource(global::System.Object instance)
        {
            return ((global::Valdarex.WinUI.Controls.SegmentedSelector)instance).ItemsSource;
        }
        private void set_255_SegmentedSelector_ItemsSource(global::System.Object instance, object Value)
        {
            (
            (global::Valdarex.WinUI.Controls.SegmentedSelector)instance).ItemsSource = (global::System.Collections.IEnumerable)Value;
        }

        private object get_256_SegmentedSelector_SelectedItem(global::System.Object instance)
        {
            return ((global::Valdarex.WinUI.Controls.SegmentedSelector)instance).SelectedItem;
        }
        private void set_256_SegmentedSelector_SelectedItem(global::System.Object instance, object Value)
        {
            (
            (global::Valdarex.WinUI.Controls.SegmentedSelector)instance).SelectedItem = Value;
        }

        private object get_257_SegmentedSelector_ItemLabelConverter(global::System.Object instance)
        {
            return ((global::Valdarex.WinUI.Controls.SegmentedSelector)instance).ItemLabelConverter;
        }
        private void set_257_SegmentedSelector_ItemLabelConverter(global::System.Object instance, object Value)
        {
            (
            (global::Valdarex.WinUI.Controls.SegmentedSelector)instance).ItemLabelConverter = (global::Microsoft.UI.Xaml.Data.IValueConverter)Value;
        }

        private object get_258_SegmentedSelector_Segments(global::System.Object instance)
        {
            return ((global::Valdarex.WinUI.Controls.SegmentedSelector)instance).Segments;
        }
        private object get_259_PaymentQrCard_QrSource(global::System.Object instance)
        {
            return ((global::Valdarex.WinUI.Controls.PaymentQrCard)instance).QrSource;
        }
        private void set_259_PaymentQrCard_QrSource(global::System.Object instance, object Value)
        {
            (
            (global::Valdarex.WinUI.Controls.PaymentQrCard)instance).QrSource = Value;
        }

        private object get_260_PaymentQrCard_AccountLine(global::System.Object instance)
        {
            return ((global::Valdarex.WinUI.Controls.PaymentQrCard)instance).AccountLine;
        }
        private void set_260_PaymentQrCard_AccountLine(global::System.Object instance, object Value)
        {
            (
            (global::Valdarex.WinUI.Controls.PaymentQrCard)instance).AccountLine = (global::System.String)Value;
        }

        private object get_261_PaymentQrCard_Hint(global::System.Object instance)
        {
            return ((global::Valdarex.WinUI.Controls.PaymentQrCard)instance).Hint;
        }
        private void set_261_PaymentQrCard_Hint(global::System.Object instance, object Value)
        {
            (
            (global::Valdarex.WinUI.Controls.PaymentQrCard)instance).Hint = (global::System.String)Value;
        }

        private object get_262_PaymentQrCard_QrSize(global::System.Object instance)
        {
            return ((global::Valdarex.WinUI.Controls.PaymentQrCard)instance).QrSize;
        }
        private void set_262_PaymentQrCard_QrSize(global::System.Object instance, object Value)
        {
            (
            (global::Valdarex.WinUI.Controls.PaymentQrCard)instance).QrSize = (global::System.Double)Value;
        }
        private object get_263_PrimaryActionTile_Title(global::System.Object instance)
        {
            return ((global::Valdarex.WinUI.Controls.PrimaryActionTile)instance).Title;
        }
        private void set_263_PrimaryActionTile_Title(global::System.Object instance, object Value)
        {
            (
            (global::Valdarex.WinUI.Controls.PrimaryActionTile)instance).Title = (global::System.String)Value;
        }

        private object get_264_PrimaryActionTile_Subtitle(global::System.Object instance)
        {
            return ((global::Valdarex.WinUI.Controls.PrimaryActionTile)instance).Subtitle;
        }
        private void set_264_PrimaryActionTile_Subtitle(global::System.Object instance, object Value)
        {
            (
            (global::Valdarex.WinUI.Controls.PrimaryActionTile)instance).Subtitle = (global::System.String)Value;
        }

        private object get_265_PrimaryActionTile_Glyph(global::System.Object instance)
        {
            return ((global::Valdarex.WinUI.Controls.PrimaryActionTile)instance).Glyph;
        }
        private void set_265_PrimaryActionTile_Glyph(global::System.Object instance, object Value)
        {
            (
            (global::Valdarex.WinUI.Controls.PrimaryActionTile)instance).Glyph = Value;
        }

        private object get_266_PrimaryActionTile_Command(global::System.Object instance)
        {
            return ((global::Valdarex.WinUI.Controls.PrimaryActionTile)instance).Command;
        }
        private void set_266_PrimaryActionTile_Command(global::System.Object instance, object Value)
        {
            (
            (global::Valdarex.WinUI.Controls.PrimaryActionTile)instance).Command = (global::System.Windows.Input.ICommand)Value;
        }

        private object get_267_PrimaryActionTile_CommandParameter(global::System.Object instance)
        {
            return ((global::Valdarex.WinUI.Controls.PrimaryActionTile)instance).CommandParameter;
        }
        private void set_267_PrimaryActionTile_CommandParameter(global::System.Object instance, object Value)
        {
            (
            (global::Valdarex.WinUI.Controls.PrimaryActionTile)instance).CommandParameter = Value;
        }
        private object get_268_PointerReorderBehavior_IsDragHandle(global::System.Object instance)
        {
            return global::Valdarex.WinUI.Controls.PointerReorderBehavior.GetIsDragHandle((global::Microsoft.UI.Xaml.DependencyObject)instance);
        }
        private void set_268_PointerReorderBehavior_IsDragHandle(global::System.Object instance, object Value)
        {
            global::Valdarex.WinUI.Controls.PointerReorderBehavior.SetIsDragHandle((global::Microsoft.UI.Xaml.DependencyObject)instance, (global::System.Boolean)Value);
        }

        private object get_269_PointerReorderBehavior_IsDragExcluded(global::System.Object instance)
        {
            return global::Valdarex.WinUI.Controls.PointerReorderBehavior.GetIsDragExcluded((global::Microsoft.UI.Xaml.DependencyObject)instance);
        }
        private void set_269_PointerReorderBehavior_IsDragExcluded(global::System.Object instance, object Value)
        {
            global::Valdarex.WinUI.Controls.PointerReorderBehavior.SetIsDragExcluded((global::Microsoft.UI.Xaml.DependencyObject)instance, (global::System.Boolean)Value);
        }

        private object get_270_PointerReorderBehavior_IsEnabled(global::System.Object instance)
        {
            return global::Valdarex.WinUI.Controls.PointerReorderBehavior.GetIsEnabled((global::Microsoft.UI.Xaml.DependencyObject)instance);
        }
        private void set_270_PointerReorderBehavior_IsEnabled(global::System.Object instance, object Value)
        {
            global::Valdarex.WinUI.Controls.PointerReorderBehavior.SetIsEnabled((global::Microsoft.UI.Xaml.DependencyObject)instance, (global::System.Boolean)Value);
        }

        private object get_271_PointerReorderBehavior_ReorderCommand(global::System.Object instance)
        {
            return global::Valdarex.WinUI.Controls.PointerReorderBehavior.GetReorderCommand((global::Microsoft.UI.Xaml.DependencyObject)instance);
        }
        private void set_271_PointerReorderBehavior_ReorderCommand(global::System.Object instance, object Value)
        {
            global::Valdarex.WinUI.Controls.PointerReorderBehavior.SetReorderCommand((global::Microsoft.UI.Xaml.DependencyObject)instance, (global::System.Windows.Input.ICommand)Value);
        }

        private object get_272_PointerReorderBehavior_GhostShape(global::System.Object instance)
        {
            return global::Valdarex.WinUI.Controls.PointerReorderBehavior.GetGhostShape((global::Microsoft.UI.Xaml.DependencyObject)instance);
        }
        private void set_272_PointerReorderBehavior_GhostShape(global::System.Object instance, object Value)
        {
            global::Valdarex.WinUI.Controls.PointerReorderBehavior.SetGhostShape((global::Microsoft.UI.Xaml.DependencyObject)instance, (global::Valdarex.WinUI.Controls.ReorderGhostShape)Value);
        }

        private object get_273_PointerReorderBehavior_GhostLayer(global::System.Object instance)
        {
            return global::Valdarex.WinUI.Controls.PointerReorderBehavior.GetGhostLayer((global::Microsoft.UI.Xaml.DependencyObject)instance);
        }
        private void set_273_PointerReorderBehavior_GhostLayer(global::System.Object instance, object Value)
        {
            global::Valdarex.WinUI.Controls.PointerReorderBehavior.SetGhostLayer((global::Microsoft.UI.Xaml.DependencyObject)instance, (global::Microsoft.UI.Xaml.Controls.Canvas)Value);
        }
        private object get_274_ProductPhoto_PhotoStretch(global::System.Object instance)
        {
            return ((global::Valdarex.WinUI.Controls.ProductPhoto)instance).PhotoStretch;
        }
        private void set_274_ProductPhoto_PhotoStretch(global::System.Object instance, object Value)
        {
            (
            (global::Valdarex.WinUI.Controls.ProductPhoto)instance).PhotoStretch = (global::Microsoft.UI.Xaml.Media.Stretch)Value;
        }

        private object get_275_ProductPhoto_Source(global::System.Object instance)
        {
            return ((global::Valdarex.WinUI.Controls.ProductPhoto)instance).Source;
        }
        private void set_275_ProductPhoto_Source(global::System.Object instance, object Value)
        {
            (
            (global::Valdarex.WinUI.Controls.ProductPhoto)instance).Source = Value;
        }

        private object get_276_ProductPhoto_ShowsPhoto(global::System.Object instance)
        {
            return ((global::Valdarex.WinUI.Controls.ProductPhoto)instance).ShowsPhoto;
        }
        private object get_277_ProductCard_ProductName(global::System.Object instance)
        {
            return ((global::Valdarex.WinUI.Controls.ProductCard)instance).ProductName;
        }
        private void set_277_ProductCard_ProductName(global::System.Object instance, object Value)
        {
            (
            (global::Valdarex.WinUI.Controls.ProductCard)instance).ProductName = (global::System.String)Value;
        }

        private object get_278_ProductCard_Photo(global::System.Object instance)
        {
            return ((global::Valdarex.WinUI.Controls.ProductCard)instance).Photo;
        }
        private void set_278_ProductCard_Photo(global::System.Object instance, object Value)
        {
            (
            (global::Valdarex.WinUI.Controls.ProductCard)instance).Photo = Value;
        }

        private object get_279_ProductCard_CategoryName(global::System.Object instance)
        {
            return ((global::Valdarex.WinUI.Controls.ProductCard)instance).CategoryName;
        }
        private void set_279_ProductCard_CategoryName(global::System.Object instance, object Value)
        {
            (
            (global::Valdarex.WinUI.Controls.ProductCard)instance).CategoryName = (global::System.String)Value;
        }

        private object get_280_ProductCard_Price(global::System.Object instance)
        {
            return ((global::Valdarex.WinUI.Controls.ProductCard)instance).Price;
        }
        private void set_280_ProductCard_Price(global::System.Object instance, object Value)
        {
            (
            (global::Valdarex.WinUI.Controls.ProductCard)instance).Price = (global::System.Decimal)Value;
        }

        private object get_281_ProductCard_CurrencyCode(global::System.Object instance)
        {
            return ((global::Valdarex.WinUI.Controls.ProductCard)instance).CurrencyCode;
        }
        private void set_281_ProductCard_CurrencyCode(global::System.Object instance, object Value)
        {
            (
            (global::Valdarex.WinUI.Controls.ProductCard)instance).CurrencyCode = (global::System.String)Value;
        }

        private object get_282_ProductCard_ReferenceNote(global::System.Object instance)
        {
            return ((global::Valdarex.WinUI.Controls.ProductCard)instance).ReferenceNote;
        }
        private void set_282_ProductCard_ReferenceNote(global::System.Object instance, object Value)
        {
            (
            (global::Valdarex.WinUI.Controls.ProductCard)instance).ReferenceNote = (global::System.String)Value;
        }

        private object get_283_ProductCard_IsOutOfStock(global::System.Object instance)
        {
            return ((global::Valdarex.WinUI.Controls.ProductCard)instance).IsOutOfStock;
        }
        private void set_283_ProductCard_IsOutOfStock(global::System.Object instance, object Value)
        {
            (
            (global::Valdarex.WinUI.Controls.ProductCard)instance).IsOutOfStock = (global::System.Boolean)Value;
        }

        private object get_284_ProductCard_CanSell(global::System.Object instance)
        {
            return ((global::Valdarex.WinUI.Controls.ProductCard)instance).CanSell;
        }
        private void set_284_ProductCard_CanSell(global::System.Object instance, object Value)
        {
            (
            (global::Valdarex.WinUI.Controls.ProductCard)instance).CanSell = (global::System.Boolean)Value;
        }

        private object get_285_ProductCard_IsPinned(global::System.Object instance)
        {
            return ((global::Valdarex.WinUI.Controls.ProductCard)instance).IsPinned;
        }
        private void set_285_ProductCard_IsPinned(global::System.Object instance, object Value)
        {
            (
            (global::Valdarex.WinUI.Controls.ProductCard)instance).IsPinned = (global::System.Boolean)Value;
        }

        private object get_286_ProductCard_PriceVisible(global::System.Object instance)
        {
            return ((global::Valdarex.WinUI.Controls.ProductCard)instance).PriceVisible;
        }
        private void set_286_ProductCard_PriceVisible(global::System.Object instance, object Value)
        {
            (
            (global::Valdarex.WinUI.Controls.ProductCard)instance).PriceVisible = (global::System.Boolean)Value;
        }

        private object get_287_ProductCard_BringLabel(global::System.Object instance)
        {
            return ((global::Valdarex.WinUI.Controls.ProductCard)instance).BringLabel;
        }
        private void set_287_ProductCard_BringLabel(global::System.Object instance, object Value)
        {
            (
            (global::Valdarex.WinUI.Controls.ProductCard)instance).BringLabel = (global::System.String)Value;
        }

        private object get_288_ProductCard_BringCommand(global::System.Object instance)
        {
            return ((global::Valdarex.WinUI.Controls.ProductCard)instance).BringCommand;
        }
        private void set_288_ProductCard_BringCommand(global::System.Object instance, object Value)
        {
            (
            (global::Valdarex.WinUI.Controls.ProductCard)instance).BringCommand = (global::System.Windows.Input.ICommand)Value;
        }

        private object get_289_ProductCard_AlternateCommand(global::System.Object instance)
        {
            return ((global::Valdarex.WinUI.Controls.ProductCard)instance).AlternateCommand;
        }
        private void set_289_ProductCard_AlternateCommand(global::System.Object instance, object Value)
        {
            (
            (global::Valdarex.WinUI.Controls.ProductCard)instance).AlternateCommand = (global::System.Windows.Input.ICommand)Value;
        }

        private object get_290_ProductCard_AddToCartCommand(global::System.Object instance)
        {
            return ((global::Valdarex.WinUI.Controls.ProductCard)instance).AddToCartCommand;
        }
        private void set_290_ProductCard_AddToCartCommand(global::System.Object instance, object Value)
        {
            (
            (global::Valdarex.WinUI.Controls.ProductCard)instance).AddToCartCommand = (global::System.Windows.Input.ICommand)Value;
        }

        private object get_291_ProductCard_CommandParameter(global::System.Object instance)
        {
            return ((global::Valdarex.WinUI.Controls.ProductCard)instance).CommandParameter;
        }
        private void set_291_ProductCard_CommandParameter(global::System.Object instance, object Value)
        {
            (
            (global::Valdarex.WinUI.Controls.ProductCard)instance).CommandParameter = Value;
        }

        private object get_292_ProductCard_TogglePinCommand(global::System.Object instance)
        {
            return ((global::Valdarex.WinUI.Controls.ProductCard)instance).TogglePinCommand;
        }
        private void set_292_ProductCard_TogglePinCommand(global::System.Object instance, object Value)
        {
            (
            (global::Valdarex.WinUI.Controls.ProductCard)instance).TogglePinCommand = (global::System.Windows.Input.ICommand)Value;
        }

        private object get_293_ProductCard_AdjustPriceCommand(global::System.Object instance)
        {
            return ((global::Valdarex.WinUI.Controls.ProductCard)instance).AdjustPriceCommand;
        }
        private void set_293_ProductCard_AdjustPriceCommand(global::System.Object instance, object Value)
        {
            (
            (global::Valdarex.WinUI.Controls.ProductCard)instance).AdjustPriceCommand = (global::System.Windows.Input.ICommand)Value;
        }

        private object get_294_ProductCard_IsArranging(global::System.Object instance)
        {
            return ((global::Valdarex.WinUI.Controls.ProductCard)instance).IsArranging;
        }
        private void set_294_ProductCard_IsArranging(global::System.Object instance, object Value)
        {
            (
            (global::Valdarex.WinUI.Controls.ProductCard)instance).IsArranging = (global::System.Boolean)Value;
        }

        private object get_295_ProductCard_MoveToTopCommand(global::System.Object instance)
        {
            return ((global::Valdarex.WinUI.Controls.ProductCard)instance).MoveToTopCommand;
        }
        private void set_295_ProductCard_MoveToTopCommand(global::System.Object instance, object Value)
        {
            (
            (global::Valdarex.WinUI.Controls.ProductCard)instance).MoveToTopCommand = (global::System.Windows.Input.ICommand)Value;
        }

    }
}
