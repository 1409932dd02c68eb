#pragma warning disable 1591

namespace Valdarex.WinUI
{
    using global::Microsoft.UI.Xaml;
    using global::Microsoft.UI.Xaml.Controls;
    using global::Microsoft.UI.Xaml.Controls.Primitives;
    using global::Microsoft.UI.Xaml.Data;
    using global::Microsoft.UI.Xaml.Input;
    using global::Microsoft.UI.Xaml.Markup;
    using global::Microsoft.UI.Xaml.Media;
    using global::Microsoft.UI.Xaml.Media.Animation;
    using global::System;
    using global::System.Diagnostics.CodeAnalysis;
    
    
    /// <summary>
    /// Program
    /// </summary>
    internal static class XamlGeneratedProgram
    {
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler", "3.0.0.2608")]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        internal static void XamlGeneratedMain()
        {
            global::WinRT.ComWrappersSupport.InitializeComWrappers();
            global::Microsoft.UI.Xaml.Application.Start((p) => 
            {
                        var context = new global::Microsoft.UI.Dispatching.DispatcherQueueSynchronizationContext(global::Microsoft.UI.Dispatching.DispatcherQueue.GetForCurrentThread());
                        global::System.Threading.SynchronizationContext.SetSynchronizationContext(context);

                App.XamlGeneratedCreateApplicationInstance();
            });
        }
    }
}

#pragma warning restore 1591
