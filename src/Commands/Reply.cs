/*
 * Writes each message to the console terminal and to the plugin log.
 */
namespace EquivalentExchange.Commands
{
    internal static class Reply
    {
        public static void Send(Terminal context, string message)
        {
            context.AddString(message);
            Plugin.Instance.Log.LogInfo(message);
        }
    }
}
