// Host stand-in: the MVVM, notification and assembly helpers of the host's shared libraries
// (JuniperSystems.*), with only the members the plug-in calls. Notifications are raised as
// events that the host, here the example or a test, shows.
using System;
using System.Reflection;

namespace JuniperSystems.Mvvm
{
    public interface IAsyncDispatcher
    {
    }

    public class AsyncDispatcher : IAsyncDispatcher
    {
    }

    public class AsyncEventArgs : EventArgs
    {
    }
}

namespace JuniperSystems.Mvvm.Notification
{
    public static class ToastNotificationPost
    {
        public static event Action<string> Posted;

        public static void SendError(string message)
        {
            Posted?.Invoke(message);
        }
    }

    public static class UserNotificationPost
    {
        /// <summary>Raised with the title, then the message.</summary>
        public static event Action<string, string> Posted;

        public static void SendError(string message, string title)
        {
            Posted?.Invoke(title, message);
        }
    }
}

namespace JuniperSystems.Core.IO
{
    public static class AssemblyExtensions
    {
        public static string GetInformationalVersion(this Assembly assembly)
        {
            var attribute = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>();
            return attribute?.InformationalVersion ?? assembly.GetName().Version.ToString();
        }
    }
}
