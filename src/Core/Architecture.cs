namespace FenriRo.Core
{
    /// <summary>
    /// The shared machinery other features of FenriRo are built from:
    ///
    ///   OperationPipeline - may THIS action happen? Each check answers
    ///                       Valid or Ignored/Rejected with a reason, and
    ///                       the first one that stops it says why.
    ///   CommandDispatcher - a command is asked for by its type; each feature
    ///                       registers the code that runs it, and an
    ///                       unregistered one is refused with the reason,
    ///                       not thrown.
    ///   FeatureRegistry   - the list of features itself, with one gate and
    ///                       one start/stop pair each, switched in one place.
    ///
    /// Every part takes a trace sink rather than writing to the log itself,
    /// so the caller decides how often lines reach the log and the parts stay
    /// testable outside the game.
    /// </summary>
    internal static class Architecture
    {
        /// <summary>Bump when a contract below changes shape.</summary>
        internal const int Version = 1;

        /// <summary>The tag naming this contract version.</summary>
        internal static readonly string Tag = "FenriRo-FENSARO-SPEC-V" + Version;
    }
}
