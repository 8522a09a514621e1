namespace Zalbevan
{
    using System;

    /// <summary>
    /// The decoder of the strings that the code keeps hidden. It is given no working body here: the
    /// hidden strings stay hidden, and every call gives back an empty string.
    /// </summary>
    public static class AesString
    {
        public static String Decrypt(String encrypted, String key) => String.Empty;
    }
}
