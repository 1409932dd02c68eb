namespace Valdarex.Ui.Core.Views.Dashboard;

/// <summary>How loudly the sync card says what it says.</summary>
public enum SyncCardTone
{
    /// <summary>Nothing in particular to say. The default.</summary>
    Neutral,

    /// <summary>Everything is through.</summary>
    Good,

    /// <summary>Something is wrong: the one state the card must never look calm about.</summary>
    Bad
}
