namespace FenriRo.Core
{
    /// <summary>
    /// Who did it: a player's id and the name used to tell them apart. An
    /// id of 0 means nobody: nothing ties the action to a player.
    /// The empty result is named rather than left as the raw value 0.
    /// </summary>
    public readonly struct PlayerId
    {
        /// <summary>
        /// 0 is reserved for nobody; any other value counts as a player.
        /// </summary>
        public long Id { get; }
        public string Name { get; }

        public PlayerId(long id, string name)
        {
            Id = id;
            Name = name ?? "";
        }

        /// <summary>True when this is nobody (id 0): data with no player behind it.</summary>
        public bool IsNobody { get { return Id == 0L; } }

        public override string ToString()
        {
            // Nobody prints without its name, e.g. "nobody" rather than " (0)".
            return IsNobody ? "nobody" : (Name + " (" + Id + ")");
        }

        /// <summary>The nobody value, for a method to return when there is no player behind the action.</summary>
        public static readonly PlayerId Nobody = new PlayerId(0L, "");
    }
}
