namespace FenriRo.Core
{
    /// <summary>
    /// One feature of the mod as the <see cref="FeatureRegistry"/> sees it: an id, a gate
    /// and a start/stop pair.
    /// </summary>
    public interface IFeature
    {
        /// <summary>The unique id the registry keys the feature by.</summary>
        string Id { get; }

        /// <summary>The gate: false keeps the feature stopped on the next refresh.</summary>
        bool IsEnabled();

        /// <summary>Starts the feature; false when it could not start.</summary>
        bool Start();

        /// <summary>Stops the feature; false when it could not stop cleanly.</summary>
        bool Stop();
    }
}
