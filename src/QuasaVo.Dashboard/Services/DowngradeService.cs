namespace QuasaVo.Dashboard.Services;

/// <summary>
/// Coordinates the downgrade confirmation modal.
/// </summary>
public sealed class DowngradeService
{
    private bool _pendingModalTrigger;

    /// <summary>
    /// Raised when PendingModalTrigger is set to true.
    /// </summary>
    public event Action? TriggerFired;

    public bool PendingModalTrigger
    {
        get => _pendingModalTrigger;
        set
        {
            _pendingModalTrigger = value;
            // Raised after the field is updated, on every assignment of true, including repeats.
            // Assigning false raises nothing.
            if (value) TriggerFired?.Invoke();
        }
    }
}
