/*
 * Wires the settings page's markup elements to typed fields and drives the values pushed into them
 * from the page and its view model. Connect stores each element under its connection id and, for
 * editable inputs, registers a two-way listener with bindingsTracking. SetDataRoot must run before
 * Update, because Update hands dataRoot to Update_ and every lookup starts from that field. The
 * TryGet_ chain walks from the page through ViewModel to one property, reporting false whenever a
 * link is null so that callers leave their target alone. Initialize, Update and StopTracking share
 * the initialized flag, which keeps repeated Activated or Loading calls from pushing values again.
 */
using Valdarex.Ui.Core.Views.Settings;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using System;
using System.Runtime.CompilerServices;
using Windows.Foundation;
using Windows.Foundation.Collections;

namespace Valdarex.WinUI.Views
{
    public sealed partial class SettingsPage : ViewModelPage
    {

        private partial class SettingsPage_obj1_Bindings : global::Microsoft.UI.Xaml.Markup.IComponentConnector, ISettingsPage_Bindings
        {
            /// <summary>
            /// Called once per connection id with the element the markup created for it; the switch
            /// stores that element in the matching objN field so later setters, such as the one
            /// writing obj3's visibility, can reach it.
            /// </summary>
            public void Connect(int connectionId, object target)
            {
                // Each case casts the target to the exact control type declared for that id, so
                // the field type and the markup element must agree for every id listed here.
                switch(connectionId)
                {
                    // Ids with no case, such as 1, 2, 6, 7, 17, 32 to 37, 40 to 44, 77, 78 and 89,
                    // fall through here and are not kept in any field.
                    default:
                        break;
                    case 3:
                        // obj3 is the element whose Visibility
                        // Invoke_M_VisibleUnlessOwnScroll_971279533 sets, so this case must run
                        // before that method can take effect.
                        this.obj3 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ScrollViewer>(target);
                        break;
                    case 4:
                        this.obj4 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Grid>(target);
                        break;
                    case 5:
                        this.obj5 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Grid>(target);
                        break;
                    case 8:
                        this.obj8 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Border>(target);
                        break;
                    case 9:
                        this.obj9 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Border>(target);
                        break;
                    case 10:
                        this.obj10 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.StackPanel>(target);
                        break;
                    case 11:
                        this.obj11 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Grid>(target);
                        break;
                    case 12:
                        this.obj12 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Border>(target);
                        break;
                    case 13:
                        this.obj13 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Border>(target);
                        break;
                    case 14:
                        this.obj14 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Border>(target);
                        break;
                    case 15:
                        this.obj15 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Border>(target);
                        break;
                    case 16:
                        this.obj16 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Grid>(target);
                        break;
                    case 18:
                        this.obj18 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                        break;
                    case 19:
                        // Text inputs like this one are followed by a two-way listener call; the
                        // field is assigned first because the listener registration is handed the
                        // stored field, not the raw target.
                        this.obj19 = global::WinRT.CastExtensions.As<global::Valdarex.WinUI.Controls.FormTextBox>(target);
                        // Registering here lets the tracker watch this box for edits; SetDataRoot
                        // and StopTracking both call ReleaseAllListeners, which clears what these
                        // registrations set up.
                        this.bindingsTracking.RegisterTwoWayListener_19(this.obj19);
                        break;
                    case 20:
                        this.obj20 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                        break;
                    case 21:
                        this.obj21 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.StackPanel>(target);
                        break;
                    case 22:
                        this.obj22 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                        break;
                    case 23:
                        this.obj23 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ProgressBar>(target);
                        break;
                    case 24:
                        this.obj24 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                        break;
                    case 25:
                        this.obj25 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                        break;
                    case 26:
                        this.obj26 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                        break;
                    case 27:
                        this.obj27 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                        break;
                    case 28:
                        this.obj28 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                        break;
                    case 29:
                        this.obj29 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ItemsControl>(target);
                        break;
                    case 30:
                        this.obj30 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                        break;
                    case 31:
                        this.obj31 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                        break;
                    case 38:
                        this.obj38 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                        break;
                    case 39:
                        this.obj39 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                        break;
                    case 45:
                        // KeyValueRow elements (45 to 47, 56 to 58, 70, 79) are stored without a
                        // listener, so any value they show only flows from the view model toward
                        // the row.
                        this.obj45 = global::WinRT.CastExtensions.As<global::Valdarex.WinUI.Controls.KeyValueRow>(target);
                        break;
                    case 46:
                        this.obj46 = global::WinRT.CastExtensions.As<global::Valdarex.WinUI.Controls.KeyValueRow>(target);
                        break;
                    case 47:
                        this.obj47 = global::WinRT.CastExtensions.As<global::Valdarex.WinUI.Controls.KeyValueRow>(target);
                        break;
                    case 48:
                        this.obj48 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                        break;
                    case 49:
                        // The password boxes at ids 49, 50, 51 and 65 are all given two-way
                        // listeners, like the text boxes.
                        this.obj49 = global::WinRT.CastExtensions.As<global::Valdarex.WinUI.Controls.FormPasswordBox>(target);
                        this.bindingsTracking.RegisterTwoWayListener_49(this.obj49);
                        break;
                    case 50:
                        this.obj50 = global::WinRT.CastExtensions.As<global::Valdarex.WinUI.Controls.FormPasswordBox>(target);
                        this.bindingsTracking.RegisterTwoWayListener_50(this.obj50);
                        break;
                    case 51:
                        this.obj51 = global::WinRT.CastExtensions.As<global::Valdarex.WinUI.Controls.FormPasswordBox>(target);
                        this.bindingsTracking.RegisterTwoWayListener_51(this.obj51);
                        break;
                    case 52:
                        // FormErrorBanner at ids 52 and 117 is stored without a listener.
                        this.obj52 = global::WinRT.CastExtensions.As<global::Valdarex.WinUI.Controls.FormErrorBanner>(target);
                        break;
                    case 53:
                        this.obj53 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                        break;
                    case 54:
                        this.obj54 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                        break;
                    case 55:
                        this.obj55 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Grid>(target);
                        break;
                    case 56:
                        this.obj56 = global::WinRT.CastExtensions.As<global::Valdarex.WinUI.Controls.KeyValueRow>(target);
                        break;
                    case 57:
                        this.obj57 = global::WinRT.CastExtensions.As<global::Valdarex.WinUI.Controls.KeyValueRow>(target);
                        break;
                    case 58:
                        this.obj58 = global::WinRT.CastExtensions.As<global::Valdarex.WinUI.Controls.KeyValueRow>(target);
                        break;
                    case 59:
                        this.obj59 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.StackPanel>(target);
                        break;
                    case 60:
                        this.obj60 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.StackPanel>(target);
                        break;
                    case 61:
                        this.obj61 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.StackPanel>(target);
                        break;
                    case 62:
                        this.obj62 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                        break;
                    case 63:
                        this.obj63 = global::WinRT.CastExtensions.As<global::Valdarex.WinUI.Controls.FormTextBox>(target);
                        this.bindingsTracking.RegisterTwoWayListener_63(this.obj63);
                        break;
                    case 64:
                        this.obj64 = global::WinRT.CastExtensions.As<global::Valdarex.WinUI.Controls.FormTextBox>(target);
                        this.bindingsTracking.RegisterTwoWayListener_64(this.obj64);
                        break;
                    case 65:
                        this.obj65 = global::WinRT.CastExtensions.As<global::Valdarex.WinUI.Controls.FormPasswordBox>(target);
                        this.bindingsTracking.RegisterTwoWayListener_65(this.obj65);
                        break;
                    case 66:
                        this.obj66 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                        break;
                    case 67:
                        this.obj67 = global::WinRT.CastExtensions.As<global::Valdarex.WinUI.Controls.FormTextBox>(target);
                        this.bindingsTracking.RegisterTwoWayListener_67(this.obj67);
                        break;
                    case 68:
                        this.obj68 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                        break;
                    case 69:
                        this.obj69 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                        break;
                    case 70:
                        this.obj70 = global::WinRT.CastExtensions.As<global::Valdarex.WinUI.Controls.KeyValueRow>(target);
                        break;
                    case 71:
                        this.obj71 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                        break;
                    case 72:
                        this.obj72 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                        break;
                    case 73:
                        this.obj73 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ProgressRing>(target);
                        break;
                    case 74:
                        this.obj74 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                        break;
                    case 75:
                        this.obj75 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ItemsControl>(target);
                        break;
                    case 76:
                        this.obj76 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                        break;
                    case 79:
                        this.obj79 = global::WinRT.CastExtensions.As<global::Valdarex.WinUI.Controls.KeyValueRow>(target);
                        break;
                    case 80:
                        this.obj80 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                        break;
                    case 81:
                        this.obj81 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Border>(target);
                        break;
                    case 82:
                        this.obj82 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Border>(target);
                        break;
                    case 83:
                        this.obj83 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                        break;
                    case 84:
                        // Ids 84 and 86 are Run elements inside text blocks, not controls, so they
                        // are cast to the Documents type rather than to anything under Controls.
                        this.obj84 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Documents.Run>(target);
                        break;
                    case 85:
                        this.obj85 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                        break;
                    case 86:
                        this.obj86 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Documents.Run>(target);
                        break;
                    case 87:
                        this.obj87 = global::WinRT.CastExtensions.As<global::Valdarex.WinUI.Controls.FormTextBox>(target);
                        this.bindingsTracking.RegisterTwoWayListener_87(this.obj87);
                        break;
                    case 88:
                        this.obj88 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.StackPanel>(target);
                        break;
                    case 90:
                        // FormComboBox elements (90 to 92, 105, 116, 119, 120, 122, 125, 127, 128,
                        // 132) get no two-way listener in this method, unlike the FormTextBox and
                        // FormPasswordBox cases.
                        this.obj90 = global::WinRT.CastExtensions.As<global::Valdarex.WinUI.Controls.FormComboBox>(target);
                        break;
                    case 91:
                        this.obj91 = global::WinRT.CastExtensions.As<global::Valdarex.WinUI.Controls.FormComboBox>(target);
                        break;
                    case 92:
                        this.obj92 = global::WinRT.CastExtensions.As<global::Valdarex.WinUI.Controls.FormComboBox>(target);
                        break;
                    case 93:
                        // SaveStatusRow appears at ids 93, 118, 129 and 137 and is only stored.
                        this.obj93 = global::WinRT.CastExtensions.As<global::Valdarex.WinUI.Controls.SaveStatusRow>(target);
                        break;
                    case 94:
                        this.obj94 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                        break;
                    case 95:
                        this.obj95 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                        break;
                    case 96:
                        this.obj96 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                        break;
                    case 97:
                        this.obj97 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                        break;
                    case 98:
                        this.obj98 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                        break;
                    case 99:
                        // The two Image elements at 99 and 100 are plain fields; the getter
                        // TryGet_ViewModel_BusinessIconPreview returns an object, so whatever
                        // reaches an image source is not type-checked here.
                        this.obj99 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Image>(target);
                        break;
                    case 100:
                        this.obj100 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Image>(target);
                        break;
                    case 101:
                        this.obj101 = global::WinRT.CastExtensions.As<global::Valdarex.WinUI.Controls.FormTextBox>(target);
                        this.bindingsTracking.RegisterTwoWayListener_101(this.obj101);
                        break;
                    case 102:
                        this.obj102 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                        break;
                    case 103:
                        this.obj103 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Border>(target);
                        break;
                    case 104:
                        this.obj104 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Border>(target);
                        break;
                    case 105:
                        this.obj105 = global::WinRT.CastExtensions.As<global::Valdarex.WinUI.Controls.FormComboBox>(target);
                        break;
                    case 106:
                        this.obj106 = global::WinRT.CastExtensions.As<global::Valdarex.WinUI.Controls.FormTextBox>(target);
                        this.bindingsTracking.RegisterTwoWayListener_106(this.obj106);
                        break;
                    case 107:
                        this.obj107 = global::WinRT.CastExtensions.As<global::Valdarex.WinUI.Controls.FormTextBox>(target);
                        this.bindingsTracking.RegisterTwoWayListener_107(this.obj107);
                        break;
                    case 108:
                        this.obj108 = global::WinRT.CastExtensions.As<global::Valdarex.WinUI.Controls.FormTextBox>(target);
                        this.bindingsTracking.RegisterTwoWayListener_108(this.obj108);
                        break;
                    case 109:
                        this.obj109 = global::WinRT.CastExtensions.As<global::Valdarex.WinUI.Controls.FormTextBox>(target);
                        this.bindingsTracking.RegisterTwoWayListener_109(this.obj109);
                        break;
                    case 110:
                        this.obj110 = global::WinRT.CastExtensions.As<global::Valdarex.WinUI.Controls.FormTextBox>(target);
                        this.bindingsTracking.RegisterTwoWayListener_110(this.obj110);
                        break;
                    case 111:
                        this.obj111 = global::WinRT.CastExtensions.As<global::Valdarex.WinUI.Controls.FormTextBox>(target);
                        this.bindingsTracking.RegisterTwoWayListener_111(this.obj111);
                        break;
                    case 112:
                        this.obj112 = global::WinRT.CastExtensions.As<global::Valdarex.WinUI.Controls.FormTextBox>(target);
                        this.bindingsTracking.RegisterTwoWayListener_112(this.obj112);
                        break;
                    case 113:
                        this.obj113 = global::WinRT.CastExtensions.As<global::Valdarex.WinUI.Controls.FormTextBox>(target);
                        this.bindingsTracking.RegisterTwoWayListener_113(this.obj113);
                        break;
                    case 114:
                        this.obj114 = global::WinRT.CastExtensions.As<global::Valdarex.WinUI.Controls.FormTextBox>(target);
                        this.bindingsTracking.RegisterTwoWayListener_114(this.obj114);
                        break;
                    case 115:
                        // The CheckBox at 115 is the only CheckBox and still takes a two-way
                        // listener, so its checked state is tracked the same way as text input.
                        this.obj115 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.CheckBox>(target);
                        this.bindingsTracking.RegisterTwoWayListener_115(this.obj115);
                        break;
                    case 116:
                        this.obj116 = global::WinRT.CastExtensions.As<global::Valdarex.WinUI.Controls.FormComboBox>(target);
                        break;
                    case 117:
                        this.obj117 = global::WinRT.CastExtensions.As<global::Valdarex.WinUI.Controls.FormErrorBanner>(target);
                        break;
                    case 118:
                        this.obj118 = global::WinRT.CastExtensions.As<global::Valdarex.WinUI.Controls.SaveStatusRow>(target);
                        break;
                    case 119:
                        this.obj119 = global::WinRT.CastExtensions.As<global::Valdarex.WinUI.Controls.FormComboBox>(target);
                        break;
                    case 120:
                        this.obj120 = global::WinRT.CastExtensions.As<global::Valdarex.WinUI.Controls.FormComboBox>(target);
                        break;
                    case 121:
                        this.obj121 = global::WinRT.CastExtensions.As<global::Valdarex.WinUI.Controls.FormTextBox>(target);
                        this.bindingsTracking.RegisterTwoWayListener_121(this.obj121);
                        break;
                    case 122:
                        this.obj122 = global::WinRT.CastExtensions.As<global::Valdarex.WinUI.Controls.FormComboBox>(target);
                        break;
                    case 123:
                        this.obj123 = global::WinRT.CastExtensions.As<global::Valdarex.WinUI.Controls.FormTextBox>(target);
                        this.bindingsTracking.RegisterTwoWayListener_123(this.obj123);
                        break;
                    case 124:
                        this.obj124 = global::WinRT.CastExtensions.As<global::Valdarex.WinUI.Controls.FormTextBox>(target);
                        this.bindingsTracking.RegisterTwoWayListener_124(this.obj124);
                        break;
                    case 125:
                        this.obj125 = global::WinRT.CastExtensions.As<global::Valdarex.WinUI.Controls.FormComboBox>(target);
                        break;
                    case 126:
                        this.obj126 = global::WinRT.CastExtensions.As<global::Valdarex.WinUI.Controls.FormTextBox>(target);
                        this.bindingsTracking.RegisterTwoWayListener_126(this.obj126);
                        break;
                    case 127:
                        this.obj127 = global::WinRT.CastExtensions.As<global::Valdarex.WinUI.Controls.FormComboBox>(target);
                        break;
                    case 128:
                        this.obj128 = global::WinRT.CastExtensions.As<global::Valdarex.WinUI.Controls.FormComboBox>(target);
                        break;
                    case 129:
                        this.obj129 = global::WinRT.CastExtensions.As<global::Valdarex.WinUI.Controls.SaveStatusRow>(target);
                        break;
                    case 130:
                        this.obj130 = global::WinRT.CastExtensions.As<global::Valdarex.WinUI.Controls.FormTextBox>(target);
                        this.bindingsTracking.RegisterTwoWayListener_130(this.obj130);
                        break;
                    case 131:
                        this.obj131 = global::WinRT.CastExtensions.As<global::Valdarex.WinUI.Controls.FormTextBox>(target);
                        this.bindingsTracking.RegisterTwoWayListener_131(this.obj131);
                        break;
                    case 132:
                        this.obj132 = global::WinRT.CastExtensions.As<global::Valdarex.WinUI.Controls.FormComboBox>(target);
                        break;
                    case 133:
                        // ToggleSwitch elements at 133, 134, 135 and 138 each register a listener,
                        // so toggling any of them is observed by bindingsTracking.
                        this.obj133 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ToggleSwitch>(target);
                        this.bindingsTracking.RegisterTwoWayListener_133(this.obj133);
                        break;
                    case 134:
                        this.obj134 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ToggleSwitch>(target);
                        this.bindingsTracking.RegisterTwoWayListener_134(this.obj134);
                        break;
                    case 135:
                        this.obj135 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ToggleSwitch>(target);
                        this.bindingsTracking.RegisterTwoWayListener_135(this.obj135);
                        break;
                    case 136:
                        this.obj136 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.StackPanel>(target);
                        break;
                    case 137:
                        this.obj137 = global::WinRT.CastExtensions.As<global::Valdarex.WinUI.Controls.SaveStatusRow>(target);
                        break;
                    case 138:
                        this.obj138 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ToggleSwitch>(target);
                        this.bindingsTracking.RegisterTwoWayListener_138(this.obj138);
                        break;
                    case 139:
                        // Ids 139 to 149 are eleven SettingsTabButton elements, stored without any
                        // listener or setter in this method.
                        this.obj139 = global::WinRT.CastExtensions.As<global::Valdarex.WinUI.Controls.SettingsTabButton>(target);
                        break;
                    case 140:
                        this.obj140 = global::WinRT.CastExtensions.As<global::Valdarex.WinUI.Controls.SettingsTabButton>(target);
                        break;
                    case 141:
                        this.obj141 = global::WinRT.CastExtensions.As<global::Valdarex.WinUI.Controls.SettingsTabButton>(target);
                        break;
                    case 142:
                        this.obj142 = global::WinRT.CastExtensions.As<global::Valdarex.WinUI.Controls.SettingsTabButton>(target);
                        break;
                    case 143:
                        this.obj143 = global::WinRT.CastExtensions.As<global::Valdarex.WinUI.Controls.SettingsTabButton>(target);
                        break;
                    case 144:
                        this.obj144 = global::WinRT.CastExtensions.As<global::Valdarex.WinUI.Controls.SettingsTabButton>(target);
                        break;
                    case 145:
                        this.obj145 = global::WinRT.CastExtensions.As<global::Valdarex.WinUI.Controls.SettingsTabButton>(target);
                        break;
                    case 146:
                        this.obj146 = global::WinRT.CastExtensions.As<global::Valdarex.WinUI.Controls.SettingsTabButton>(target);
                        break;
                    case 147:
                        this.obj147 = global::WinRT.CastExtensions.As<global::Valdarex.WinUI.Controls.SettingsTabButton>(target);
                        break;
                    case 148:
                        this.obj148 = global::WinRT.CastExtensions.As<global::Valdarex.WinUI.Controls.SettingsTabButton>(target);
                        break;
                    case 149:
                        this.obj149 = global::WinRT.CastExtensions.As<global::Valdarex.WinUI.Controls.SettingsTabButton>(target);
                        break;
                }
            }

