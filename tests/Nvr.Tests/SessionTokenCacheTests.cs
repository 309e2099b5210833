/*
 * Tests the client's static token cache, NvrSessionTokens, and its per-account gates. Host and
 * user match in any case, but the password must match exactly. Because the cache is static, each
 * test clears it first, and the class sits in the client caches collection.
 */
using Nvr;
using Xunit;

namespace Nvr.Tests;

/// <summary>The client's token cache and login gates (004 NvrSessionTokens).</summary>
[Collection("client caches")]
public class SessionTokenCacheTests
{
    private static CameraListMessage List(bool mustChange = false) =>
        new("cameras", 1, "nvr", "ann", new List<CameraInfo>(), PasswordChangeRequired: mustChange);

    [Fact]
    public void Tokens_AreKeptPerHostUserAndPassword()
    {
        NvrSessionTokens.Clear();
        NvrSessionTokens.Update("NVR.local", 1, "Ann", "pw", "t1", "s1", List());

        // The password and the number must match exactly, unlike host and user.
        Assert.Equal("t1", NvrSessionTokens.Find("nvr.LOCAL", 1, "ann", "pw")!.Token);
        Assert.Null(NvrSessionTokens.Find("nvr.local", 1, "ann", "PW"));
        Assert.Null(NvrSessionTokens.Find("nvr.local", 2, "ann", "pw"));

        // Only the token that failed is forgotten.
        NvrSessionTokens.Forget("nvr.local", 1, "ann", "pw", "older");
        Assert.NotNull(NvrSessionTokens.Find("nvr.local", 1, "ann", "pw"));
        NvrSessionTokens.Forget("nvr.local", 1, "ann", "pw", "t1");
        Assert.Null(NvrSessionTokens.Find("nvr.local", 1, "ann", "pw"));

        // A list that demands a new password is not kept with its token.
        NvrSessionTokens.Update("nvr.local", 1, "ann", "pw", "t2", "s2", List(mustChange: true));
        // The token is kept, but a camera list that demands a password change is dropped.
        Assert.Null(NvrSessionTokens.Find("nvr.local", 1, "ann", "pw")!.Cameras);
    }

    [Fact]
    public void Gate_IsOnePerAccount_AndNoneOnceTheNvrIssuesNoTokens()
    {
        NvrSessionTokens.Clear();
        // Gate hands out one semaphore per account, matched without case, that admits a single
        // holder, so a second zero-wait take fails.
        var gate = NvrSessionTokens.Gate("h", 1, "u", "p");
        Assert.Same(gate, NvrSessionTokens.Gate("H", 1, "U", "p"));
        Assert.True(gate!.Wait(0));
        Assert.False(gate.Wait(0));
        gate.Release();

        // After IssuesNone there is no gate unless always is set, which returns the same one;
        // Clear undoes IssuesNone.
        NvrSessionTokens.IssuesNone("h", 1, "u", "p");
        Assert.Null(NvrSessionTokens.Gate("h", 1, "u", "p"));
        Assert.Same(gate, NvrSessionTokens.Gate("h", 1, "u", "p", always: true));
        NvrSessionTokens.Clear();
        Assert.NotNull(NvrSessionTokens.Gate("h", 1, "u", "p"));
    }
}
