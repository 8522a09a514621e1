/*
 * Data contracts for paged browser listings. A BrowserFolder carries one page of BrowserItem
 * children, the page number, the total page count and the folder path as a list of strings.
 */
namespace Zalbevan.AbletonPlugin
{
    using System.Collections.Generic;
    using System.Runtime.Serialization;

    [DataContract]
    public class BrowserFolder
    {
        [DataMember(Name = "children")]
        public List<BrowserItem> Children { get; set; }

        [DataMember(Name = "total_pages")]
        public int TotalPages { get; set; }

        [DataMember(Name = "path")]
        public List<string> Path { get; set; }

        /// <summary>
        /// Set to 1 whenever an object is built with new.
        /// </summary>
        [DataMember(Name = "page")]
        public int Page { get; set; } = 1;
    }

    [DataContract]
    public class BrowserItem
    {
        [DataMember(Name = "name")]
        public string Name { get; set; }

        [DataMember(Name = "display_name")]
        public string DisplayName { get; set; }

        [DataMember(Name = "is_folder")]
        public bool IsFolder { get; set; }

        [DataMember(Name = "loadable")]
        public bool Loadable { get; set; }

        [DataMember(Name = "uri")]
        public string Uri { get; set; }

        public BrowserItem(string name, bool isFolder, bool loadable, string uri)
        {
            this.Name = name;
            // Folders get a marker prefix and a trailing marker, with a different prefix for
            // loadable folders than for plain ones. Items that are not folders show their name
            // unchanged.
            this.DisplayName = isFolder ? (loadable ? "üîç " + name + " ‚Üí" : "üìÅ " + name + " ‚Üí") : name;
            this.IsFolder = isFolder;
            this.Loadable = loadable;
            this.Uri = uri;
        }
    }
}
