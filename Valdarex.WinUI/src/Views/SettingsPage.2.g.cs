#pragma warning disable CS1591
#pragma warning disable CS0169
#pragma warning disable CS0414
#nullable enable
namespace Valdarex.WinUI.Views {
    
    
    /// <summary>
    /// SettingsPage
    /// </summary>
    public sealed partial class SettingsPage : global::Valdarex.WinUI.Views.ViewModelPage, global::Microsoft.UI.Xaml.Markup.IComponentConnector {
        
        /// <summary>
        /// SettingsPage_obj78_Bindings
        /// </summary>
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2608")]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::WinRT.WinRTRuntimeClassName("Microsoft.UI.Xaml.IDataTemplateExtension")]
        [global::WinRT.WinRTExposedType(typeof(global::WinRT.Valdarex_WinUIVtableClasses.Valdarex_WinUI_Views_PosPage_PosPage_obj36_BindingsWinRTTypeDetails))]
        private class SettingsPage_obj78_Bindings : global::Microsoft.UI.Xaml.IDataTemplateExtension, global::Microsoft.UI.Xaml.Markup.IDataTemplateComponent, global::Microsoft.UI.Xaml.Markup.IComponentConnector, ISettingsPage_Bindings {
            
            private string dataRoot;
            
            private bool initialized = false;
            
            private const int NOT_PHASED = (1 << 31);
            
            private const int DATA_CHANGED = (1 << 30);
            
            private bool removedDataContextHandler = false;
            
            private global::System.WeakReference obj78;
            
            public SettingsPage_obj78_Bindings()
            {
            }
            
            // IComponentConnector

            public void Connect(int connectionId, object target)
            {
                if (connectionId == 78)
                {
                    this.obj78 = new global::System.WeakReference((global::Microsoft.UI.Xaml.Controls.TextBlock)target);
                }
            }
            
