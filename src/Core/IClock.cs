namespace FenriRo.Core
{
    /// <summary>A source of the current time in seconds (the game's, or one moved by hand).</summary>
    public interface IClock
    {
        float Now { get; }
    }
}
