using IscsiMate.Models;

namespace IscsiMate.Services;

internal static class IscsiLoginFlow
{
    /// <summary>
    /// The login decides success. A failing start-at-boot step only becomes a warning, because the
    /// session it follows is already up.
    /// </summary>
    internal static ConnectResult Connect(bool persistent, Func<IscsiSessionInfo> login, Action persist)
    {
        var session = login();
        string? warning = null;
        if (persistent)
        {
            try
            {
                persist();
            }
            catch (Exception ex)
            {
                warning = ex.Message;
            }
        }
        return new ConnectResult(session, 0, warning);
    }
}
