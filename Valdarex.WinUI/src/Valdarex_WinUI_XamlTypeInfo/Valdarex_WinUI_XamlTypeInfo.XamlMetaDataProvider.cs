/*
 * Serves the XAML runtime's type-metadata lookups. App's IXamlMetadataProvider methods hand off to
 * an instance of this class, and both GetXamlType overloads then forward to a single
 * XamlTypeInfoProvider, one by CLR type and one by full name.
 */
using System;
using System.CodeDom.Compiler;
using System.Diagnostics;
using WinRT;
using Windows.Foundation.Metadata;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Interop;
namespace Valdarex.WinUI.Valdarex_WinUI_XamlTypeInfo
{
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler", "3.0.0.2608")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::WinRT.WinRTRuntimeClassName("Microsoft.UI.Xaml.Markup.IXamlMetadataProvider")]
    [global::WinRT.WinRTExposedTypeAttribute(typeof(global::WinRT.Valdarex_WinUIVtableClasses.Valdarex_WinUI_Valdarex_WinUI_XamlTypeInfo_XamlMetaDataProviderWinRTTypeDetails))]
    public sealed class XamlMetaDataProvider : global::Microsoft.UI.Xaml.Markup.IXamlMetadataProvider
    {
        private global::Valdarex.WinUI.Valdarex_WinUI_XamlTypeInfo.XamlTypeInfoProvider? _provider;
        /// <summary>
        /// Created on the first lookup and cached in _provider, so every later call reuses the same
        /// instance.
        /// </summary>
        private global::Valdarex.WinUI.Valdarex_WinUI_XamlTypeInfo.XamlTypeInfoProvider Provider => _provider ?? (_provider = new global::Valdarex.WinUI.Valdarex_WinUI_XamlTypeInfo.XamlTypeInfoProvider());
        /// <summary>
        /// The WinRT attribute marks this Type overload as the default among same-arity overloads
        /// that share a name.
        /// </summary>
        [global::Windows.Foundation.Metadata.DefaultOverloadAttribute]
        public global::Microsoft.UI.Xaml.Markup.IXamlType GetXamlType(global::System.Type type)
        {
            return Provider.GetXamlTypeByType(type);
        }
        public global::Microsoft.UI.Xaml.Markup.IXamlType GetXamlType(string fullName)
        {
            return Provider.GetXamlTypeByName(fullName);
        }
        public global::Microsoft.UI.Xaml.Markup.XmlnsDefinition[] GetXmlnsDefinitions()
        {
            // Returns a new empty array on each call, so this provider declares no xmlns mappings.
            return new Microsoft.UI.Xaml.Markup.XmlnsDefinition[0];
        }
    }
}
