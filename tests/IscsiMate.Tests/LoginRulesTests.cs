/*
 * Tests the login helpers by handing them delegates in place of the native calls. These cover
 * session-buffer sizing, persistent-login refresh, the wait that confirms a login, and the connect
 * flow that turns a failed persist into a warning. Nothing process-wide is touched, so the class
 * runs outside the serialized collection.
 */
using System.Runtime.InteropServices;
using IscsiMate.Models;
using IscsiMate.Services;

namespace IscsiMate.Tests;

public sealed class LoginRulesTests
{
    private const string Iqn = "iqn.2026-01.test:disk1";
    private static readonly IscsiSessionInfo Session = new(Iqn, 1, 2, "10.0.0.5", 3260, 1);

    [Fact]
    public void SessionReaderGrowsAShortBufferAndReadsTheEntries()
    {
        var entry = Marshal.SizeOf<NativeIscsi.SessionInfoW>();
        var name = Marshal.StringToHGlobalUni(Iqn);
        var fills = 0;
        try
        {
            // A null buffer asks for the size, and ErrorInsufficientBuffer with a new size asks
            // for more. The probe answers one entry, then the first fill demands two, so the
            // reader must grow its buffer and fill twice.
            var sessions = IscsiSessionReader.Read((ref uint size, out uint count, IntPtr buffer) =>
            {
                count = 1;
                if (buffer == IntPtr.Zero)
                {
                    size = (uint)entry;
                    return NativeIscsi.ErrorInsufficientBuffer;
                }
                fills++;
                // The list grows to two entries between the probe and the first fill.
                if (size < 2 * entry)
                {
                    size = (uint)(2 * entry);
                    return NativeIscsi.ErrorInsufficientBuffer;
                }
                Marshal.StructureToPtr(new NativeIscsi.SessionInfoW
                {
                    SessionId = new NativeIscsi.UniqueSessionId { AdapterUnique = 7, AdapterSpecific = 8 },
                    TargetNodeName = name,
                    Isid = new byte[6],
                    Tsid = new byte[2],
                }, buffer, false);
                return NativeIscsi.ErrorSuccess;
            });

            Assert.Equal(2, fills);
            var session = Assert.Single(sessions);
            Assert.Equal((Iqn, 7ul, 8ul), (session.TargetName, session.AdapterUnique, session.AdapterSpecific));
        }
        finally
        {
            Marshal.FreeHGlobal(name);
        }
    }

    [Fact]
    public void SessionReaderRejectsACountThatCannotFit()
    {
        // The call succeeds with room for one entry but claims two. The reader must refuse with
        // code 13 instead of reading past the buffer.
        var entry = (uint)Marshal.SizeOf<NativeIscsi.SessionInfoW>();
        var error = Assert.Throws<IscsiException>(() => IscsiSessionReader.Read(
            (ref uint size, out uint count, IntPtr buffer) =>
            {
                size = entry;
                count = 2;
                return buffer == IntPtr.Zero ? NativeIscsi.ErrorInsufficientBuffer : NativeIscsi.ErrorSuccess;
            }));
        Assert.Equal(13u, error.Code);
    }

    [Fact]
    public void RefreshRefusesRecordsWithCustomMappings()
    {
        var registered = 0;
        // The stored record has its own mappings, so Refresh stops with code 50 before registering
        // anything; registered stays 0.
        var error = Assert.Throws<IscsiException>(() => IscsiPersistentLogins.Refresh(Iqn, "10.0.0.5", 3260, 1, [1],
            () => [Record("10.0.0.5", 0, [], mappings: true)], _ => 0, _ => (uint)++registered, _ => { }));
        Assert.Equal((50u, 0), (error.Code, registered));
    }

    [Fact]
    public void RefreshReplacesEveryMatchingRecordAndChecksTheReadBack()
    {
        var store = new List<PersistentLoginRecord>
        {
            Record("10.0.0.5", 0, []),
            Record("10.0.0.6", 0, []),
        };
        var replaced = new List<PersistentLoginRecord>();
        IscsiPersistentLogins.Refresh(Iqn, " 10.0.0.5", 3260, 1, [0x75],
            () => store.ToList(),
            record => store.Remove(record) ? 0u : 1168u,
            record =>
            {
                replaced.Add(record);
                store.Add(Record(record.Portal.Address, 1, [0x75]));
                return 0;
            },
            _ => { });

        Assert.Equal("10.0.0.5", Assert.Single(replaced).Portal.Address);
        Assert.Equal(2, store.Count);
        Assert.Contains(store, r => r.Portal.Address == "10.0.0.6" && r.Options.AuthType == 0);
    }

    [Fact]
    public void RefreshFailsWhenTheReadBackDoesNotMatch()
    {
        // Every remove and add succeeds, but the read back stays empty, so the check for the new
        // record fails with code 13.
        var error = Assert.Throws<IscsiException>(() => IscsiPersistentLogins.Refresh(Iqn, "10.0.0.5", 3260, 1, [0x75],
            () => [], _ => 0, _ => 0, _ => { }));
        Assert.Equal(13u, error.Code);
    }

    [Fact]
    public void AnAlreadyLoggedInCodeWaitsUntilTheSessionShows()
    {
        var reads = 0;
        var warnings = new List<string>();
        // The already-logged-in code makes the wait poll the sessions. The first two reads are
        // empty and the third finds the target, with one warning reported on the way.
        var session = IscsiLoginConfirmation.WaitForSession(Iqn, NativeIscsi.TargetAlreadyLoggedIn,
            () => ++reads < 3 ? [] : [Session], _ => { }, warnings.Add);
        Assert.Equal((Session, 3), (session, reads));
        Assert.Single(warnings);
    }

    [Fact]
    public void AFailedLoginThrowsAndASessionThatNeverShowsThrows()
    {
        // Any other nonzero code throws with that code even though a matching session is listed. A
        // zero code also throws when only another target's session appears.
        var failed = Assert.Throws<IscsiException>(() => IscsiLoginConfirmation.WaitForSession(Iqn, 0xEFFF0009,
            () => [Session], _ => { }, _ => { }));
        Assert.Equal(0xEFFF0009u, failed.Code);
        Assert.Throws<IscsiException>(() => IscsiLoginConfirmation.WaitForSession(Iqn, 0,
            () => [Session with { TargetName = "iqn.other" }], _ => { }, _ => { }));
    }

    [Fact]
    public void AFailedPersistBecomesAWarningAndKeepsTheSession()
    {
        // Login returns a session and then the persist step throws. Connect keeps the session and
        // returns the exception's message as PersistenceWarning.
        var result = IscsiLoginFlow.Connect(true, () => Session,
            () => throw new IscsiException("保存开机自动连接", 5, "拒绝访问"));
        Assert.Equal((Session, "拒绝访问"), (result.Session, result.PersistenceWarning));
    }

    private static PersistentLoginRecord Record(string host, int authType, byte[] username, bool mappings = false) =>
        new(Iqn, "ROOT\\ISCSIPRT\\0000_0", 0,
            new NativeIscsi.TargetPortal { SymbolicName = "", Address = host, Socket = 3260 }, 0, mappings,
            new NativeIscsi.LoginOptions { AuthType = authType }, username);
}
