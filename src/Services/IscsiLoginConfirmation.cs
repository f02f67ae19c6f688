/*
 * Decides whether a login result counts and confirms it by polling the session list until the
 * target appears. Callers pass in the session query, the sleep and the warning, so the loop makes
 * no system call itself.
 */
using IscsiMate.Models;

namespace IscsiMate.Services;

internal static class IscsiLoginConfirmation
{
    private const int Attempts = 10;
    private const int PauseMs = 300;

    /// <summary>
    /// These three codes mean the target already has a session, so the login is treated as done
    /// rather than failed.
    /// </summary>
    internal static bool IsAlreadyLoggedIn(uint code) =>
        code is NativeIscsi.ConnectionAlreadyExists or NativeIscsi.SessionAlreadyExists
            or NativeIscsi.TargetAlreadyLoggedIn;

    /// <summary>
    /// A login can return before its session is listed, so the list is polled about 3 s before the
    /// login counts as failed.
    /// </summary>
    internal static IscsiSessionInfo WaitForSession(string targetIqn, uint loginResult,
        Func<IReadOnlyList<IscsiSessionInfo>> getSessions, Action<int> sleep, Action<string> warn)
    {
        if (loginResult != NativeIscsi.ErrorSuccess && !IsAlreadyLoggedIn(loginResult))
            throw new IscsiException("登录目标", loginResult, "登录目标失败：" + Win32Errors.Describe(loginResult));
        if (loginResult != NativeIscsi.ErrorSuccess) warn("Windows 报告目标已登录，等待其会话出现");

        for (var attempt = 0; attempt < Attempts; attempt++)
        {
            // Names match ignoring case, and 10 attempts with 300 ms pauses give the roughly 3 s
            // limit.
            var session = getSessions().FirstOrDefault(s =>
                string.Equals(s.TargetName, targetIqn, StringComparison.OrdinalIgnoreCase));
            if (session is not null) return session;
            sleep(PauseMs);
        }
        throw new IscsiException("确认登录", 1168, "登录已提交，但一直没有出现该目标的会话");
    }
}
