namespace FenriRo.Features.Hub.Infrastructure
{
    /// <summary>What one frame of a key capture came to (<see cref="KeyCaptureRules.Decide"/>).</summary>
    internal enum CaptureStep
    {
        /// <summary>No usable key yet: keep listening.</summary>
        Waiting,

        /// <summary>Escape went down: the binding stays as it was.</summary>
        Cancelled,

        /// <summary>A main key went down: it is stored with its modifiers.</summary>
        Captured
    }
}
