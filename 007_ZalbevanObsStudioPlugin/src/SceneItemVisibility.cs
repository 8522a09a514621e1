/*
 * An immutable pair of a scene item name and its visibility flag, both set once by the
 * constructor.
 */
namespace Zalbevan.ObsStudioPlugin
{
    public class SceneItemVisibility
    {
        public string ItemName { get; }
        public bool IsVisible { get; }


        public SceneItemVisibility(string itemName, bool isVisible)
        {
            // заголовок
            this.ItemName = itemName;

            // вид
            this.IsVisible = isVisible;
        }
    }
}
