/*
 * Lists every business from the instance service, sorted by display name with the current one
 * flagged, and hands a chosen or newly created business to the launcher. OpenInThisWindow decides
 * whether that replaces this window. Refresh rebuilds the list at construction, on the service's
 * Changed event and after each create. CreateBusiness reports validation errors through HasError
 * and ErrorMessage, while Create returns them.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.Input;
using Valdarex.Ui.Core.Infrastructure.Instances;
using Valdarex.Ui.Core.Localization;

namespace Valdarex.Ui.Core.Views.Instances
{
    public partial class BusinessSwitcherViewModel : CommunityToolkit.Mvvm.ComponentModel.ObservableObject
    {
        private readonly IInstanceService _instances;
        private readonly IInstanceLauncher _launcher;
        private readonly ILocalizationService _loc;

        [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
        private bool _hasError;

        public ObservableCollection<BusinessOption> Businesses { get; } = new();

        [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
        private string _currentName = string.Empty;

        /// <summary>When true, switching/creating replaces this window.</summary>
        [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
        private bool _openInThisWindow = true;

        [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
        private string _newBusinessName = string.Empty;

        [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
        private string _errorMessage = string.Empty;

        public BusinessSwitcherViewModel(IInstanceService instances, IInstanceLauncher launcher,
            ILocalizationService loc)
        {
            _instances = instances;
            _launcher = launcher;
            _loc = loc;
            // Fills Businesses and CurrentName before subscribing below, so the view starts with a
            // populated list.
            Refresh();
            // Keep the list in step when businesses are created/removed while the
            // switcher is already on screen.
            instances.Changed += (_, _) => Refresh();
        }

        /// <summary>Single business → nothing to switch to.</summary>
        public bool HasOthers => Businesses.Count > 1;

        public void Refresh()
        {
            var current = _instances.Current;
            CurrentName = current.DisplayName;
            Businesses.Clear();
            foreach (var inst in _instances.All().OrderBy(i => i.DisplayName, StringComparer.CurrentCultureIgnoreCase))
                Businesses.Add(new BusinessOption(inst, inst.Id == current.Id));
            // HasOthers is computed from Businesses.Count with no backing field, so its change
            // must be raised by hand after the rebuild.
            OnPropertyChanged(nameof(HasOthers));
        }

        [RelayCommand]
        private void Switch(BusinessOption? option)
        {
            // A null option or the already-current business does nothing, so clicking the active
            // entry never relaunches it.
            if (option is null || option.IsCurrent) return;
            _launcher.Open(option.Instance, OpenInThisWindow);
        }

        /// <summary>Validates a proposed business name; returns a localized error or null.</summary>
        public string? ValidateNewName(string? name)
        {
            // Null and whitespace-only input both become empty here; for example "  Shop  " is
            // checked as "Shop", the same text that creation later stores.
            var trimmed = name?.Trim() ?? string.Empty;
            if (trimmed.Length == 0) return _loc.Get("Str_Install_InstanceNameRequired");
            if (_instances.NameIsTaken(trimmed, false)) return _loc.Get("Str_Install_InstanceNameTaken");
            return null;
        }

        [RelayCommand]
        private void CreateBusiness()
        {
            // Clears the previous error first, so a successful attempt hides the message left by a
            // failed one.
            HasError = false;
            var error = ValidateNewName(NewBusinessName);
            if (error is not null)
            {
                ErrorMessage = error;
                HasError = true;
                return;
            }
            var created = _instances.Create(NewBusinessName.Trim());
            // The field is cleared only after a successful create; on failure the typed name stays
            // for editing.
            NewBusinessName = string.Empty;
            Refresh();
            _launcher.Open(created, OpenInThisWindow);
        }

        /// <summary>Testable: create + launch; returns a localized error on a validation failure, otherwise null.</summary>
        public string? Create(string name, bool closeThisWindow)
        {
            // A null or blank name returns the required-name error here, so name.Trim below only
            // runs on non-blank text; unlike CreateBusiness, NewBusinessName is left untouched.
            var error = ValidateNewName(name);
            if (error is not null) return error;
            var created = _instances.Create(name.Trim());
            Refresh();
            _launcher.Open(created, closeThisWindow);
            return null;
        }

        /// <summary>Testable: open a specific business option.</summary>
        public void OpenBusiness(BusinessOption option, bool closeThisWindow)
        {
            // The caller chooses the window mode instead of OpenInThisWindow.
            if (option.IsCurrent) return;
            _launcher.Open(option.Instance, closeThisWindow);
        }
    }
}
