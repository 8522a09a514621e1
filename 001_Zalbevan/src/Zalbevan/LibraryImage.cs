namespace Zalbevan
{
    using System;

    /// <summary>
    /// An image of the service's image library, by name.
    /// </summary>
    public class LibraryImage
    {
        public LibraryImage(String name) => this.Name = name;

        public String Name { get; }
    }
}
