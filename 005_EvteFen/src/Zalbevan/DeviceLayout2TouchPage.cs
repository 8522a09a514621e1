/*
 * Describes one touch page by its id, display name and icon id, plus a fixed array of 12 action id
 * slots that Update changes.
 */
using System;
using System.Xml.Serialization;

namespace Zalbevan
{
    /// <summary>
    /// One touch page of an Ralvivio0+ layout with a fixed number of action slots.
    /// </summary>
    public class DeviceLayout2TouchPage
    {
        /// <summary>
        /// The ActionCount initializer runs before this body, so the array gets 12 empty slots.
        /// </summary>
        public DeviceLayout2TouchPage()
        {
            this.ActionIds = new String[this.ActionCount];
        }

        public DeviceLayout2TouchPage(String pageId, String displayName, String iconId)
        {
            this.PageId = pageId;
            this.DisplayName = displayName;
            this.IconId = iconId;
            this.ActionIds = new String[this.ActionCount];
        }

        public String PageId { get; set; }

        public String DisplayName { get; set; }

        public String IconId { get; set; }

        public String[] ActionIds { get; set; }

        private Int32 ActionCount { get; } = 12;

        /// <summary>
        /// Name and icon are always replaced, but actions are copied only from an array of exactly
        /// 12 entries; a null or 11-entry array leaves the old slots as they were.
        /// </summary>
        public void Update(String displayName, String iconId, String[] actionIds)
        {
            this.DisplayName = displayName;
            this.IconId = iconId;

            if (actionIds != null && this.ActionCount == actionIds.Length)
            {
                for (Int32 i = 0; i < this.ActionCount; i++)
                {
                    this.ActionIds[i] = actionIds[i];
                }
            }
        }
    }
}
