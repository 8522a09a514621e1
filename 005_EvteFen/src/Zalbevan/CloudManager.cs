namespace Zalbevan
{
    /// <summary>
    /// The user signed in to the cloud account. The cloud sign-in is not joined to the core, so no
    /// user is signed in and UserInfo stays null.
    /// </summary>
    public class CloudManager
    {
        public CloudUserInfo UserInfo { get; private set; }
    }

    public class CloudUserInfo
    {
        public string Id { get; set; }
    }
}
