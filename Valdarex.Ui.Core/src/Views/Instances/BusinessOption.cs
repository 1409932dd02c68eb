using System;
using Valdarex.Ui.Core.Infrastructure.Instances;
using Valdarex.Ui.Core.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Valdarex.Ui.Core.Views.Instances;

/// <summary>One list row: a business and whether it is the one already open.</summary>
public sealed record BusinessOption(InstanceInfo Instance, bool IsCurrent)
{
    public string Name => Instance.DisplayName;
    public Guid Id => Instance.Id;
}
