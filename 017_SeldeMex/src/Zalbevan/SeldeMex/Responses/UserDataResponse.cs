namespace Zalbevan.SeldeMex.Responses
{
    using System;

    /// <summary>
    /// The user data as the cloud answers it.
    /// </summary>
    internal class UserDataResponse
    {
        public String Email { get; set; }

        public String FirstName { get; set; }

        public String LastName { get; set; }

        public String DisplayName { get; set; }

        public Boolean HasDeveloperProfile { get; set; }
    }
}
