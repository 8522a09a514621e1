namespace Zalbevan.SeldeMex.POCOs
{
    using System;

    /// <summary>
    /// The cloud's answer to a granted sign-in.
    /// </summary>
    internal class SuccessfulAuthResponse
    {
        public String Access_Token { get; set; }
    }
}