            /// <summary>
            /// Returns null for every connection id, whatever the target, so no element on this
            /// page supplies a nested connector of its own.
            /// </summary>
            [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2608")]
            [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
            public global::Microsoft.UI.Xaml.Markup.IComponentConnector GetBindingConnector(int connectionId, object target)
            {
                // Both parameters are ignored; the null local is returned as is.
                global::Microsoft.UI.Xaml.Markup.IComponentConnector returnValue = null;
                return returnValue;
            }

            /// <summary>
            /// Entry point shared by Activated and Loading; only the first call after construction
            /// or after StopTracking does any work, because Update sets initialized.
            /// </summary>
            public void Initialize()
            {
                // Guards against pushing every value twice when both the window activation and the
                // loading event arrive.
                if (!this.initialized)
                {
                    // Update, not Update_, is called so the flag is set in one place.
                    this.Update();
                }
            }
            
            /// <summary>
            /// Pushes all current values from dataRoot into the stored elements and marks the
            /// bindings live; unlike Initialize it always runs, so calling it directly forces a
            /// full refresh.
            /// </summary>
            public void Update()
            {
                // NOT_PHASED is passed as the phase, which satisfies the phase test in
                // Invoke_M_VisibleUnlessOwnScroll_971279533 and so lets that setter run during a
                // full update.
                this.Update_(this.dataRoot, NOT_PHASED);
                // Set only after Update_ returns; if Update_ throws, initialized stays false and
                // the next Initialize tries again.
                this.initialized = true;
            }

            /// <summary>
            /// Detaches from the elements' change events and clears the flag, so the next Activated
            /// or Loading call pushes all values afresh.
            /// </summary>
            public void StopTracking()
            {
                // Releasing listeners first means no edit can reach the view model while the page
                // is considered stopped.
                this.bindingsTracking.ReleaseAllListeners();
                // With the flag false, Initialize will call Update again rather than returning
                // early.
                this.initialized = false;
            }

            /// <summary>
            /// Any id passed here ends in an exception, since this binding set has no element it
            /// can detach on unload.
            /// </summary>
            public void DisconnectUnloadedObject(int connectionId)
            {
                // Callers get an ArgumentException for every connection id, including ids stored
                // by Connect.
                throw new global::System.ArgumentException("No unloadable elements to disconnect.");
            }
            
            /// <summary>
            /// Replaces the page that every TryGet_ lookup starts from; returns true when a new
            /// root was stored and false for null.
            /// </summary>
            public bool SetDataRoot(object newDataRoot)
            {
                // Listeners are released before the root changes, on both the null and non-null
                // paths, so edits cannot be written back against the previous root.
                this.bindingsTracking.ReleaseAllListeners();
                // A null root is rejected without touching dataRoot, so the old page stays in
                // place for later lookups even though its listeners are gone.
                if (newDataRoot != null)
                {
                    // The object is cast to SettingsPage because TryGet_ and the visibility call
                    // in Invoke_M_VisibleUnlessOwnScroll_971279533 use members of that page.
                    this.dataRoot = global::WinRT.CastExtensions.As<global::Valdarex.WinUI.Views.SettingsPage>(newDataRoot);
                    // Returning true does not push any values; Update or Initialize must still run
                    // for the elements to change.
                    return true;
                }
                // Example: SetDataRoot(null) returns false, dataRoot keeps its previous page, and
                // initialized is left as it was.
                return false;
            }

            /// <summary>
            /// Both event arguments are ignored; window activation only triggers the one-time
            /// Initialize.
            /// </summary>
            public void Activated(object obj, global::Microsoft.UI.Xaml.WindowActivatedEventArgs data)
            {
                // Repeated activations do nothing while initialized is true.
                this.Initialize();
            }

            /// <summary>
            /// Source and data are unused; loading the element also only triggers Initialize.
            /// </summary>
            public void Loading(global::Microsoft.UI.Xaml.FrameworkElement src, object data)
            {
                // If Activated already ran, this call returns at once through the flag check in
                // Initialize.
                this.Initialize();
            }

            /// <summary>
            /// Reads IsAuditoriaTab from the view model and reports false instead of a value when
            /// the page or its view model is null, letting the caller tell "no data" apart from a
            /// real false.
            /// </summary>
            private bool TryGet_ViewModel_IsAuditoriaTab(out bool val)
            {
                global::Valdarex.Ui.Core.Views.Settings.SettingsViewModel data;
                // The data != null test covers a page whose ViewModel property is null, which
                // TryGet_ViewModel still reports as found.
                if (this.TryGet_ViewModel(out data) && data != null) {
                    // The lambda reads the single property; the cast to bool only restates its
                    // type.
                    val = (bool)((global::System.Func<global::Valdarex.Ui.Core.Views.Settings.SettingsViewModel, bool>)((data) => { return data.IsAuditoriaTab; }))(data);
                    return true;
                }
                // Example: with ViewModel null, val is false and the method returns false, so
                // Invoke_M_VisibleUnlessOwnScroll_971279533 stops before computing any visibility.
                val = default(bool);
                return false;
            }

            /// <summary>
            /// Middle link of every chain: gets the page from TryGet_ and reads its ViewModel,
            /// returning true even when that ViewModel is null, so each caller repeats its own null
            /// check.
            /// </summary>
            private bool TryGet_ViewModel(out global::Valdarex.Ui.Core.Views.Settings.SettingsViewModel val)
            {
                global::Valdarex.WinUI.Views.SettingsPage data;
                // Comparing against default(Page) is a null check on the page; TryGet_ always
                // succeeds, so this comparison is the only thing that can make the lookup fail
                // here.
                if (this.TryGet_(out data) && data != default(global::Microsoft.UI.Xaml.Controls.Page)) {
                    // The value returned here is whatever the page's ViewModel property holds at
                    // the moment of the call; nothing is cached between lookups.
                    val = (global::Valdarex.Ui.Core.Views.Settings.SettingsViewModel)((global::System.Func<global::Valdarex.WinUI.Views.SettingsPage, global::Valdarex.Ui.Core.Views.Settings.SettingsViewModel>)((data) => { return data.ViewModel; }))(data);
                    return true;
                }
                // A null page yields a null view model and false, which ends every longer chain
                // that starts here.
                val = default(global::Valdarex.Ui.Core.Views.Settings.SettingsViewModel);
                return false;
            }

            /// <summary>
            /// Root of all lookups: hands back dataRoot and always reports success, even when
            /// SetDataRoot has never stored a page and the field is still null.
            /// </summary>
            private bool TryGet_(out global::Valdarex.WinUI.Views.SettingsPage val)
            {
                // No cast or check is made here; the null test happens one level up in
                // TryGet_ViewModel.
                val = this.dataRoot;
                return true;
            }

            /// <summary>
            /// Same shape as the Auditoria lookup but for IsUsuariosTab; it is the second input to
            /// the visibility choice in Invoke_M_VisibleUnlessOwnScroll_971279533.
            /// </summary>
            private bool TryGet_ViewModel_IsUsuariosTab(out bool val)
            {
                global::Valdarex.Ui.Core.Views.Settings.SettingsViewModel data;
                if (this.TryGet_ViewModel(out data) && data != null) {
                    val = (bool)((global::System.Func<global::Valdarex.Ui.Core.Views.Settings.SettingsViewModel, bool>)((data) => { return data.IsUsuariosTab; }))(data);
                    return true;
                }
                // A missing view model gives false for both value and result, never a guessed tab
                // state.
                val = default(bool);
                return false;
            }

            /// <summary>
            /// Two levels deep: it needs both the view model and its Updates object, and either
            /// being null makes it report false with a null string.
            /// </summary>
            private bool TryGet_ViewModel_Updates_Status(out string val)
            {
                global::Valdarex.Ui.Core.Views.Settings.UpdatesViewModel data;
                // data here is the UpdatesViewModel returned by TryGet_ViewModel_Updates, checked
                // for null before Status is read.
                if (this.TryGet_ViewModel_Updates(out data) && data != null) {
                    val = (string)((global::System.Func<global::Valdarex.Ui.Core.Views.Settings.UpdatesViewModel, string>)((data) => { return data.Status; }))(data);
                    return true;
                }
                // A Status that is itself null still returns true; only a broken chain returns
                // false.
                val = default(string);
                return false;
            }

            /// <summary>
            /// Reads the Updates child of the view model; a null Updates is returned with true,
            /// which is why TryGet_ViewModel_Updates_Status checks it again.
            /// </summary>
            private bool TryGet_ViewModel_Updates(out global::Valdarex.Ui.Core.Views.Settings.UpdatesViewModel val)
            {
                global::Valdarex.Ui.Core.Views.Settings.SettingsViewModel data;
                if (this.TryGet_ViewModel(out data) && data != null) {
                    val = (global::Valdarex.Ui.Core.Views.Settings.UpdatesViewModel)((global::System.Func<global::Valdarex.Ui.Core.Views.Settings.SettingsViewModel, global::Valdarex.Ui.Core.Views.Settings.UpdatesViewModel>)((data) => { return data.Updates; }))(data);
                    return true;
                }
                val = default(global::Valdarex.Ui.Core.Views.Settings.UpdatesViewModel);
                return false;
            }

            /// <summary>
            /// Reads BackupStatus straight from the view model; only a null page or view model
            /// makes it fail.
            /// </summary>
            private bool TryGet_ViewModel_BackupStatus(out string val)
            {
                global::Valdarex.Ui.Core.Views.Settings.SettingsViewModel data;
                if (this.TryGet_ViewModel(out data) && data != null) {
                    val = (string)((global::System.Func<global::Valdarex.Ui.Core.Views.Settings.SettingsViewModel, string>)((data) => { return data.BackupStatus; }))(data);
                    return true;
                }
                val = default(string);
                return false;
            }

            /// <summary>
            /// Walks page, view model and Backups collection to the collection's Count; a null
            /// collection reports false rather than a count of zero.
            /// </summary>
            private bool TryGet_ViewModel_Backups_Count(out int val)
            {
                global::System.Collections.ObjectModel.ObservableCollection<global::Valdarex.Ui.Core.Views.Settings.BackupRow> data;
                // Example: an empty collection gives val 0 and true, while a null Backups gives
                // val 0 and false, so callers can treat the two cases differently.
                if (this.TryGet_ViewModel_Backups(out data) && data != null) {
                    val = (int)((global::System.Func<global::System.Collections.ObjectModel.ObservableCollection<global::Valdarex.Ui.Core.Views.Settings.BackupRow>, int>)((data) => { return data.Count; }))(data);
                    return true;
                }
                val = default(int);
                return false;
            }

            /// <summary>
            /// Returns the Backups collection object itself, not a copy of its rows, so Count read
            /// later reflects rows added after this call.
            /// </summary>
            private bool TryGet_ViewModel_Backups(out global::System.Collections.ObjectModel.ObservableCollection<global::Valdarex.Ui.Core.Views.Settings.BackupRow> val)
            {
                global::Valdarex.Ui.Core.Views.Settings.SettingsViewModel data;
                if (this.TryGet_ViewModel(out data) && data != null) {
                    val = (global::System.Collections.ObjectModel.ObservableCollection<global::Valdarex.Ui.Core.Views.Settings.BackupRow>)((global::System.Func<global::Valdarex.Ui.Core.Views.Settings.SettingsViewModel, global::System.Collections.ObjectModel.ObservableCollection<global::Valdarex.Ui.Core.Views.Settings.BackupRow>>)((data) => { return data.Backups; }))(data);
                    return true;
                }
                val = default(global::System.Collections.ObjectModel.ObservableCollection<global::Valdarex.Ui.Core.Views.Settings.BackupRow>);
                return false;
            }

            /// <summary>
            /// DiagnosticsStatus is read only when the page and view model exist; otherwise the
            /// string stays null and the result is false.
            /// </summary>
            private bool TryGet_ViewModel_DiagnosticsStatus(out string val)
            {
                global::Valdarex.Ui.Core.Views.Settings.SettingsViewModel data;
                if (this.TryGet_ViewModel(out data) && data != null) {
                    val = (string)((global::System.Func<global::Valdarex.Ui.Core.Views.Settings.SettingsViewModel, string>)((data) => { return data.DiagnosticsStatus; }))(data);
                    return true;
                }
                val = default(string);
                return false;
            }

            /// <summary>
            /// Returns IsConnected; like the other flag getters, a missing view model gives false
            /// with a false result, not a disconnected state.
            /// </summary>
            private bool TryGet_ViewModel_IsConnected(out bool val)
            {
                global::Valdarex.Ui.Core.Views.Settings.SettingsViewModel data;
                if (this.TryGet_ViewModel(out data) && data != null) {
                    val = (bool)((global::System.Func<global::Valdarex.Ui.Core.Views.Settings.SettingsViewModel, bool>)((data) => { return data.IsConnected; }))(data);
                    return true;
                }
                val = default(bool);
                return false;
            }

            /// <summary>
            /// Reads IsLocalMode from the view model through the same null-checked path.
            /// </summary>
            private bool TryGet_ViewModel_IsLocalMode(out bool val)
            {
                global::Valdarex.Ui.Core.Views.Settings.SettingsViewModel data;
                if (this.TryGet_ViewModel(out data) && data != null) {
                    val = (bool)((global::System.Func<global::Valdarex.Ui.Core.Views.Settings.SettingsViewModel, bool>)((data) => { return data.IsLocalMode; }))(data);
                    return true;
                }
                val = default(bool);
                return false;
            }

            /// <summary>
            /// Reads NeedsReauthorization; the value is taken fresh at each call, so its order
            /// relative to other reads in an update follows the order of the calls.
            /// </summary>
            private bool TryGet_ViewModel_NeedsReauthorization(out bool val)
            {
                global::Valdarex.Ui.Core.Views.Settings.SettingsViewModel data;
                if (this.TryGet_ViewModel(out data) && data != null) {
                    val = (bool)((global::System.Func<global::Valdarex.Ui.Core.Views.Settings.SettingsViewModel, bool>)((data) => { return data.NeedsReauthorization; }))(data);
                    return true;
                }
                val = default(bool);
                return false;
            }

            /// <summary>
            /// Reads HasConnectBlockedReason under the same two null checks as the other flag
            /// getters.
            /// </summary>
            private bool TryGet_ViewModel_HasConnectBlockedReason(out bool val)
            {
                global::Valdarex.Ui.Core.Views.Settings.SettingsViewModel data;
                if (this.TryGet_ViewModel(out data) && data != null) {
                    val = (bool)((global::System.Func<global::Valdarex.Ui.Core.Views.Settings.SettingsViewModel, bool>)((data) => { return data.HasConnectBlockedReason; }))(data);
                    return true;
                }
                val = default(bool);
                return false;
            }

            /// <summary>
            /// Reads IsVerifying; false from the method means the chain broke, false in val alone
            /// means the view model reported false.
            /// </summary>
            private bool TryGet_ViewModel_IsVerifying(out bool val)
            {
                global::Valdarex.Ui.Core.Views.Settings.SettingsViewModel data;
                if (this.TryGet_ViewModel(out data) && data != null) {
                    val = (bool)((global::System.Func<global::Valdarex.Ui.Core.Views.Settings.SettingsViewModel, bool>)((data) => { return data.IsVerifying; }))(data);
                    return true;
                }
                val = default(bool);
                return false;
            }

            /// <summary>
            /// Reads HasVerifyResult from the view model, failing only when the page or view model
            /// is null.
            /// </summary>
            private bool TryGet_ViewModel_HasVerifyResult(out bool val)
            {
                global::Valdarex.Ui.Core.Views.Settings.SettingsViewModel data;
                if (this.TryGet_ViewModel(out data) && data != null) {
                    val = (bool)((global::System.Func<global::Valdarex.Ui.Core.Views.Settings.SettingsViewModel, bool>)((data) => { return data.HasVerifyResult; }))(data);
                    return true;
                }
                val = default(bool);
                return false;
            }

            /// <summary>
            /// Reads HasVerifyDetails through the same path; no combination with HasVerifyResult is
            /// done here.
            /// </summary>
            private bool TryGet_ViewModel_HasVerifyDetails(out bool val)
            {
                global::Valdarex.Ui.Core.Views.Settings.SettingsViewModel data;
                if (this.TryGet_ViewModel(out data) && data != null) {
                    val = (bool)((global::System.Func<global::Valdarex.Ui.Core.Views.Settings.SettingsViewModel, bool>)((data) => { return data.HasVerifyDetails; }))(data);
                    return true;
                }
                val = default(bool);
                return false;
            }

            /// <summary>
            /// Reads IsSyncing; each flag getter walks the whole chain from dataRoot again, so no
            /// state is shared between them.
            /// </summary>
            private bool TryGet_ViewModel_IsSyncing(out bool val)
            {
                global::Valdarex.Ui.Core.Views.Settings.SettingsViewModel data;
                if (this.TryGet_ViewModel(out data) && data != null) {
                    val = (bool)((global::System.Func<global::Valdarex.Ui.Core.Views.Settings.SettingsViewModel, bool>)((data) => { return data.IsSyncing; }))(data);
                    return true;
                }
                val = default(bool);
                return false;
            }

            /// <summary>
            /// Reads HasInstanceName with the standard page and view model checks.
            /// </summary>
            private bool TryGet_ViewModel_HasInstanceName(out bool val)
            {
                global::Valdarex.Ui.Core.Views.Settings.SettingsViewModel data;
                if (this.TryGet_ViewModel(out data) && data != null) {
                    val = (bool)((global::System.Func<global::Valdarex.Ui.Core.Views.Settings.SettingsViewModel, bool>)((data) => { return data.HasInstanceName; }))(data);
                    return true;
                }
                val = default(bool);
                return false;
            }

            /// <summary>
            /// Reads HasCustomBusinessIcon the same way as the other view model flags.
            /// </summary>
            private bool TryGet_ViewModel_HasCustomBusinessIcon(out bool val)
            {
                global::Valdarex.Ui.Core.Views.Settings.SettingsViewModel data;
                if (this.TryGet_ViewModel(out data) && data != null) {
                    val = (bool)((global::System.Func<global::Valdarex.Ui.Core.Views.Settings.SettingsViewModel, bool>)((data) => { return data.HasCustomBusinessIcon; }))(data);
                    return true;
                }
                val = default(bool);
                return false;
            }

            /// <summary>
            /// Returns BusinessIconPreview typed only as object; any shape of value the view model
            /// holds passes through unchanged, including null with a true result.
            /// </summary>
            private bool TryGet_ViewModel_BusinessIconPreview(out object val)
            {
                global::Valdarex.Ui.Core.Views.Settings.SettingsViewModel data;
                if (this.TryGet_ViewModel(out data) && data != null) {
                    val = (object)((global::System.Func<global::Valdarex.Ui.Core.Views.Settings.SettingsViewModel, object>)((data) => { return data.BusinessIconPreview; }))(data);
                    return true;
                }
                val = default(object);
                return false;
            }

            /// <summary>
            /// Reads HasInstanceNameError through the page and view model, defaulting to false when
            /// either is null.
            /// </summary>
            private bool TryGet_ViewModel_HasInstanceNameError(out bool val)
            {
                global::Valdarex.Ui.Core.Views.Settings.SettingsViewModel data;
                if (this.TryGet_ViewModel(out data) && data != null) {
                    val = (bool)((global::System.Func<global::Valdarex.Ui.Core.Views.Settings.SettingsViewModel, bool>)((data) => { return data.HasInstanceNameError; }))(data);
                    return true;
                }
                val = default(bool);
                return false;
            }

            /// <summary>
            /// Reads HasSettingsManage; a failed chain and a false property give the same val, so
            /// only the return value separates them.
            /// </summary>
            private bool TryGet_ViewModel_HasSettingsManage(out bool val)
            {
                global::Valdarex.Ui.Core.Views.Settings.SettingsViewModel data;
                if (this.TryGet_ViewModel(out data) && data != null) {
                    val = (bool)((global::System.Func<global::Valdarex.Ui.Core.Views.Settings.SettingsViewModel, bool>)((data) => { return data.HasSettingsManage; }))(data);
                    return true;
                }
                val = default(bool);
                return false;
            }

            /// <summary>
            /// Reads CanUseOrdersSwitch from the view model with the usual two null checks.
            /// </summary>
            private bool TryGet_ViewModel_CanUseOrdersSwitch(out bool val)
            {
                global::Valdarex.Ui.Core.Views.Settings.SettingsViewModel data;
                if (this.TryGet_ViewModel(out data) && data != null) {
                    val = (bool)((global::System.Func<global::Valdarex.Ui.Core.Views.Settings.SettingsViewModel, bool>)((data) => { return data.CanUseOrdersSwitch; }))(data);
                    return true;
                }
                val = default(bool);
                return false;
            }

            /// <summary>
            /// Reads HasPurchaseSettings, the last of the flag lookups, built the same way as the
            /// rest.
            /// </summary>
            private bool TryGet_ViewModel_HasPurchaseSettings(out bool val)
            {
                global::Valdarex.Ui.Core.Views.Settings.SettingsViewModel data;
                if (this.TryGet_ViewModel(out data) && data != null) {
                    val = (bool)((global::System.Func<global::Valdarex.Ui.Core.Views.Settings.SettingsViewModel, bool>)((data) => { return data.HasPurchaseSettings; }))(data);
                    return true;
                }
                val = default(bool);
                return false;
            }

            /// <summary>
            /// Chooses the ScrollViewer's visibility from two tab flags by asking the page's
            /// VisibleUnlessOwnScroll, then writes it to obj3 only for phases that allow it.
            /// </summary>
            private void Invoke_M_VisibleUnlessOwnScroll_971279533(int phase)
            {
                bool v;
                // The Auditoria flag is read first; if it is unavailable the method returns before
                // the Usuarios flag is read at all.
                if(!this.TryGet_ViewModel_IsAuditoriaTab(out v))
                {
                    // Leaving early keeps obj3's current Visibility; nothing is reset to a
                    // default.
                    return;
                }
                bool v_1;
                // Both flags must be available before the page method is called, so a view model
                // present for one read and gone for the next still stops here.
                if(!this.TryGet_ViewModel_IsUsuariosTab(out v_1))
                {
                    return;
                }
                // dataRoot is non-null at this point, since both lookups above succeed only when
                // TryGet_ViewModel found a page.
                global::Microsoft.UI.Xaml.Visibility result = this.dataRoot.VisibleUnlessOwnScroll(v, v_1);
                // The setter runs when the phase has bit 0, NOT_PHASED or DATA_CHANGED set; Update
                // passes NOT_PHASED, so a full update always applies the result.
                if ((phase & ((1 << 0) | NOT_PHASED | DATA_CHANGED)) != 0)
                {
                    // obj3 is the ScrollViewer stored for connection id 3 in Connect; the
                    // visibility is written through the shared setter helper rather than by
                    // setting the property directly.
                    global::Valdarex.WinUI.Views.SettingsPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_UIElement_Visibility(this.obj3, result);
                }
            }
        }
    }
}
