namespace FenriRo.Configuration
{
    /// <summary>How the KY-Items and Materials pages show the prefabs; the names are written to the config file.</summary>
    public enum ItemsView
    {
        /// <summary>Small icon, name and id per line.</summary>
        List,

        /// <summary>Four big icons per row with the name and the prefab name under each.</summary>
        Grid
    }
}
