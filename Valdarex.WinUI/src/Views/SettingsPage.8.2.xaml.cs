/*
 * Keeps the settings page's bindings in step with its view model. It subscribes to change events
 * on the view model, its Updates object, its Backups collection and a set of async commands, and
 * it watches text and password properties on form controls. Each UpdateChildListeners_ method
 * moves one subscription: it detaches from the instance held in its cache_ field and attaches to
 * the new one, so only one instance per path is listened to at a time. Change handlers get the
 * binding object through TryGetBindingObject, push fresh values through the matching Update_
 * methods and end with CompleteUpdate(DATA_CHANGED). The RegisterTwoWayListener_ methods work in
 * the other direction, handing edits made in a control to the matching UpdateTwoWay_ method.
 */
using CommunityToolkit.Mvvm.Input;
using System;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Navigation;
using Valdarex.WinUI.Controls;
using Valdarex.Ui.Core.Views.Settings;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.CodeDom.Compiler;
using System.Runtime.CompilerServices;
using Microsoft.UI.Xaml.Markup;
namespace Valdarex.WinUI.Views;

public sealed partial class SettingsPage : ViewModelPage
{
    private partial class SettingsPage_obj1_Bindings :
        IComponentConnector,
        ISettingsPage_Bindings
    {
        private partial class SettingsPage_obj1_BindingsTracking
        {
            /// <summary>
            /// Moves the PropertyChanged subscription for the root view model to obj. The caller
            /// passes the current value each time the view model may have changed, and this method
            /// works out whether anything needs to move. Passing null only detaches from the old
            /// instance. Afterwards nothing listens until a non-null view model arrives.
            /// </summary>
            public void UpdateChildListeners_ViewModel(global::Valdarex.Ui.Core.Views.Settings.SettingsViewModel obj)
            {
                // If obj is the same instance as the one already cached, the method returns
                // without touching events. Calling it twice with the same view model therefore
                // never adds a second handler, which would otherwise run every update twice.
                if (obj != cache_ViewModel)
                {
                    // The old instance is detached before the cache is cleared. If the cache were
                    // overwritten first, the old view model would keep its handler and go on
                    // driving this page's bindings after being replaced.
                    if (cache_ViewModel != null)
                    {
                        ((System.ComponentModel.INotifyPropertyChanged) cache_ViewModel).PropertyChanged -= PropertyChanged_ViewModel;
                        cache_ViewModel = null;
                    }
                    // A null obj stops here with an empty cache. The cast is explicit, so an
                    // object that did not implement INotifyPropertyChanged would throw
                    // InvalidCastException here rather than being silently skipped.
                    if (obj != null)
                    {
                        cache_ViewModel = obj;
                        ((System.ComponentModel.INotifyPropertyChanged) obj).PropertyChanged += PropertyChanged_ViewModel;
                    }
                }
            }

            /// <summary>
            /// Handles PropertyChanged raised by the Updates object and forwards the changed value
            /// into the bindings. The values come from the sender itself, so they reflect the state
            /// at the moment the event fires. A null or empty property name refreshes all ten bound
            /// values. A known name refreshes only its own value. An unknown name refreshes none of
            /// them.
            /// </summary>
            public void PropertyChanged_ViewModel_Updates(object sender, global::System.ComponentModel.PropertyChangedEventArgs e)
            {
                // If no binding object is returned, the whole event is dropped, including the
                // final CompleteUpdate. A late event arriving after the bindings are gone then
                // does nothing.
                SettingsPage.SettingsPage_obj1_Bindings bindings = TryGetBindingObject();
                if (bindings != null)
                {
                    string propName = e.PropertyName;
                    // The `as` cast yields null when the sender is not an UpdatesViewModel. In
                    // that case every branch below skips its push, but CompleteUpdate still runs.
                    global::Valdarex.Ui.Core.Views.Settings.UpdatesViewModel in_updates = sender as global::Valdarex.Ui.Core.Views.Settings.UpdatesViewModel;
                    // Under the INotifyPropertyChanged convention, a null or empty name means
                    // every property may have changed. In that case each bound value is read again
                    // and pushed, in a fixed order that ends with the three commands.
                    if(string.IsNullOrEmpty(propName))
                    {
                        if(in_updates != null)
                        {
                            bindings.Update_ViewModel_Updates_VersionText(in_updates.VersionText, DATA_CHANGED);
                            bindings.Update_ViewModel_Updates_Source(in_updates.Source, DATA_CHANGED);
                            bindings.Update_ViewModel_Updates_Status(in_updates.Status, DATA_CHANGED);
                            bindings.Update_ViewModel_Updates_HasUpdate(in_updates.HasUpdate, DATA_CHANGED);
                            bindings.Update_ViewModel_Updates_InstallLabel(in_updates.InstallLabel, DATA_CHANGED);
                            bindings.Update_ViewModel_Updates_InstallCommand(in_updates.InstallCommand, DATA_CHANGED);
                            bindings.Update_ViewModel_Updates_Progress(in_updates.Progress, DATA_CHANGED);
                            bindings.Update_ViewModel_Updates_IsBusy(in_updates.IsBusy, DATA_CHANGED);
                            bindings.Update_ViewModel_Updates_BrowseCommand(in_updates.BrowseCommand, DATA_CHANGED);
                            bindings.Update_ViewModel_Updates_CheckCommand(in_updates.CheckCommand, DATA_CHANGED);
                        }
                    }
                    else
                    {
                        // Only the named property is re-read. For example, an event named
                        // "Progress" pushes in_updates.Progress alone. An event named "Version"
                        // matches no case, so nothing is pushed, because matching is exact and
                        // case-sensitive.
                        switch(propName)
                        {
                            case "VersionText":
                                if(in_updates != null)
                                {
                                    bindings.Update_ViewModel_Updates_VersionText(in_updates.VersionText, DATA_CHANGED);
                                }
                                break;
                            case "Source":
                                if(in_updates != null)
                                {
                                    bindings.Update_ViewModel_Updates_Source(in_updates.Source, DATA_CHANGED);
                                }
                                break;
                            case "Status":
                                if(in_updates != null)
                                {
                                    bindings.Update_ViewModel_Updates_Status(in_updates.Status, DATA_CHANGED);
                                }
                                break;
                            case "HasUpdate":
                                if(in_updates != null)
                                {
                                    bindings.Update_ViewModel_Updates_HasUpdate(in_updates.HasUpdate, DATA_CHANGED);
                                }
                                break;
                            case "InstallLabel":
                                if(in_updates != null)
                                {
                                    bindings.Update_ViewModel_Updates_InstallLabel(in_updates.InstallLabel, DATA_CHANGED);
                                }
                                break;
                            case "InstallCommand":
                                if(in_updates != null)
                                {
                                    bindings.Update_ViewModel_Updates_InstallCommand(in_updates.InstallCommand, DATA_CHANGED);
                                }
                                break;
                            case "Progress":
                                if(in_updates != null)
                                {
                                    bindings.Update_ViewModel_Updates_Progress(in_updates.Progress, DATA_CHANGED);
                                }
                                break;
                            case "IsBusy":
                                if(in_updates != null)
                                {
                                    bindings.Update_ViewModel_Updates_IsBusy(in_updates.IsBusy, DATA_CHANGED);
                                }
                                break;
                            case "BrowseCommand":
                                if(in_updates != null)
                                {
                                    bindings.Update_ViewModel_Updates_BrowseCommand(in_updates.BrowseCommand, DATA_CHANGED);
                                }
                                break;
                            case "CheckCommand":
                                if(in_updates != null)
                                {
                                    bindings.Update_ViewModel_Updates_CheckCommand(in_updates.CheckCommand, DATA_CHANGED);
                                }
                                break;
                        }
                    }
                    // This runs after every branch, including an unmatched name or a sender of the
                    // wrong type. Each accepted event therefore ends with exactly one
                    // CompleteUpdate(DATA_CHANGED) call.
                    bindings.CompleteUpdate(DATA_CHANGED);
                }
            }
            /// <summary>
            /// Moves the subscription for the Updates object in the same way as for the root view
            /// model, but attaches PropertyChanged_ViewModel_Updates. When Updates is replaced by a
            /// new instance, this must be called with it. Otherwise the old instance keeps feeding
            /// values and changes on the new one are never seen.
            /// </summary>
            public void UpdateChildListeners_ViewModel_Updates(global::Valdarex.Ui.Core.Views.Settings.UpdatesViewModel obj)
            {
                if (obj != cache_ViewModel_Updates)
                {
                    // The old Updates instance is unsubscribed before the cache is dropped, so at
                    // no point are two Updates objects wired to the same handler.
                    if (cache_ViewModel_Updates != null)
                    {
                        ((System.ComponentModel.INotifyPropertyChanged) cache_ViewModel_Updates).PropertyChanged -= PropertyChanged_ViewModel_Updates;
                        cache_ViewModel_Updates = null;
                    }
                    if (obj != null)
                    {
                        cache_ViewModel_Updates = obj;
                        ((System.ComponentModel.INotifyPropertyChanged) obj).PropertyChanged += PropertyChanged_ViewModel_Updates;
                    }
                }
            }

            /// <summary>
            /// Reacts to any PropertyChanged on the install command, whatever the property name. No
            /// value is pushed; it only calls CompleteUpdate(DATA_CHANGED), so what follows depends
            /// on that method.
            /// </summary>
            public void PropertyChanged_ViewModel_Updates_InstallCommand(object sender, global::System.ComponentModel.PropertyChangedEventArgs e)
            {
                SettingsPage.SettingsPage_obj1_Bindings bindings = TryGetBindingObject();
                if (bindings != null)
                {
                    string propName = e.PropertyName;
                    bindings.CompleteUpdate(DATA_CHANGED);
                }
            }
            /// <summary>
            /// Tracks the install command exposed by Updates. That command is a property of Updates
            /// with its own subscription here, so changes inside the command and replacement of the
            /// command are followed separately. The Updates handler pushes the new command, and
            /// this method moves the event hookup.
            /// </summary>
            public void UpdateChildListeners_ViewModel_Updates_InstallCommand(global::CommunityToolkit.Mvvm.Input.IAsyncRelayCommand obj)
            {
                if (obj != cache_ViewModel_Updates_InstallCommand)
                {
                    // The cached command is unsubscribed first. A null obj leaves no install
                    // command being watched.
                    if (cache_ViewModel_Updates_InstallCommand != null)
                    {
                        ((System.ComponentModel.INotifyPropertyChanged) cache_ViewModel_Updates_InstallCommand).PropertyChanged -= PropertyChanged_ViewModel_Updates_InstallCommand;
                        cache_ViewModel_Updates_InstallCommand = null;
                    }
                    if (obj != null)
                    {
                        cache_ViewModel_Updates_InstallCommand = obj;
                        ((System.ComponentModel.INotifyPropertyChanged) obj).PropertyChanged += PropertyChanged_ViewModel_Updates_InstallCommand;
                    }
                }
            }

            /// <summary>
            /// The browse command handler treats every property name the same way and calls only
            /// CompleteUpdate(DATA_CHANGED). It does nothing when TryGetBindingObject returns null.
            /// </summary>
            public void PropertyChanged_ViewModel_Updates_BrowseCommand(object sender, global::System.ComponentModel.PropertyChangedEventArgs e)
            {
                SettingsPage.SettingsPage_obj1_Bindings bindings = TryGetBindingObject();
                if (bindings != null)
                {
                    string propName = e.PropertyName;
                    bindings.CompleteUpdate(DATA_CHANGED);
                }
            }
            /// <summary>
            /// Moves the PropertyChanged subscription from the previous browse command to obj.
            /// Passing the instance that is already cached leaves the subscription as it is.
            /// </summary>
            public void UpdateChildListeners_ViewModel_Updates_BrowseCommand(global::CommunityToolkit.Mvvm.Input.IAsyncRelayCommand obj)
            {
                if (obj != cache_ViewModel_Updates_BrowseCommand)
                {
                    if (cache_ViewModel_Updates_BrowseCommand != null)
                    {
                        ((System.ComponentModel.INotifyPropertyChanged) cache_ViewModel_Updates_BrowseCommand).PropertyChanged -= PropertyChanged_ViewModel_Updates_BrowseCommand;
                        cache_ViewModel_Updates_BrowseCommand = null;
                    }
                    if (obj != null)
                    {
                        cache_ViewModel_Updates_BrowseCommand = obj;
                        ((System.ComponentModel.INotifyPropertyChanged) obj).PropertyChanged += PropertyChanged_ViewModel_Updates_BrowseCommand;
                    }
                }
            }

            /// <summary>
            /// The check command handler ignores which property changed and finishes the update
            /// cycle with DATA_CHANGED, as the other command handlers do.
            /// </summary>
            public void PropertyChanged_ViewModel_Updates_CheckCommand(object sender, global::System.ComponentModel.PropertyChangedEventArgs e)
            {
                SettingsPage.SettingsPage_obj1_Bindings bindings = TryGetBindingObject();
                if (bindings != null)
                {
                    string propName = e.PropertyName;
                    bindings.CompleteUpdate(DATA_CHANGED);
                }
            }
            /// <summary>
            /// Keeps at most one check command subscribed. The old command is detached before the
            /// new one is attached, and a null obj leaves the cache empty.
            /// </summary>
            public void UpdateChildListeners_ViewModel_Updates_CheckCommand(global::CommunityToolkit.Mvvm.Input.IAsyncRelayCommand obj)
            {
                if (obj != cache_ViewModel_Updates_CheckCommand)
                {
                    if (cache_ViewModel_Updates_CheckCommand != null)
                    {
                        ((System.ComponentModel.INotifyPropertyChanged) cache_ViewModel_Updates_CheckCommand).PropertyChanged -= PropertyChanged_ViewModel_Updates_CheckCommand;
                        cache_ViewModel_Updates_CheckCommand = null;
                    }
                    if (obj != null)
                    {
                        cache_ViewModel_Updates_CheckCommand = obj;
                        ((System.ComponentModel.INotifyPropertyChanged) obj).PropertyChanged += PropertyChanged_ViewModel_Updates_CheckCommand;
                    }
                }
            }

            /// <summary>
            /// Handles PropertyChanged from the Backups collection, where only Count is bound.
            /// ObservableCollection raises "Count" and "Item[]" when rows are added or removed.
            /// "Item[]" matches no case, so it leads only to CompleteUpdate.
            /// </summary>
            public void PropertyChanged_ViewModel_Backups(object sender, global::System.ComponentModel.PropertyChangedEventArgs e)
            {
                SettingsPage.SettingsPage_obj1_Bindings bindings = TryGetBindingObject();
                if (bindings != null)
                {
                    string propName = e.PropertyName;
                    // The sender is cast to the concrete collection type. Any other sender skips
                    // the Count push but still completes the update.
                    global::System.Collections.ObjectModel.ObservableCollection<global::Valdarex.Ui.Core.Views.Settings.BackupRow> in_backups = sender as global::System.Collections.ObjectModel.ObservableCollection<global::Valdarex.Ui.Core.Views.Settings.BackupRow>;
                    // An empty name is read as a change to everything, which for this path means
                    // re-reading Count.
                    if(string.IsNullOrEmpty(propName))
                    {
                        if(in_backups != null)
                        {
                            bindings.Update_ViewModel_Backups_Count(in_backups.Count, DATA_CHANGED);
                        }
                    }
                    else
                    {
                        switch(propName)
                        {
                            // For example, removing one row from a collection of 3 raises "Count".
                            // This case then pushes 2.
                            case "Count":
                                if(in_backups != null)
                                {
                                    bindings.Update_ViewModel_Backups_Count(in_backups.Count, DATA_CHANGED);
                                }
                                break;
                        }
                    }
                    bindings.CompleteUpdate(DATA_CHANGED);
                }
            }
            /// <summary>
            /// Handles CollectionChanged on Backups by pushing the current Count. The same edit
            /// also arrives through the PropertyChanged handler above. Adding a row to a collection
            /// of 2 therefore pushes 3 from each handler, with a CompleteUpdate after each.
            /// </summary>
            public void CollectionChanged_ViewModel_Backups(object sender, global::System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
			{
                SettingsPage.SettingsPage_obj1_Bindings bindings = TryGetBindingObject();
                if (bindings != null)
                {
					global::System.Collections.ObjectModel.ObservableCollection<global::Valdarex.Ui.Core.Views.Settings.BackupRow> in_backups = sender as global::System.Collections.ObjectModel.ObservableCollection<global::Valdarex.Ui.Core.Views.Settings.BackupRow>;
                    // Count is read after the change, so for a Reset notification it is whatever
                    // the collection holds now, which may be 0.
                    if(in_backups != null)
                    {
                        bindings.Update_ViewModel_Backups_Count(in_backups.Count, DATA_CHANGED);
                    }
                    bindings.CompleteUpdate(DATA_CHANGED);
                }
            }
            /// <summary>
            /// Backups takes two subscriptions, PropertyChanged and CollectionChanged, so either
            /// kind of notification keeps the bound Count current. Both are moved together, so the
            /// cache always matches the instance that holds both handlers.
            /// </summary>
            public void UpdateChildListeners_ViewModel_Backups(global::System.Collections.ObjectModel.ObservableCollection<global::Valdarex.Ui.Core.Views.Settings.BackupRow> obj)
            {
                if (obj != cache_ViewModel_Backups)
                {
                    // Both handlers are removed from the old collection before the cache is
                    // cleared. Leaving either one attached would let a replaced collection keep
                    // changing the bound Count.
                    if (cache_ViewModel_Backups != null)
                    {
                        ((System.ComponentModel.INotifyPropertyChanged) cache_ViewModel_Backups).PropertyChanged -= PropertyChanged_ViewModel_Backups;
                        ((global::System.Collections.Specialized.INotifyCollectionChanged) cache_ViewModel_Backups).CollectionChanged -= CollectionChanged_ViewModel_Backups;
                        cache_ViewModel_Backups = null;
                    }
                    // The same casts run on the new collection. ObservableCollection implements
                    // both interfaces, so both subscriptions are attached.
                    if (obj != null)
                    {
                        cache_ViewModel_Backups = obj;
                        ((System.ComponentModel.INotifyPropertyChanged) obj).PropertyChanged += PropertyChanged_ViewModel_Backups;
                        ((global::System.Collections.Specialized.INotifyCollectionChanged) obj).CollectionChanged += CollectionChanged_ViewModel_Backups;
                    }
                }
            }

            /// <summary>
            /// The export diagnostics command handler only finishes the update with DATA_CHANGED.
            /// The property name is read but does not affect what happens.
            /// </summary>
            public void PropertyChanged_ViewModel_ExportDiagnosticsCommand(object sender, global::System.ComponentModel.PropertyChangedEventArgs e)
            {
                SettingsPage.SettingsPage_obj1_Bindings bindings = TryGetBindingObject();
                if (bindings != null)
                {
                    string propName = e.PropertyName;
                    bindings.CompleteUpdate(DATA_CHANGED);
                }
            }
            /// <summary>
            /// Switches the watched export diagnostics command. The same object passed again is a
            /// no-op, and null only unsubscribes.
            /// </summary>
            public void UpdateChildListeners_ViewModel_ExportDiagnosticsCommand(global::CommunityToolkit.Mvvm.Input.IAsyncRelayCommand obj)
            {
                if (obj != cache_ViewModel_ExportDiagnosticsCommand)
                {
                    if (cache_ViewModel_ExportDiagnosticsCommand != null)
                    {
                        ((System.ComponentModel.INotifyPropertyChanged) cache_ViewModel_ExportDiagnosticsCommand).PropertyChanged -= PropertyChanged_ViewModel_ExportDiagnosticsCommand;
                        cache_ViewModel_ExportDiagnosticsCommand = null;
                    }
                    if (obj != null)
                    {
                        cache_ViewModel_ExportDiagnosticsCommand = obj;
                        ((System.ComponentModel.INotifyPropertyChanged) obj).PropertyChanged += PropertyChanged_ViewModel_ExportDiagnosticsCommand;
                    }
                }
            }

            /// <summary>
            /// Any change reported by the create backup command leads to
            /// CompleteUpdate(DATA_CHANGED) when the binding object is still available.
            /// </summary>
            public void PropertyChanged_ViewModel_CreateBackupCommand(object sender, global::System.ComponentModel.PropertyChangedEventArgs e)
            {
                SettingsPage.SettingsPage_obj1_Bindings bindings = TryGetBindingObject();
                if (bindings != null)
                {
                    string propName = e.PropertyName;
                    bindings.CompleteUpdate(DATA_CHANGED);
                }
            }
            /// <summary>
            /// Keeps the create backup command subscription on the current instance. The detach
            /// happens before the attach, so replacing the command never leaves two handlers
            /// active.
            /// </summary>
            public void UpdateChildListeners_ViewModel_CreateBackupCommand(global::CommunityToolkit.Mvvm.Input.IAsyncRelayCommand obj)
            {
                if (obj != cache_ViewModel_CreateBackupCommand)
                {
                    if (cache_ViewModel_CreateBackupCommand != null)
                    {
                        ((System.ComponentModel.INotifyPropertyChanged) cache_ViewModel_CreateBackupCommand).PropertyChanged -= PropertyChanged_ViewModel_CreateBackupCommand;
                        cache_ViewModel_CreateBackupCommand = null;
                    }
                    if (obj != null)
                    {
                        cache_ViewModel_CreateBackupCommand = obj;
                        ((System.ComponentModel.INotifyPropertyChanged) obj).PropertyChanged += PropertyChanged_ViewModel_CreateBackupCommand;
                    }
                }
            }

            /// <summary>
            /// The restore from file command handler treats every property change the same way,
            /// with a single CompleteUpdate call.
            /// </summary>
            public void PropertyChanged_ViewModel_RestoreFromFileCommand(object sender, global::System.ComponentModel.PropertyChangedEventArgs e)
            {
                SettingsPage.SettingsPage_obj1_Bindings bindings = TryGetBindingObject();
                if (bindings != null)
                {
                    string propName = e.PropertyName;
                    bindings.CompleteUpdate(DATA_CHANGED);
                }
            }
            /// <summary>
            /// Follows the restore from file command when it changes. The previous instance loses
            /// its handler, and a non-null obj gains one.
            /// </summary>
            public void UpdateChildListeners_ViewModel_RestoreFromFileCommand(global::CommunityToolkit.Mvvm.Input.IAsyncRelayCommand obj)
            {
                if (obj != cache_ViewModel_RestoreFromFileCommand)
                {
                    if (cache_ViewModel_RestoreFromFileCommand != null)
                    {
                        ((System.ComponentModel.INotifyPropertyChanged) cache_ViewModel_RestoreFromFileCommand).PropertyChanged -= PropertyChanged_ViewModel_RestoreFromFileCommand;
                        cache_ViewModel_RestoreFromFileCommand = null;
                    }
                    if (obj != null)
                    {
                        cache_ViewModel_RestoreFromFileCommand = obj;
                        ((System.ComponentModel.INotifyPropertyChanged) obj).PropertyChanged += PropertyChanged_ViewModel_RestoreFromFileCommand;
                    }
                }
            }

            /// <summary>
            /// The change password command handler gets the binding object and, if it exists,
            /// completes the update with DATA_CHANGED.
            /// </summary>
            public void PropertyChanged_ViewModel_ChangePasswordCommand(object sender, global::System.ComponentModel.PropertyChangedEventArgs e)
            {
                SettingsPage.SettingsPage_obj1_Bindings bindings = TryGetBindingObject();
                if (bindings != null)
                {
                    string propName = e.PropertyName;
                    bindings.CompleteUpdate(DATA_CHANGED);
                }
            }
            /// <summary>
            /// Moves the subscription to the current change password command. Nothing changes when
            /// obj is already cached.
            /// </summary>
            public void UpdateChildListeners_ViewModel_ChangePasswordCommand(global::CommunityToolkit.Mvvm.Input.IAsyncRelayCommand obj)
            {
                if (obj != cache_ViewModel_ChangePasswordCommand)
                {
                    if (cache_ViewModel_ChangePasswordCommand != null)
                    {
                        ((System.ComponentModel.INotifyPropertyChanged) cache_ViewModel_ChangePasswordCommand).PropertyChanged -= PropertyChanged_ViewModel_ChangePasswordCommand;
                        cache_ViewModel_ChangePasswordCommand = null;
                    }
                    if (obj != null)
                    {
                        cache_ViewModel_ChangePasswordCommand = obj;
                        ((System.ComponentModel.INotifyPropertyChanged) obj).PropertyChanged += PropertyChanged_ViewModel_ChangePasswordCommand;
                    }
                }
            }

            /// <summary>
            /// The reauthorize device command handler does not inspect which property changed. Each
            /// notification gives one CompleteUpdate call.
            /// </summary>
            public void PropertyChanged_ViewModel_ReauthorizeDeviceCommand(object sender, global::System.ComponentModel.PropertyChangedEventArgs e)
            {
                SettingsPage.SettingsPage_obj1_Bindings bindings = TryGetBindingObject();
                if (bindings != null)
                {
                    string propName = e.PropertyName;
                    bindings.CompleteUpdate(DATA_CHANGED);
                }
            }
            /// <summary>
            /// Swaps the watched reauthorize device command. Null clears the cache after detaching,
            /// so later events from the old command are no longer received.
            /// </summary>
            public void UpdateChildListeners_ViewModel_ReauthorizeDeviceCommand(global::CommunityToolkit.Mvvm.Input.IAsyncRelayCommand obj)
            {
                if (obj != cache_ViewModel_ReauthorizeDeviceCommand)
                {
                    if (cache_ViewModel_ReauthorizeDeviceCommand != null)
                    {
                        ((System.ComponentModel.INotifyPropertyChanged) cache_ViewModel_ReauthorizeDeviceCommand).PropertyChanged -= PropertyChanged_ViewModel_ReauthorizeDeviceCommand;
                        cache_ViewModel_ReauthorizeDeviceCommand = null;
                    }
                    if (obj != null)
                    {
                        cache_ViewModel_ReauthorizeDeviceCommand = obj;
                        ((System.ComponentModel.INotifyPropertyChanged) obj).PropertyChanged += PropertyChanged_ViewModel_ReauthorizeDeviceCommand;
                    }
                }
            }

            /// <summary>
            /// The connect to server command handler calls CompleteUpdate(DATA_CHANGED) for any
            /// property notification it receives while the bindings exist.
            /// </summary>
            public void PropertyChanged_ViewModel_ConnectToServerCommand(object sender, global::System.ComponentModel.PropertyChangedEventArgs e)
            {
                SettingsPage.SettingsPage_obj1_Bindings bindings = TryGetBindingObject();
                if (bindings != null)
                {
                    string propName = e.PropertyName;
                    bindings.CompleteUpdate(DATA_CHANGED);
                }
            }
            /// <summary>
            /// Tracks the connect to server command instance, detaching from the previous one first
            /// so each command raises into at most one handler here.
            /// </summary>
            public void UpdateChildListeners_ViewModel_ConnectToServerCommand(global::CommunityToolkit.Mvvm.Input.IAsyncRelayCommand obj)
            {
                if (obj != cache_ViewModel_ConnectToServerCommand)
                {
                    if (cache_ViewModel_ConnectToServerCommand != null)
                    {
                        ((System.ComponentModel.INotifyPropertyChanged) cache_ViewModel_ConnectToServerCommand).PropertyChanged -= PropertyChanged_ViewModel_ConnectToServerCommand;
                        cache_ViewModel_ConnectToServerCommand = null;
                    }
                    if (obj != null)
                    {
                        cache_ViewModel_ConnectToServerCommand = obj;
                        ((System.ComponentModel.INotifyPropertyChanged) obj).PropertyChanged += PropertyChanged_ViewModel_ConnectToServerCommand;
                    }
                }
            }

            /// <summary>
            /// The force sync command handler only completes the update, with no value pushed.
            /// </summary>
            public void PropertyChanged_ViewModel_ForceSyncCommand(object sender, global::System.ComponentModel.PropertyChangedEventArgs e)
            {
                SettingsPage.SettingsPage_obj1_Bindings bindings = TryGetBindingObject();
                if (bindings != null)
                {
                    string propName = e.PropertyName;
                    bindings.CompleteUpdate(DATA_CHANGED);
                }
            }
            /// <summary>
            /// Moves the force sync command subscription. When the same instance is passed again,
            /// the existing handler is kept and no duplicate is added.
            /// </summary>
            public void UpdateChildListeners_ViewModel_ForceSyncCommand(global::CommunityToolkit.Mvvm.Input.IAsyncRelayCommand obj)
            {
                if (obj != cache_ViewModel_ForceSyncCommand)
                {
                    if (cache_ViewModel_ForceSyncCommand != null)
                    {
                        ((System.ComponentModel.INotifyPropertyChanged) cache_ViewModel_ForceSyncCommand).PropertyChanged -= PropertyChanged_ViewModel_ForceSyncCommand;
                        cache_ViewModel_ForceSyncCommand = null;
                    }
                    if (obj != null)
                    {
                        cache_ViewModel_ForceSyncCommand = obj;
                        ((System.ComponentModel.INotifyPropertyChanged) obj).PropertyChanged += PropertyChanged_ViewModel_ForceSyncCommand;
                    }
                }
            }

            /// <summary>
            /// The verify with server command handler calls CompleteUpdate with DATA_CHANGED
            /// whatever the event names.
            /// </summary>
            public void PropertyChanged_ViewModel_VerifyWithServerCommand(object sender, global::System.ComponentModel.PropertyChangedEventArgs e)
            {
                SettingsPage.SettingsPage_obj1_Bindings bindings = TryGetBindingObject();
                if (bindings != null)
                {
                    string propName = e.PropertyName;
                    bindings.CompleteUpdate(DATA_CHANGED);
                }
            }
            /// <summary>
            /// Keeps the cache pointing at the verify with server command that holds the handler. A
            /// replaced command is unsubscribed before the new one is stored.
            /// </summary>
            public void UpdateChildListeners_ViewModel_VerifyWithServerCommand(global::CommunityToolkit.Mvvm.Input.IAsyncRelayCommand obj)
            {
                if (obj != cache_ViewModel_VerifyWithServerCommand)
                {
                    if (cache_ViewModel_VerifyWithServerCommand != null)
                    {
                        ((System.ComponentModel.INotifyPropertyChanged) cache_ViewModel_VerifyWithServerCommand).PropertyChanged -= PropertyChanged_ViewModel_VerifyWithServerCommand;
                        cache_ViewModel_VerifyWithServerCommand = null;
                    }
                    if (obj != null)
                    {
                        cache_ViewModel_VerifyWithServerCommand = obj;
                        ((System.ComponentModel.INotifyPropertyChanged) obj).PropertyChanged += PropertyChanged_ViewModel_VerifyWithServerCommand;
                    }
                }
            }

            /// <summary>
            /// The save command handler turns any PropertyChanged into one
            /// CompleteUpdate(DATA_CHANGED) call.
            /// </summary>
            public void PropertyChanged_ViewModel_SaveCommand(object sender, global::System.ComponentModel.PropertyChangedEventArgs e)
            {
                SettingsPage.SettingsPage_obj1_Bindings bindings = TryGetBindingObject();
                if (bindings != null)
                {
                    string propName = e.PropertyName;
                    bindings.CompleteUpdate(DATA_CHANGED);
                }
            }
            /// <summary>
            /// Follows replacement of the save command. The order is to unsubscribe the old
            /// command, clear the cache, then store and subscribe the new one when it is not null.
            /// </summary>
            public void UpdateChildListeners_ViewModel_SaveCommand(global::CommunityToolkit.Mvvm.Input.IAsyncRelayCommand obj)
            {
                if (obj != cache_ViewModel_SaveCommand)
                {
                    if (cache_ViewModel_SaveCommand != null)
                    {
                        ((System.ComponentModel.INotifyPropertyChanged) cache_ViewModel_SaveCommand).PropertyChanged -= PropertyChanged_ViewModel_SaveCommand;
                        cache_ViewModel_SaveCommand = null;
                    }
                    if (obj != null)
                    {
                        cache_ViewModel_SaveCommand = obj;
                        ((System.ComponentModel.INotifyPropertyChanged) obj).PropertyChanged += PropertyChanged_ViewModel_SaveCommand;
                    }
                }
            }

            /// <summary>
            /// The change business icon command handler completes the update on every notification.
            /// It does nothing once TryGetBindingObject yields null.
            /// </summary>
            public void PropertyChanged_ViewModel_ChangeBusinessIconCommand(object sender, global::System.ComponentModel.PropertyChangedEventArgs e)
            {
                SettingsPage.SettingsPage_obj1_Bindings bindings = TryGetBindingObject();
                if (bindings != null)
                {
                    string propName = e.PropertyName;
                    bindings.CompleteUpdate(DATA_CHANGED);
                }
            }
            /// <summary>
            /// Moves the change business icon command subscription. Calling with the current
            /// instance changes nothing.
            /// </summary>
            public void UpdateChildListeners_ViewModel_ChangeBusinessIconCommand(global::CommunityToolkit.Mvvm.Input.IAsyncRelayCommand obj)
            {
                if (obj != cache_ViewModel_ChangeBusinessIconCommand)
                {
                    if (cache_ViewModel_ChangeBusinessIconCommand != null)
                    {
                        ((System.ComponentModel.INotifyPropertyChanged) cache_ViewModel_ChangeBusinessIconCommand).PropertyChanged -= PropertyChanged_ViewModel_ChangeBusinessIconCommand;
                        cache_ViewModel_ChangeBusinessIconCommand = null;
                    }
                    if (obj != null)
                    {
                        cache_ViewModel_ChangeBusinessIconCommand = obj;
                        ((System.ComponentModel.INotifyPropertyChanged) obj).PropertyChanged += PropertyChanged_ViewModel_ChangeBusinessIconCommand;
                    }
                }
            }

            /// <summary>
            /// The reset business icon command handler, like the other command handlers, pushes no
            /// value and only calls CompleteUpdate.
            /// </summary>
            public void PropertyChanged_ViewModel_ResetBusinessIconCommand(object sender, global::System.ComponentModel.PropertyChangedEventArgs e)
            {
                SettingsPage.SettingsPage_obj1_Bindings bindings = TryGetBindingObject();
                if (bindings != null)
                {
                    string propName = e.PropertyName;
                    bindings.CompleteUpdate(DATA_CHANGED);
                }
            }
            /// <summary>
            /// Tracks the reset business icon command. Passing null detaches the old one and leaves
            /// nothing subscribed on this path.
            /// </summary>
            public void UpdateChildListeners_ViewModel_ResetBusinessIconCommand(global::CommunityToolkit.Mvvm.Input.IAsyncRelayCommand obj)
            {
                if (obj != cache_ViewModel_ResetBusinessIconCommand)
                {
                    if (cache_ViewModel_ResetBusinessIconCommand != null)
                    {
                        ((System.ComponentModel.INotifyPropertyChanged) cache_ViewModel_ResetBusinessIconCommand).PropertyChanged -= PropertyChanged_ViewModel_ResetBusinessIconCommand;
                        cache_ViewModel_ResetBusinessIconCommand = null;
                    }
                    if (obj != null)
                    {
                        cache_ViewModel_ResetBusinessIconCommand = obj;
                        ((System.ComponentModel.INotifyPropertyChanged) obj).PropertyChanged += PropertyChanged_ViewModel_ResetBusinessIconCommand;
                    }
                }
            }

			/// <summary>
			/// Hooks a callback on FormTextBox.TextProperty, so every change to the control's Text,
			/// whether typed or set in code, calls UpdateTwoWay_19_Text. The callback fetches the
			/// binding object each time instead of holding one, so a change that arrives when it is
			/// unavailable is ignored.
			/// </summary>
			public void RegisterTwoWayListener_19(global::Valdarex.WinUI.Controls.FormTextBox sourceObject)
			{
				((global::Microsoft.UI.Xaml.DependencyObject)sourceObject).RegisterPropertyChangedCallback(global::Valdarex.WinUI.Controls.FormTextBox.TextProperty, (sender, prop) =>
				{
	                SettingsPage.SettingsPage_obj1_Bindings bindings = TryGetBindingObject();
					if(bindings != null)
                    {
	                    bindings.UpdateTwoWay_19_Text();
                    }
				});
			}

			/// <summary>
			/// Watches FormPasswordBox.PasswordProperty on this control and routes each change to
			/// UpdateTwoWay_49_Password. The method is keyed by its number, and each password box
			/// has its own listener and its own update method.
			/// </summary>
			public void RegisterTwoWayListener_49(global::Valdarex.WinUI.Controls.FormPasswordBox sourceObject)
			{
				((global::Microsoft.UI.Xaml.DependencyObject)sourceObject).RegisterPropertyChangedCallback(global::Valdarex.WinUI.Controls.FormPasswordBox.PasswordProperty, (sender, prop) =>
				{
	                SettingsPage.SettingsPage_obj1_Bindings bindings = TryGetBindingObject();
					if(bindings != null)
                    {
	                    bindings.UpdateTwoWay_49_Password();
                    }
				});
			}

			/// <summary>
			/// A separate password box gets its own callback that calls UpdateTwoWay_50_Password.
			/// Registering it on the wrong control would route edits to the wrong update method.
			/// </summary>
			public void RegisterTwoWayListener_50(global::Valdarex.WinUI.Controls.FormPasswordBox sourceObject)
			{
				((global::Microsoft.UI.Xaml.DependencyObject)sourceObject).RegisterPropertyChangedCallback(global::Valdarex.WinUI.Controls.FormPasswordBox.PasswordProperty, (sender, prop) =>
				{
	                SettingsPage.SettingsPage_obj1_Bindings bindings = TryGetBindingObject();
					if(bindings != null)
                    {
	                    bindings.UpdateTwoWay_50_Password();
                    }
				});
			}

			/// <summary>
			/// Same pattern for a third password box, which routes to UpdateTwoWay_51_Password.
			/// Each call to this method adds a new callback, so it should run once per control.
			/// </summary>
			public void RegisterTwoWayListener_51(global::Valdarex.WinUI.Controls.FormPasswordBox sourceObject)
			{
				((global::Microsoft.UI.Xaml.DependencyObject)sourceObject).RegisterPropertyChangedCallback(global::Valdarex.WinUI.Controls.FormPasswordBox.PasswordProperty, (sender, prop) =>
				{
	                SettingsPage.SettingsPage_obj1_Bindings bindings = TryGetBindingObject();
					if(bindings != null)
                    {
	                    bindings.UpdateTwoWay_51_Password();
                    }
				});
			}

			/// <summary>
			/// Registers the Text change callback for another FormTextBox, routed to
			/// UpdateTwoWay_63_Text. The callback's sender and property arguments are not used,
			/// because the target method is fixed by the listener number.
			/// </summary>
			public void RegisterTwoWayListener_63(global::Valdarex.WinUI.Controls.FormTextBox sourceObject)
			{
				((global::Microsoft.UI.Xaml.DependencyObject)sourceObject).RegisterPropertyChangedCallback(global::Valdarex.WinUI.Controls.FormTextBox.TextProperty, (sender, prop) =>
				{
	                SettingsPage.SettingsPage_obj1_Bindings bindings = TryGetBindingObject();
					if(bindings != null)
                    {
	                    bindings.UpdateTwoWay_63_Text();
                    }
				});
			}
        }
    }
}
