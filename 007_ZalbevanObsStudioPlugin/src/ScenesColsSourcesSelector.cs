namespace Zalbevan.ObsStudioPlugin
{
    /// <summary>
    /// Represents a enumeration of Scenes, Scene Collections or Special Sources.
    /// </summary>
    public enum ScenesColsSourcesSelector
    {
        /// <summary>Represents a Scene.</summary>
        Scenes,

        /// <summary>Represents a Scene Collection.</summary>
        SceneCollections,

        /// <summary>Represents a source that are from a Special Source collection.</summary>
        SpecialSources,
    }
}
