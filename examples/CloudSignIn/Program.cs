// An example caller of the browser sign-in (009) through INativeAuthenticator. It creates the
// authenticator and its client (which binds the token cache), then reads one command per line and
// runs one job for each, printing what came back or the exception:
//   signin LANGUAGE [KEY VALUE ...] | token | signout
namespace Zalbevan.Examples
{
    using System;
    using System.Linq;

    using EvteFen;

    using Newtonsoft.Json;

    using Zalbevan.Cloud.Msal;

    public static class CloudSignInExample
    {
        public static void Main()
        {
            INativeAuthenticator authenticator = new NativeAuthenticator();
            authenticator.CreatePublicClientApplication();
            for (var line = Console.ReadLine(); line != null; line = Console.ReadLine())
            {
                var words = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (words.Length > 0)
                {
                    Console.WriteLine("> " + line);
                    try
                    {
                        Console.WriteLine(Run(authenticator, words));
                    }
                    catch (Exception exception)
                    {
                        Console.WriteLine($"{exception.GetType().FullName}: {exception.Message}");
                    }
                }
            }
        }

        private static String Run(INativeAuthenticator authenticator, String[] words)
        {
            switch (words[0])
            {
                case "signin":
                    return JsonConvert.SerializeObject(authenticator.SignIn(words.ElementAtOrDefault(1) ?? "", words.Skip(2).ToArray()).GetAwaiter().GetResult());
                case "token":
                    return JsonConvert.SerializeObject(authenticator.AcquireTokenFromCache().GetAwaiter().GetResult());
                case "signout":
                    return authenticator.SignOut().GetAwaiter().GetResult().ToString();
                default:
                    return "Unknown command " + words[0];
            }
        }
    }
}
