namespace Resto.Front.Api.RennoZa
{
    /// <summary>
    /// Messages shown to the cashier through the host, all under the BRINETEC source.
    /// </summary>
    internal static class UiMessages
    {
        public static void ToastInfo(string message) => PluginContext.Operations.AddNotificationMessage(message, "BRINETEC");

        public static void ToastError(string message) => PluginContext.Operations.AddErrorMessage(message, "BRINETEC");
    }
}