            [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2608")]
            [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
            public global::Microsoft.UI.Xaml.Markup.IComponentConnector GetBindingConnector(int connectionId, object target)
            {
                global::Microsoft.UI.Xaml.Markup.IComponentConnector returnValue = null;
                return returnValue;
            }
            
            // IDataTemplateExtension

            public void DataContextChangedHandler(global::Microsoft.UI.Xaml.FrameworkElement sender, global::Microsoft.UI.Xaml.DataContextChangedEventArgs args)
            {
                if (this.SetDataRoot(args.NewValue))
                {
                    this.Update();
                }
            }
            
            public bool ProcessBinding(uint phase)
            {
                throw new global::System.NotSupportedException();
            }
            
            public int ProcessBindings(global::Microsoft.UI.Xaml.Controls.ContainerContentChangingEventArgs args)
            {
                int nextPhase = -1;
                ProcessBindings(args.Item, args.ItemIndex, (int)args.Phase, out nextPhase);
                return nextPhase;
            }
            
            public void ResetTemplate()
            {
                Recycle();
            }

            public void ProcessBindings(global::System.Object item, int itemIndex, int phase, out int nextPhase)
            {
                nextPhase = -1;
                switch(phase)
                {
                    case 0:
                    nextPhase = -1;
                    this.SetDataRoot(item);
                    if (!this.removedDataContextHandler)
                    {
                        this.removedDataContextHandler = true;
                        global::Microsoft.UI.Xaml.Controls.TextBlock element78 = this.obj78.Target as global::Microsoft.UI.Xaml.Controls.TextBlock;
                        if (element78 is not null)
                        {
                            element78.DataContextChanged -= DataContextChangedHandler;
                        }
                    }
                    
                    this.initialized = true;
                    break;
                }
                Update_((global::System.String)item, 1 << phase);
            }
            
            public void Recycle()
            {
            }
            
            public void Initialize()
            {
                if (!this.initialized)
                {
                    Update();
                }
            }
            
            public void Update()
            {
                this.Update_(this.dataRoot, NOT_PHASED);
                this.initialized = true;
            }
            
            public void StopTracking()
            {
            }
            
            public void DisconnectUnloadedObject(int connectionId)
            {
                throw new global::System.ArgumentException("No unloadable elements to disconnect.");
            }
            
            public bool SetDataRoot(object newDataRoot)
            {
                if (newDataRoot != null)
                {
                    this.dataRoot = global::WinRT.CastExtensions.As<global::System.String>(newDataRoot);
                    return true;
                }
                return false;
            }
            
            // Update_
            private void Update_(global::System.String obj, int phase)
            {
                if ((phase & (NOT_PHASED | (1 << 0))) != 0)
                {
                    if (this.obj78.Target as global::Microsoft.UI.Xaml.Controls.TextBlock != null)
                    {
                        global::Valdarex.WinUI.Views.SettingsPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(this.obj78.Target as global::Microsoft.UI.Xaml.Controls.TextBlock, obj, null);
                    }
                }
            }
        }
        
        /// <summary>
        /// SettingsPage_obj1_Bindings
        /// </summary>
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2608")]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::WinRT.WinRTRuntimeClassName("Microsoft.UI.Xaml.Markup.IComponentConnector")]
        [global::WinRT.WinRTExposedType(typeof(global::WinRT.Valdarex_WinUIVtableClasses.Valdarex_WinUI_Controls_ConversionRateInput_ConversionRateInput_obj1_BindingsWinRTTypeDetails))]
        private partial class SettingsPage_obj1_Bindings : global::Microsoft.UI.Xaml.Markup.IComponentConnector, ISettingsPage_Bindings {
            
            private global::Valdarex.WinUI.Views.SettingsPage dataRoot;
            
            private bool initialized = false;
            
            private const int NOT_PHASED = (1 << 31);
            
            private const int DATA_CHANGED = (1 << 30);

            private global::Microsoft.UI.Xaml.Controls.ScrollViewer obj3;
            private global::Microsoft.UI.Xaml.Controls.Grid obj4;
            private global::Microsoft.UI.Xaml.Controls.Grid obj5;
            private global::Microsoft.UI.Xaml.Controls.Border obj8;
            private global::Microsoft.UI.Xaml.Controls.Border obj9;
            private global::Microsoft.UI.Xaml.Controls.StackPanel obj10;
            private global::Microsoft.UI.Xaml.Controls.Grid obj11;
            private global::Microsoft.UI.Xaml.Controls.Border obj12;
            private global::Microsoft.UI.Xaml.Controls.Border obj13;
            private global::Microsoft.UI.Xaml.Controls.Border obj14;
            private global::Microsoft.UI.Xaml.Controls.Border obj15;
            private global::Microsoft.UI.Xaml.Controls.Grid obj16;
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj18;
            private global::Valdarex.WinUI.Controls.FormTextBox obj19;
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj20;
            private global::Microsoft.UI.Xaml.Controls.StackPanel obj21;
            private global::Microsoft.UI.Xaml.Controls.Button obj22;
            private global::Microsoft.UI.Xaml.Controls.ProgressBar obj23;
            private global::Microsoft.UI.Xaml.Controls.Button obj24;
            private global::Microsoft.UI.Xaml.Controls.Button obj25;
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj26;
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj27;
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj28;
            private global::Microsoft.UI.Xaml.Controls.ItemsControl obj29;
            private global::Microsoft.UI.Xaml.Controls.Button obj30;
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj31;
            private global::Microsoft.UI.Xaml.Controls.Button obj38;
            private global::Microsoft.UI.Xaml.Controls.Button obj39;
            private global::Valdarex.WinUI.Controls.KeyValueRow obj45;
            private global::Valdarex.WinUI.Controls.KeyValueRow obj46;
            private global::Valdarex.WinUI.Controls.KeyValueRow obj47;
            private global::Microsoft.UI.Xaml.Controls.Button obj48;
            private global::Valdarex.WinUI.Controls.FormPasswordBox obj49;
            private global::Valdarex.WinUI.Controls.FormPasswordBox obj50;
            private global::Valdarex.WinUI.Controls.FormPasswordBox obj51;
            private global::Valdarex.WinUI.Controls.FormErrorBanner obj52;
            private global::Microsoft.UI.Xaml.Controls.Button obj53;
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj54;
            private global::Microsoft.UI.Xaml.Controls.Grid obj55;
            private global::Valdarex.WinUI.Controls.KeyValueRow obj56;
            private global::Valdarex.WinUI.Controls.KeyValueRow obj57;
            private global::Valdarex.WinUI.Controls.KeyValueRow obj58;
            private global::Microsoft.UI.Xaml.Controls.StackPanel obj59;
            private global::Microsoft.UI.Xaml.Controls.StackPanel obj60;
            private global::Microsoft.UI.Xaml.Controls.StackPanel obj61;
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj62;
            private global::Valdarex.WinUI.Controls.FormTextBox obj63;
            private global::Valdarex.WinUI.Controls.FormTextBox obj64;
            private global::Valdarex.WinUI.Controls.FormPasswordBox obj65;
            private global::Microsoft.UI.Xaml.Controls.Button obj66;
            private global::Valdarex.WinUI.Controls.FormTextBox obj67;
            private global::Microsoft.UI.Xaml.Controls.Button obj68;
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj69;
            private global::Valdarex.WinUI.Controls.KeyValueRow obj70;
            private global::Microsoft.UI.Xaml.Controls.Button obj71;
            private global::Microsoft.UI.Xaml.Controls.Button obj72;
            private global::Microsoft.UI.Xaml.Controls.ProgressRing obj73;
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj74;
            private global::Microsoft.UI.Xaml.Controls.ItemsControl obj75;
            private global::Microsoft.UI.Xaml.Controls.Button obj76;
            private global::Valdarex.WinUI.Controls.KeyValueRow obj79;
            private global::Microsoft.UI.Xaml.Controls.Button obj80;
            private global::Microsoft.UI.Xaml.Controls.Border obj81;
            private global::Microsoft.UI.Xaml.Controls.Border obj82;
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj83;
            private global::Microsoft.UI.Xaml.Documents.Run obj84;
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj85;
            private global::Microsoft.UI.Xaml.Documents.Run obj86;
            private global::Valdarex.WinUI.Controls.FormTextBox obj87;
            private global::Microsoft.UI.Xaml.Controls.StackPanel obj88;
            private global::Valdarex.WinUI.Controls.FormComboBox obj90;
            private global::Valdarex.WinUI.Controls.FormComboBox obj91;
            private global::Valdarex.WinUI.Controls.FormComboBox obj92;
            private global::Valdarex.WinUI.Controls.SaveStatusRow obj93;
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj94;
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj95;
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj96;
            private global::Microsoft.UI.Xaml.Controls.Button obj97;
            private global::Microsoft.UI.Xaml.Controls.Button obj98;
            private global::Microsoft.UI.Xaml.Controls.Image obj99;
            private global::Microsoft.UI.Xaml.Controls.Image obj100;
            private global::Valdarex.WinUI.Controls.FormTextBox obj101;
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj102;
            private global::Microsoft.UI.Xaml.Controls.Border obj103;
            private global::Microsoft.UI.Xaml.Controls.Border obj104;
            private global::Valdarex.WinUI.Controls.FormComboBox obj105;
            private global::Valdarex.WinUI.Controls.FormTextBox obj106;
            private global::Valdarex.WinUI.Controls.FormTextBox obj107;
            private global::Valdarex.WinUI.Controls.FormTextBox obj108;
            private global::Valdarex.WinUI.Controls.FormTextBox obj109;
            private global::Valdarex.WinUI.Controls.FormTextBox obj110;
            private global::Valdarex.WinUI.Controls.FormTextBox obj111;
            private global::Valdarex.WinUI.Controls.FormTextBox obj112;
            private global::Valdarex.WinUI.Controls.FormTextBox obj113;
            private global::Valdarex.WinUI.Controls.FormTextBox obj114;
            private global::Microsoft.UI.Xaml.Controls.CheckBox obj115;
            private global::Valdarex.WinUI.Controls.FormComboBox obj116;
            private global::Valdarex.WinUI.Controls.FormErrorBanner obj117;
            private global::Valdarex.WinUI.Controls.SaveStatusRow obj118;
            private global::Valdarex.WinUI.Controls.FormComboBox obj119;
            private global::Valdarex.WinUI.Controls.FormComboBox obj120;
            private global::Valdarex.WinUI.Controls.FormTextBox obj121;
            private global::Valdarex.WinUI.Controls.FormComboBox obj122;
            private global::Valdarex.WinUI.Controls.FormTextBox obj123;
            private global::Valdarex.WinUI.Controls.FormTextBox obj124;
            private global::Valdarex.WinUI.Controls.FormComboBox obj125;
            private global::Valdarex.WinUI.Controls.FormTextBox obj126;
            private global::Valdarex.WinUI.Controls.FormComboBox obj127;
            private global::Valdarex.WinUI.Controls.FormComboBox obj128;
            private global::Valdarex.WinUI.Controls.SaveStatusRow obj129;
            private global::Valdarex.WinUI.Controls.FormTextBox obj130;
            private global::Valdarex.WinUI.Controls.FormTextBox obj131;
            private global::Valdarex.WinUI.Controls.FormComboBox obj132;
            private global::Microsoft.UI.Xaml.Controls.ToggleSwitch obj133;
            private global::Microsoft.UI.Xaml.Controls.ToggleSwitch obj134;
            private global::Microsoft.UI.Xaml.Controls.ToggleSwitch obj135;
            private global::Microsoft.UI.Xaml.Controls.StackPanel obj136;
            private global::Valdarex.WinUI.Controls.SaveStatusRow obj137;
            private global::Microsoft.UI.Xaml.Controls.ToggleSwitch obj138;
            private global::Valdarex.WinUI.Controls.SettingsTabButton obj139;
            private global::Valdarex.WinUI.Controls.SettingsTabButton obj140;
            private global::Valdarex.WinUI.Controls.SettingsTabButton obj141;
            private global::Valdarex.WinUI.Controls.SettingsTabButton obj142;
            private global::Valdarex.WinUI.Controls.SettingsTabButton obj143;
            private global::Valdarex.WinUI.Controls.SettingsTabButton obj144;
            private global::Valdarex.WinUI.Controls.SettingsTabButton obj145;
            private global::Valdarex.WinUI.Controls.SettingsTabButton obj146;
            private global::Valdarex.WinUI.Controls.SettingsTabButton obj147;
            private global::Valdarex.WinUI.Controls.SettingsTabButton obj148;
            private global::Valdarex.WinUI.Controls.SettingsTabButton obj149;
            private SettingsPage_obj1_BindingsTracking bindingsTracking;

            private global::System.Collections.Generic.Dictionary<string, InvokeFunctionDelegate> PendingFunctionBindings = new global::System.Collections.Generic.Dictionary<string, InvokeFunctionDelegate>();

            public SettingsPage_obj1_Bindings()
            {
                this.bindingsTracking = new SettingsPage_obj1_BindingsTracking(this);
            }
        }
    }
}
