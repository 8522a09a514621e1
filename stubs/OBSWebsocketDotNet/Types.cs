// Stands in for the data types of the OBSWebsocketDotNet library (obs-websocket 4.x), which is not
// served as a package: only those that the OBS Studio plug-in (007) uses, filled by OBSWebsocket.
namespace OBSWebsocketDotNet.Types
{
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// A point of a scene item: its position in pixels or its scale factors.
    /// </summary>
    public class SceneItemPointInfo
    {
        public Double X { get; set; }

        public Double Y { get; set; }
    }

    /// <summary>
    /// The properties of an item of a scene (GetSceneItemProperties).
    /// </summary>
    public class SceneItemProperties
    {
        public String ItemName { get; set; }

        public SceneItemPointInfo Position { get; set; }

        public SceneItemPointInfo Scale { get; set; }

        public Boolean Visible { get; set; }
    }

    /// <summary>
    /// A scene and its items (GetSceneList).
    /// </summary>
    public class OBSScene
    {
        public String Name { get; set; }

        public List<SceneItem> Items { get; set; }
    }

    /// <summary>
    /// An item of a scene: its id in the scene, its source and that source's type.
    /// </summary>
    public class SceneItem
    {
        public Int32 ID { get; set; }

        public String SourceName { get; set; }

        public String InternalType { get; set; }
    }

    /// <summary>
    /// A source type (GetSourceTypesList) and whether its sources have audio.
    /// </summary>
    public class SourceTypeInfo
    {
        public String TypeID { get; set; }

        public Boolean HasAudio { get; set; }
    }

    /// <summary>
    /// The volume (a factor from 0 to 1) and mute state of a source (GetVolume).
    /// </summary>
    public class VolumeInfo
    {
        public Single Volume { get; set; }

        public Boolean Muted { get; set; }
    }
}
