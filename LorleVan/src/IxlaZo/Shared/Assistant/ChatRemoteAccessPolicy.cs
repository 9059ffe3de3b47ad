namespace IxlaZo.Shared.Assistant;

/// <summary>Whether the chat may ask the server for lists such as clash sets.</summary>
public static class ChatRemoteAccessPolicy
{
    /// <summary>
    /// Only an online session with a client can load remote data; an offline session runs on the
    /// signed local entitlement and has no server session to call with.
    /// </summary>
    public static bool CanLoadRemoteData(bool isLoggedIn, bool isOfflineSession, bool hasApiClient) =>
        isLoggedIn && !isOfflineSession && hasApiClient;
}
