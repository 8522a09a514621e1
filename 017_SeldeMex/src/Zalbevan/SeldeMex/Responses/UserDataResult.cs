/*
 * Read-only user details that only this assembly can create, since both constructors are internal;
 * the parameterless one leaves every string null and both flags false, and nothing changes them
 * later.
 */
namespace Zalbevan.SeldeMex.Responses
{
    public class UserDataResult
    {
        internal UserDataResult()
        { }

        internal UserDataResult(string email, string firstName, string lastName, string displayName, bool isOnline, bool isDeveloper)
        {
            Email = email;
            FirstName = firstName;
            LastName = lastName;
            DisplayName = displayName;
            IsOnline = isOnline;
            IsDeveloper = isDeveloper;
        }

        public string Email { get; }
        public string FirstName { get; }
        public string LastName { get; }
        public string DisplayName { get; }
        public bool IsOnline { get; }
        public bool IsDeveloper { get; }
    }
}
