using OBSWebsocketDotNet.Types;

namespace Zalbevan.ObsStudioPlugin
{
    /// <summary>
    /// A scene item known by scene, name and id. Position and scale are copied once from the
    /// properties at construction.
    /// </summary>
    public class SceneItemShort
    {
        public string SceneName { get; }
        public string ItemName { get; }
        public string ItemId { get; }

        public float X { get; set; }
        public float Y { get; set; }

        public SceneItemPointInfo Scale { get; set; }


        // here I decided I need extra info about SceneItem as well 
        // ( in case I need something else - X, Y, Scale, Source ...
        // if I use 'SourceName' only (string type) I'll use 1000x times 'new SceneItemProperties(styleItemData)' and less efficient memory utilization
        // so my decision is to utilize memory in this case to prevent unnecessary Garbage Collections (frequent memory object reallocations ...)
        public SceneItemProperties Sip { get; set; }


        /// <summary>
        /// With a null sip, X and Y stay 0, and Scale and Sip stay null.
        /// </summary>
        public SceneItemShort(string sceneName, string itemName, string itemId, SceneItemProperties sip)
        {
            // сцена
            this.SceneName = sceneName;
            // заголовок
            this.ItemName = itemName;

            // объект, отвечающий за Источник
            this.ItemId = itemId;

            // X, Y, Source, Scale
            if (sip != null)
            {
                // The position is cast to float to fit X and Y. Later changes to sip are not
                // copied back into X, Y or Scale.
                this.X = (float)sip.Position.X;
                this.Y = (float)sip.Position.Y;
                this.Scale = sip.Scale;

                this.Sip = sip;
            }
        }
    }
}
